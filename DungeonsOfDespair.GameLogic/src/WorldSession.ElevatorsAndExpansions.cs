/*
 * Adds elevator stations to a session, builds the deeper-floor expansions, runs elevator travel
 * and reports Golden Sanctuary qualification. Each expansion preview grows a deep copy made by
 * capturing and restoring a snapshot. It then captures that copy, stores it with a fresh token in
 * pendingExpansion and leaves the live session untouched until ConfirmDepthExpansion is called
 * with that token. Elevator travel takes two steps: PrepareElevator stores a quote and a state
 * stamp, and ConfirmElevator honours it only if the stamp and every check still match.
 * BindSanctuary rebuilds the interaction list, which AddElevators reads to find each floor's
 * upward ladder.
 */
using System.Numerics;
using System.Linq;
using System.Text.Json;
namespace DungeonsOfDespair.GameLogic;
public sealed partial class WorldSession
{
/// <summary>
/// Places one station on each floor from firstFloor through floors.Count, which assumes floors are
/// keyed contiguously from 1. A station stands on a tile reachable from the floor's upward ladder
/// and faces an adjacent non-walkable tile. If any floor has no valid spot, it throws before
/// touching elevators, so a failed call changes nothing.
/// </summary>
private void AddElevators(int firstFloor=2)
{
// With the default firstFloor, an existing elevator save means the initial placement already ran.
// Calls with a deeper firstFloor fall through and append stations for new floors.
if(elevators is not null && firstFloor==2)return;
// Stations already placed are kept, and new floors are appended after them. Failures are collected
// so the exception can name every floor that failed, not just the first.
var existing=elevators;var stations=existing?.Stations.ToList()??[];var failures=new List<int>();
for(int floor=firstFloor;floor<=floors.Count;floor++)
{
var encounter=floors[floor];
var sinkholes=Atmosphere.Sinkholes.Where(h=>h.Floor==floor).Select(h=>h.Position).ToArray();
// First throws if the floor has no interaction leading to a shallower floor, so every processed
// floor needs an upward ladder in interactions. That is why callers run BindSanctuary before this
// method.
var ladder=interactions.First(i=>i.Floor==floor&&i.DestinationFloor<floor).Position;
// Tiles reachable from the ladder while avoiding sinkholes, so the station can be reached from
// where a player arrives.
var reachable=EscapeConnectivity.Reachable(encounter.Map,ladder,sinkholes);
// Tiles that must stay free: interaction squares on this floor, arrival squares of interactions
// leading here, both tiles of every Aid Station on this floor, and every square holding ground
// loot.
var reserved=interactions.Where(i=>i.Floor==floor).Select(i=>i.Position).Concat(interactions.Where(i=>i.DestinationFloor==floor).Select(i=>i.Arrival!.Value.Position)).Concat(dungeonFeatures.Stations.Where(s=>s.Floor==floor).SelectMany(s=>new[]{s.Wall,s.Access.Position})).Concat(encounter.GroundLoot.Keys).ToHashSet();
ElevatorStation? chosen=null;
// Ordering by the per-floor tile hash, with Y then X as tie-breakers, makes the choice
// deterministic for a given floor yet scattered across the map rather than always top-left.
foreach(var position in reachable.OrderBy(p=>EnvironmentalProfile.TileHash(floor,p)).ThenBy(p=>p.Y).ThenBy(p=>p.X))
{
// Rejects a tile that is reserved, touches a sinkhole, or lies within one step of a creature or on
// a creature's spawn square, so an arrival cannot land next to danger.
if(reserved.Contains(position)||sinkholes.Any(h=>DungeonAtmosphere.Distance(h,position)<=1)||encounter.Creatures.Any(c=>DungeonAtmosphere.Distance(c.Position,position)<=1||c.SpawnPosition==position))continue;
// The player's own square is skipped only on the floor the player is on.
if(CurrentFloor==floor&&Player.State.Position==position)continue;
foreach(var direction in Enum.GetValues<CardinalDirection>())
{
var delta=CardinalDirections.Step(direction);var access=new GridPosition(position.X+delta.X,position.Y+delta.Y);
// The neighbour must be inside the map, not walkable and not reserved. For example, a candidate at
// (0,5) stepping west gives (-1,5), which fails the bounds test, and the next direction is tried.
if(!(access.X>=0&&access.Y>=0&&access.X<encounter.Map.Width&&access.Y<encounter.Map.Height&&!encounter.Map.IsWalkable(access))||reserved.Contains(access))continue;
// The first direction that passes wins. The player state stands on the candidate tile facing that
// neighbour.
chosen=new(floor,access,new PlayerState(position,direction));break;
}
if(chosen is not null)break;
}
if(chosen is null)failures.Add(floor);else stations.Add(chosen);
}
if(failures.Count>0)throw new InvalidOperationException("No safe elevator placement on floor(s): "+string.Join(", ",failures)+". Upgrade canceled; existing features unchanged.");
// Starting random state for malfunction rolls, derived from the world seed; a zero result is
// replaced with 1 below.
uint state=Depth.WorldSeed^0x0E1E7A70;
// Visited floors are those with any discovered tiles plus the current floor, de-duplicated and
// sorted.
elevators=new ElevatorSave(1,ElevatorRules.Default,stations.ToArray(),floors.Values.Where(f=>f.ExploredFloor.Snapshot().Discovered.Count>0).Select(f=>f.Floor).Append(CurrentFloor).Distinct().Order().ToArray(),[],state==0?1:state);
// When elevators already existed, their rules, visited list and random state are kept, and only
// the station list is replaced.
if(existing is not null)elevators=existing with{Stations=stations.ToArray()};
BindElevators();ObserveElevators();
}
/// <summary>
/// Builds the Level 20→25 upgrade on a copy and holds it as a pending expansion. It returns only a
/// token and description lines, so nothing on the live session changes here.
/// </summary>
public DepthExpansionProposal PreviewElevatorExpansion(LootCatalog catalog)
{
// Cleared first so a proposal that throws leaves no stale pending expansion behind.
pendingExpansion=null;
if(!Player.IsAlive||floors.Count!=20||elevators is not null)throw new InvalidOperationException("A living character in an unexpanded twenty-floor world is required.");
// Capture then Restore yields an independent session, so the edits below never reach this one.
var copy=SaveSnapshots.Restore(SaveSnapshots.Capture(this,catalog,true),catalog);
copy.AddLowerDepths(catalog,null,20,25);copy.AddElevators();
var snapshot=SaveSnapshots.Capture(copy,catalog,true);var token=Guid.NewGuid();
// The rescue stamp is stored with the snapshot, presumably so confirmation can tell if this
// session changed after the preview.
pendingExpansion=(token,RescueStamp(catalog),snapshot);
return new DepthExpansionProposal(token,["Current: Levels 1–20. Proposed: Levels 1–25 with 24 elevator stations.","Preserve existing geometry, actors, loot, hazards, stations and rescue connections. Add three Level20→21 ladder connections and safe elevator entrances on Levels2–25.","New floors: 50×50, three paired connections, up to two sinkholes and fourteen creatures. Level25 remains terminal.","Old visited floors inferred from recorded exploration; discovered elevator tiles are marked. No turns, resources or automatic saves. First save MUST use an EMPTY slot; preserve the original rollback slot."]);
}
public WorldSession ExpandElevatorWorld(LootCatalog catalog)
{
// Already expanded worlds return unchanged, which makes repeated calls harmless.
if(floors.Count==25&&elevators is not null)return this;
// A world that is not at 20 floors is first brought up through ExpandCurrentWorld, and the preview
// then runs on that result.
var upgraded=floors.Count==20?this:ExpandCurrentWorld(catalog);
var proposal=upgraded.PreviewElevatorExpansion(catalog);return upgraded.ConfirmDepthExpansion(proposal.Token,catalog);
}
/// <summary>
/// Concatenates every value a quote depends on: floor, transition count, position, turn, vitals,
/// attributes, carried weight, coins and the elevator random state. Any change between quote and
/// confirmation makes the stamps differ.
/// </summary>
private string ElevatorStamp()=>$"{CurrentFloor}|{TransitionRevision}|{Player.State}|{Current.TurnNumber}|{Player.CurrentHitpoints}|{Player.CurrentMagicPoints}|{Player.EffectiveAttributes}|{Player.Inventory.WeightGrams}|{Player.Inventory.CoinValueLead}|{elevators?.RandomState}";
/// <summary>
/// A floor is a safe arrival only if travel is not blocked, it lies in 2–99 and is not 33, it
/// exists, it has a station, and no living creature is within one step of that station's access
/// tile.
/// </summary>
private bool SafeElevator(int floor)=>ProgressionTravelBlock(floor)is null&&floor>=2&&floor<100&&floor!=33&&floors.ContainsKey(floor)&&elevators?.Stations.FirstOrDefault(b=>b.Floor==floor) is {} s&&!floors[floor].Creatures.Any(c=>c.IsAlive&&DungeonAtmosphere.Distance(c.Position,s.Access.Position)<=1);
/// <summary>
/// Checks run in a fixed order and the first failing one supplies the message; null means travel is
/// allowed.
/// </summary>
private string? ElevatorFailure(int destination)=>ProgressionTravelBlock(destination)??(AvailableElevator is null?"Stand at an elevator entrance while alive.":Player.IsOverencumbered?"Discard excess weight before traveling.":!ElevatorDestinations.Contains(destination)?"Select a different previously visited floor with an elevator (Levels2–99 only).":SafeElevator(destination)?null:"Destination arrival is unsafe; clear nearby creatures first.");
/// <summary>
/// Structural restoration on the current floor removes the malfunction risk entirely; otherwise the
/// rules give a percentage for the departure floor.
/// </summary>
private int ElevatorMalfunctionChance=>RestorationRules.Structural(CurrentFloor,Restoration)?0:elevators!.Rules.Chance(CurrentFloor);
public ElevatorQuote PrepareElevator(int destination)
{
// Any earlier quote is dropped before validation, so a refused request also cancels a previous
// offer.
RequestEditionNotice(destination);
pendingElevator=null;var failure=ElevatorFailure(destination);
// Refused quotes carry Guid.Empty, which never matches a stored token.
if(failure is not null)return new(Guid.Empty,false,destination,0,failure);
var fare=elevators!.Rules.Fare(CurrentFloor,destination);
if(Player.Inventory.CoinValueLead<fare)return new(Guid.Empty,false,destination,fare,$"Insufficient coins: fare {fare} lead.");
var quote=new ElevatorQuote(Guid.NewGuid(),true,destination,fare,$"Travel Level {CurrentFloor} → {destination}: {fare} lead. Departure malfunction chance {ElevatorMalfunctionChance}%. A malfunction may arrive 1–5 floors deeper, at no extra fare. No enemy turn or regeneration.");
pendingElevator=(quote,ElevatorStamp());return quote;
}
public void CancelElevator()=>pendingElevator=null;
public ElevatorResult ConfirmElevator(Guid token)
{
var pending=pendingElevator;pendingElevator=null;
// The pending quote is consumed before checking, so each token can be confirmed at most once. It
// is honoured only if the stamp, the travel checks and the coin balance all still hold.
if(pending is not{} q||q.Quote.Token!=token||q.Stamp!=ElevatorStamp()||ElevatorFailure(q.Quote.Destination)is not null||Player.Inventory.CoinValueLead<q.Quote.Fare)return new(false,CurrentFloor,false,"Elevator confirmation expired or unsafe. Nothing charged.");
// A roll of 1–100 at or below the chance is a malfunction. For example, with a 10% chance, a roll
// of 7 misses and a roll of 11 arrives as requested.
var rng=new SeededRandom(elevators!.RandomState);bool miss=rng.NextInclusive(1,100)<=ElevatorMalfunctionChance;var actual=q.Quote.Destination;
if(miss){
// Overshoot targets are the five floors below the request that are both visited and safe. A
// request for Level 40 considers 41–45.
var overshoots=Enumerable.Range(actual+1,5).Where(f=>elevators.Visited.Contains(f)).Where(SafeElevator).ToArray();
// With no eligible overshoot floor the malfunction is dropped and the requested floor is used; the
// roll still advanced the random state.
if(overshoots.Length>0)actual=overshoots[rng.NextInclusive(0,overshoots.Length-1)];else miss=false;
}
// Coins are rebuilt as canonical stacks for the balance minus the fare, so the fare is paid from
// total value rather than from specific coins.
var remaining=CoinTransactions.ReplaceCoins(Player.Inventory.Stacks,CoinTransactions.Canonical(Player.Inventory.CoinValueLead-q.Quote.Fare));
new LootPile(remaining);
// The departure floor is captured before CurrentFloor changes, so both floors receive the
// transport report.
var source=Current;
// The advanced random state is saved so the next trip draws new values.
Player.Inventory.ReplaceContents(remaining);elevators=elevators with{RandomState=rng.State};
// The player appears on the destination station's access state. Incrementing TransitionRevision
// also changes ElevatorStamp, invalidating any other outstanding quote.
CurrentFloor=actual;Player.State=elevators.Stations.Single(s=>s.Floor==actual).Access;TransitionRevision++;LastFallMessage=null;
Current.ExploredFloor.Update(Player.State);ObserveLadders();transportationMessage=$"Elevator arrived on Level {actual}. Fare {q.Quote.Fare} lead paid once."+(miss?$" Mechanical failure: requested Level {q.Quote.Destination}, overshot to {actual}.":"");source.ReportTransportation(transportationMessage);Current.ReportTransportation(transportationMessage);return new(true,actual,miss,transportationMessage);
}
public DepthExpansionProposal PreviewFinalDepthsExpansion(LootCatalog catalog)
{
pendingExpansion=null;
// Requires an 82-floor world with the Sorcerer completed and no trial in progress.
if(TrialActive||!Player.IsAlive||floors.Count!=82||!SorcererCompleted)throw new InvalidOperationException("A living character in an 82-floor world with Sorcerer victory is required.");
var copy=SaveSnapshots.Restore(SaveSnapshots.Capture(this,catalog,true),catalog);
// The first BindSanctuary puts the new floors' ladders into interactions, which AddElevators
// needs. The second rebinds after stations for Levels 83–98 are added.
copy.AddLowerDepths(catalog,new CurrentGenerationRules(100),82,98);copy.BindSanctuary();copy.AddElevators(83);copy.BindSanctuary();copy.ObserveLadders();
// The snapshot is validated before it is stored, so an invalid expansion throws here instead of
// being offered.
var snapshot=SaveSnapshots.Capture(copy,catalog,true);SaveSnapshots.Validate(snapshot,catalog);var token=Guid.NewGuid();
pendingExpansion=(token,RescueStamp(catalog),snapshot);
// The new downward link on Level 82 is read from the copy to show its coordinates in the proposal.
var link=copy.Depth.Floors.Single(f=>f.Floor==82).Down!.Value;
return new(token,[$"Add Levels 83–98 only. Connect Level 82 at ({link.X},{link.Y}); Level 98 is terminal.","74×74–94×94 maps, 32–44 creatures, reciprocal ladders, safe hazards, Aid Stations and elevators.","Preserve existing layouts, creatures, character, rings, spells, residence, trials and restoration. No automatic save.","First upgraded save MUST use an EMPTY slot. Keep the original as rollback."]);
}
public WorldSession ExpandFinalDepthsWorld(LootCatalog catalog)
{if(floors.Count==98)return this;var proposal=PreviewFinalDepthsExpansion(catalog);return ConfirmDepthExpansion(proposal.Token,catalog);}
public DepthExpansionProposal PreviewForgottenExpansion(LootCatalog catalog)
{
pendingExpansion=null;
// Requires a 34-floor world that already has elevators and dungeon features, outside any trial.
if(TrialActive||!Player.IsAlive||floors.Count!=34||elevators is null||dungeonFeatures is null)throw new InvalidOperationException("A living character in a 34-floor world outside the trial is required.");
var copy=SaveSnapshots.Restore(SaveSnapshots.Capture(this,catalog,true),catalog);
// The future-depths ladder square on Level 34 must hold no loot and must not be under the player;
// the check runs before any change is kept.
if(copy.floors[34].GroundLoot.ContainsKey(ForgottenKingdom.BazaarDescent)||(CurrentFloor==34&&Player.State.Position==ForgottenKingdom.BazaarDescent))throw new InvalidOperationException("Clear the future-depths ladder square (17,1) before reviewing the expansion. Nothing changed.");
copy.AddDepthFloors(copy.Depth.WorldSeed,catalog,null,45,null,35);copy.BindSanctuary();
// Reserved cells per floor are the occupied cells plus loot squares, so extra ladders avoid them.
var open=new ConnectionPlacementContext{copy=copy};open.reserved=copy.floors.ToDictionary(f=>f.Key,f=>open.OccupiedCells(f).Concat(f.Value.GroundLoot.Keys).ToHashSet());
var ladders=copy.dungeonFeatures.Ladders.ToList();
// Adds two extra ladders between each pair of consecutive new floors from 35→36 through 44→45,
// with ids like "connection-35-1".
for(int floor=35;floor<45;floor++)for(int n=1;n<=2;n++)ladders.Add(new($"connection-{floor}-{n}",floor,open.FarthestEndpoint(floor),open.FarthestEndpoint(floor+1)));
copy.dungeonFeatures=copy.dungeonFeatures with{Ladders=ladders.ToArray()};copy.BindSanctuary();
// Hazards are generated across the whole map set, but only sinkholes on Level 35 and deeper are
// appended, so existing floors keep their sinkholes.
var hazards=EscapeConnectivity.Generate(copy.Depth.WorldSeed,copy.floors.ToDictionary(f=>f.Key,f=>f.Value.Map),copy.interactions,35,2);
copy.Atmosphere=copy.Atmosphere with{Sinkholes=[..copy.Atmosphere.Sinkholes,..hazards.Sinkholes.Where(h=>h.Floor>=35)]};
var stations=copy.PlanStations(new(2500,1),true,35,45).Plan;
// Stations for the new floors are appended to the existing ones, and the interactions are rebound
// before elevators are placed from Level 35.
copy.dungeonFeatures=copy.dungeonFeatures with{Stations=[..copy.dungeonFeatures.Stations,..stations]};copy.BindSanctuary();copy.AddElevators(35);copy.ObserveLadders();
var snapshot=SaveSnapshots.Capture(copy,catalog,true);SaveSnapshots.Validate(snapshot,catalog);var token=Guid.NewGuid();
pendingExpansion=(token,RescueStamp(catalog),snapshot);
return new(token,["Add Levels 35–45, the Forgotten Kingdom. Level 45 is terminal.","Preserve all floor layouts 1–34, character, trial completion, rewards and existing features. Add a reciprocal ladder at Bazaar (17,1).","Three ladder pairs between new dungeon floors, safe escape routes, healing stations, sinkholes and visited-destination elevators.","No automatic save. First save MUST use an EMPTY slot; retain your original slot for rollback."]);
}
public WorldSession ExpandForgottenWorld(LootCatalog catalog)
{if(floors.Count==45)return this;var base_=HasIvoryBazaar?this:ExpandIvoryWorld(catalog);var proposal=base_.PreviewForgottenExpansion(catalog);return base_.ConfirmDepthExpansion(proposal.Token,catalog);}
public DepthExpansionProposal PreviewForsakenExpansion(LootCatalog catalog)
{
pendingExpansion=null;
if(TrialActive||!Player.IsAlive||floors.Count!=45||Depth is null||dungeonFeatures is null||elevators is null)throw new InvalidOperationException("A living character in a 45-floor world outside the trial is required.");
var copy=SaveSnapshots.Restore(SaveSnapshots.Capture(this,catalog,true),catalog);
// Adds Levels 46–65 below Level 45, using the same bind, elevator and rebind order as the other
// deeper expansions.
copy.AddLowerDepths(catalog,new CurrentGenerationRules(64),45,65);copy.BindSanctuary();copy.AddElevators(46);copy.BindSanctuary();copy.ObserveLadders();
var snapshot=SaveSnapshots.Capture(copy,catalog,true);SaveSnapshots.Validate(snapshot,catalog);var token=Guid.NewGuid();
pendingExpansion=(token,RescueStamp(catalog),snapshot);
var link=copy.Depth.Floors.Single(f=>f.Floor==45).Down!.Value;
return new(token,[$"Connect Level 45 at ({link.X},{link.Y}) to new Levels 46–65. Level 65 is terminal.","Preserve all existing tiles, creatures, items, exploration, trial completion and residence contents.","New floors grow from 52×52 to 64×64 with 16–26 creatures. The final original guardian on Level 60 carries a Great Strength ring.","No automatic save. First save MUST use an EMPTY slot. Keep the original slot for rollback."]);
}
public WorldSession ExpandForsakenWorld(LootCatalog catalog)
{if(floors.Count==65)return this;var proposal=PreviewForsakenExpansion(catalog);return ConfirmDepthExpansion(proposal.Token,catalog);}
/// <summary>
/// Returns a new record with its own entrance collection, so callers cannot edit the stored
/// sanctuary's list.
/// </summary>
public SanctuarySave? Sanctuary=>sanctuary is null?null:sanctuary with{Entrances=[..sanctuary.Entrances]};
/// <summary>
/// Covers Levels 2–32, since Range(2,31) yields 31 floors. Each entry uses that floor's ladder to
/// the level above, and the hostile count is replaced by a live count of creatures still alive;
/// First throws if a floor lacks that ladder.
/// </summary>
public IReadOnlyList<FloorQualification> SanctuaryQualification()=>Enumerable.Range(2,31).Select(f=>GoldenSanctuary.Qualification(f,floors[f].Map,interactions.First(i=>i.Floor==f&&i.DestinationFloor==f-1).Position,Atmosphere.Sinkholes.Where(h=>h.Floor==f).Select(h=>h.Position),floors[f].ExploredFloor.Snapshot()) with{LivingHostiles=floors[f].Creatures.Count(c=>c.IsAlive)}).ToArray();
public string WizardKnightDialogue()
{
// Active trial, completed trial and the default qualification speech are checked in that order.
if(TrialActive)return"Your qualification is secured for this active trial.";
if(TrialCompleted)return"Through the ancient art of transmutation, I have learned to turn common lead into precious gold. Lead is essential to my experiments, but I would never expect an adventurer to carry a hundred thousand pieces of it.\n\nBring me 100,000 lead in value (10 silver), in whatever coinage you possess, and I shall offer you my finest creation—provided you first prove your worth. I accept equivalent payment in larger denominations and return exact change. No transmutation service is offered.\nTrial complete. Your qualification and passage are permanently secured. From my chamber, step south into the golden hallway, then follow it east to its far end. The downward ladder at (113,23) leads to Level 34, the Ivory Bazaar. Press E at the exit. No Eternal Blade purchase is required. If this older world has no ladder yet, review the Level 34 expansion through F5."+(BladePurchased?" Your Eternal Blade has already been purchased.":" Knight's Eternal Blade is available for 100,000 lead-equivalent (10 silver).");
var unmet=SanctuaryQualification().Where(q=>!q.Qualified).ToArray();
// Each unmet floor becomes a line such as "Level 5: 87.3% explored, 2 surviving enemies".
return"Welcome to Level 33, The Golden Sanctuary. Beyond these gates lies a test of courage.\n\nThrough the ancient art of transmutation, I have learned to turn common lead into precious gold. Lead is essential to my experiments, but I would never expect an adventurer to carry a hundred thousand pieces of it.\n\nBring me 100,000 lead in value (10 silver), in whatever coinage you possess, and I shall offer you my finest creation—provided you first prove your worth. I accept equivalent payment in larger denominations and return exact change. No transmutation service is offered.\n\n"+(unmet.Length==0?"Your journey through the upper depths is complete. You are worthy of facing my trial. Speak again when prepared to accept the trial.":"Your journey is incomplete. Each floor from Level 2 through Level 32 must be at least 95% explored with zero living hostile creatures.\n"+string.Join("\n",unmet.Select(q=>$"Level {q.Floor}: {q.Percent:0.0}% explored, {q.LivingHostiles} surviving enemies")))+(TrialCompleted?(BladePurchased?"\nTrial complete. Your Eternal Blade has already been purchased.":"\nTrial complete! Knight's Eternal Blade is available for 100,000 lead-equivalent (10 silver). You may return later."):"\nNo trial begins until you explicitly confirm.");
}
/// <summary>
/// Rebuilds interactions from the depth layout, features, sanctuary and bazaar flag, then rebinds
/// elevators and residence. Expansions call it after each feature change so the interaction list
/// matches the copy.
/// </summary>
private void BindSanctuary()
{
interactions=FeatureInteractions(Depth,dungeonFeatures,sanctuary,HasIvoryBazaar);
BindElevators();BindResidence();
}
}
