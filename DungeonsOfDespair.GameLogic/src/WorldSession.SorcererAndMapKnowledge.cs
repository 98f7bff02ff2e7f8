/*
 * Tracks what the player has learned about hazards, ladders and other map features, and runs the
 * Great Sorcerer's Trial on Level 66. Observation methods move discovered ladders and falls into
 * pending sets. Saved knowledge promotes pending entries to confirmed ones. MarkersFor merges all
 * of this with live creature visibility into per-floor map markers. The trial is a two-step
 * handshake: PrepareSorcererTrial issues a token, and ConfirmSorcererTrial returns a separate
 * session built from a snapshot. When that session ends, it hands a restored session back through
 * TrialReplacement.
 */
namespace DungeonsOfDespair.GameLogic;
public sealed partial class WorldSession{
/// <summary>
/// Ladder observation stays inactive until pendingLadders exists. A ladder becomes pending once its
/// tile is no longer Unknown on the explored map, unless it is already confirmed.
/// </summary>
public void ObserveLadders(){ObserveGroundLoot();ObserveStations();ObserveElevators();if(pendingLadders is null)return;foreach(var start in interactions.Where(s=>s.DestinationFloor is not null&&floors[s.Floor].ExploredFloor.TileAt(s.Position)!=DiscoveredTile.Unknown)){var actual=new LadderLocation(start.Floor,start.Position,start.DestinationFloor!.Value);if(!confirmedLadders.Contains(actual))pendingLadders.Add(actual);}}
public void EnableDeepFloors(LootCatalog catalog,IReadOnlyDictionary<int,GenerationParameters>? parameters=null){if(Depth is null)throw new InvalidOperationException("Initialize depth first.");
// Deep floors are added only when fewer than ten floors exist, so repeated calls do not regenerate
// the extra levels or their sinkholes.
EnableMapKnowledge();if(floors.Count<10){AddDepthFloors(Depth.WorldSeed,catalog,parameters,10);var generated=EscapeConnectivity.Generate(Depth.WorldSeed,floors.ToDictionary(f=>f.Key,f=>f.Value.Map),interactions,6,1);
int seed=2;List<Sinkhole> combined=[];combined.AddRange(Atmosphere!.Sinkholes);
// Generated sinkholes that would sit under a creature are dropped before merging with the existing
// ones. AI restrictions are then rebuilt so creatures respect the new atmosphere.
combined.AddRange(generated.Sinkholes.Where(h=>floors[h.Floor].CreatureAt(h.Position)is null));Atmosphere=new(seed,combined.ToArray());if(AiRules is not null)foreach(var floor in floors.Values)floor.EnableAi(AiRules,CreatureRestrictions(floor.Floor,interactions,Atmosphere));}
// Ladder tracking is switched on here, then seeded immediately from tiles that are already
// explored.
pendingLadders??=[];ObserveLadders();}
/// <summary>
/// Sorts hazards by floor, then row (Y), then column (X).
/// </summary>
static HazardLocation[] Ordered(IEnumerable<HazardLocation> entries)=>entries.OrderBy(h=>h.Floor).ThenBy(h=>h.Position.Y).ThenBy(h=>h.Position.X).ToArray();
/// <summary>
/// The non-null pendingHazards acts as the "already enabled" flag, so later calls return early and
/// leave the atmosphere untouched.
/// </summary>
public void EnableMapKnowledge(bool freshWorld=false){if(pendingHazards is not null)return;if(Depth is null)throw new InvalidOperationException("Initialize depth before map knowledge.");
var traversable=floors.ToDictionary(f=>f.Key,f=>f.Value.Map);
// Loaded worlds keep their sinkholes greedily. Each hole is tested for safety together with the
// holes already kept, so the result depends on the saved order. Any rejected hole is reported in
// the compatibility diagnostics instead of failing the load.
if(freshWorld)Atmosphere=EscapeConnectivity.Generate(Depth.WorldSeed,traversable,interactions,2,1);
else{var repaired=new List<Sinkhole>();foreach(var hole in Atmosphere?.Sinkholes??[]){var map=traversable[hole.Floor];if(EscapeConnectivity.IsSafe(map,hole.Floor,interactions,[..repaired,hole]))repaired.Add(hole);else{compatibilityDiagnostics.Add($"Escape repair: removed unsafe sinkhole on Level {hole.Floor} at ({hole.Position.X}, {hole.Position.Y}); floor layout and actors preserved.");}}Atmosphere=new AtmosphereSave(2,repaired.ToArray());}
// AI restrictions are recomputed after the atmosphere changes, so creatures see the repaired or
// generated sinkholes.
pendingHazards=new();if(AiRules is not null)foreach(var floor in floors.Values)floor.EnableAi(AiRules,CreatureRestrictions(floor.Floor,interactions,Atmosphere));}
/// <summary>
/// Restores pending and confirmed hazards. Ladder knowledge is read only from version 2 saves, so
/// older saves leave ladder tracking as it was.
/// </summary>
internal void RestoreHazardKnowledge(HazardKnowledgeSave? knowledge){if(knowledge is null)return;pendingHazards=new(knowledge.Pending);
confirmedHazards.UnionWith(knowledge.Confirmed);if(knowledge.Version is 2){pendingLadders=new(knowledge.PendingLadders);confirmedLadders.UnionWith(knowledge.ConfirmedLadders);}}
/// <summary>
/// A fall is remembered only after map knowledge is enabled, and never for a location that is
/// already confirmed.
/// </summary>
void RememberFall(int floor,GridPosition position){var location=new HazardLocation(floor,position);if(pendingHazards is not null&&!confirmedHazards.Contains(location))pendingHazards.Add(location);}
/// <summary>
/// Only entries still pending are promoted. A saved confirmation for a location that was never
/// recorded as pending is ignored.
/// </summary>
internal void ConfirmSavedHazards(HazardKnowledgeSave? saved){if(saved is null||pendingHazards is null)return;foreach(var location in saved.Confirmed)if(pendingHazards.Remove(location))confirmedHazards.Add(location);
foreach(var ladder in saved.ConfirmedLadders??[])if(pendingLadders?.Remove(ladder)is true)confirmedLadders.Add(ladder);}
/// <summary>
/// Observations are refreshed first so the markers reflect the current view. An unknown floor
/// yields empty markers.
/// </summary>
public MapMarkers MarkersFor(int floor){Creature? visibleHeather;ObserveCreatures();ObserveGroundLoot();ObserveStations();ObserveElevators();if(!floors.TryGetValue(floor,out var encounter))return new([],[]);
// Live creature markers appear only on the current floor, for creatures that are alive and inside
// current visibility.
var visible=floor==CurrentFloor?encounter.Creatures.Where(c=>c.IsAlive&&encounter.ExploredFloor.IsVisible(c.Position)).Select(c=>c.Position).ToArray():[];
if(floor==CurrentFloor&&HeatherHostile&&(visibleHeather=HeatherActor)is not null&&encounter.ExploredFloor.IsVisible(visibleHeather.Position))visible=[..visible,visibleHeather.Position];
var revealed=encounter.ExploredFloor.LayoutRevealed;
var markers=new MapMarkers(visible,confirmedHazards.Where(h=>h.Floor==floor&&encounter.ExploredFloor.TileAt(h.Position)!=DiscoveredTile.Unknown).Select(h=>h.Position).ToArray());
// The question marker uses the layout tile rather than the explored tile. It shows only while the
// captured Heather has neither escaped nor been confronted.
markers.Questions=floor==DeepNetherHeather.Floor&&Heather is {Escaped:false,Confronted:false} captured&&encounter.ExploredFloor.LayoutTileAt(captured.Position)!=DiscoveredTile.Unknown?new[]{captured.Position}:[];
// Remembered creatures are hidden while a trial is active on the player.
markers.RememberedCreatures=floor==CurrentFloor&&!Player.TrialActive?RememberedCreatures.Where(m=>m.Floor==floor&&encounter.ExploredFloor.TileAt(m.Position)!=DiscoveredTile.Unknown).Select(m=>m.Position).ToArray():[];
var contractor=ContractorLocation;markers.Contractors=contractor?.Floor==floor&&encounter.ExploredFloor.TileAt(contractor.Wall)!=DiscoveredTile.Unknown?new[]{contractor.Wall}:[];
// Elevator and station markers are not filtered by exploration; every one on the floor is listed.
markers.Elevators=elevators?.Stations.Where(s=>s.Floor==floor).Select(s=>s.Access.Position).ToArray()??[];
markers.GroundLoot=pendingGround.Concat(confirmedGround).Where(p=>p.Floor==floor).Select(p=>p.Position).ToArray();
markers.Stations=dungeonFeatures?.Stations.Where(s=>s.Floor==floor).Select(s=>s.Wall).ToArray()??[];
// A revealed layout exposes every ladder on the floor. Otherwise only pending and confirmed
// ladders are shown.
markers.Ladders=revealed?interactions.Where(s=>s.DestinationFloor is not null&&s.Floor==floor).Select(s=>new LadderLocation(floor,s.Position,s.DestinationFloor!.Value)).ToArray():[.. (pendingLadders??[]).Concat(confirmedLadders).Where(l=>l.Floor==floor)];
return markers;}
public bool SorcererCompleted=>sanctuary?.Prismatic?.Completed==true;
public bool SorcererTrialActive{get;private set;}
public int SorcererPendingCount=>sorcererPending.Count;
public int SorcererDefeated{get;private set;}
public string SorcererStatus=>$"Great Sorcerer's Trial · {SorcererDefeated}/{PrismaticSanctuary.Species.Count} defeated · {SorcererPendingCount} pending\n{string.Join(" · ",Current.Creatures.Where(c=>c.IsAlive).Select(c=>$"{c.Definition.Name} {c.CurrentHitpoints}/{c.MaximumHitpoints} HP"))}";
/// <summary>
/// Lists floors 2 to 65 that still hold live creatures, plus any unfinished restoration. Example:
/// when ElectricalThrough is null, Max(2, 1+1) gives "Levels 2–32". When it is 10, the message
/// reads "Levels 11–32". An empty list means the trial may start.
/// </summary>
public IReadOnlyList<string> SorcererRequirements(){var requirements=floors.Where(f=>f.Key is>=2 and<=65&&f.Value.Creatures.Any(c=>c.IsAlive)).Select(f=>$"Level {f.Key}: {f.Value.Creatures.Count(c=>c.IsAlive)} surviving creatures").ToList();if(Restoration?.ElectricalThrough!=32)requirements.Add($"Electrical restoration outstanding: Levels {Math.Max(2,(Restoration?.ElectricalThrough??1)+1)}–32.");if(Restoration?.StructuralThrough!=32)requirements.Add($"Structural restoration outstanding: Levels {Math.Max(2,(Restoration?.StructuralThrough??1)+1)}–32, including sinkhole repair.");return requirements;}
public string SorcererDialogue()=>SorcererCompleted?"Congratulations! The Great Sorcerer's Trial is permanently complete. Five exclusive rings are available for 1 gold each, once per character. Review Level 67, The White Citadel, through F5 after saving a rollback slot.":"Your final qualification requires every hostile creature on Levels 2–65 defeated, including renewed creatures, and electrical and structural restoration on Levels 2–32. No restoration is required below Level 32.\n"+(SorcererRequirements().Count==0?"All requirements satisfied.":string.Join("\n",SorcererRequirements()))+"\nFace one representative of every hostile species, up to four at once. Turn to face your target and attack physically. Every attack or turn gives each surviving opponent one melee opportunity; replacements enter afterward. No spells, scrolls, potions, services, ring bonuses, regeneration, God Mode, saving or travel. No XP or loot. Trial manifestations use bounded physical profiles; ranged powers, corrosion and new afflictions are suppressed. Defeat restores your exact pre-trial state. Victory preserves combat wear and remaining HP, and permanently completes the trial. Victory unlocks five exclusive rings for 1 gold each and the F5 expansion to Level 67.";
/// <summary>
/// The player must be alive, outside any trial, on Level 66, and at the interaction with the id
/// "great-sorcerer".
/// </summary>
bool AtSorcerer=>!TrialActive&&Player.IsAlive&&CurrentFloor==66&&AvailableInteraction?.Id=="great-sorcerer";
/// <summary>
/// Any earlier offer is cleared first, so only the newest token can be confirmed. Rejections carry
/// Guid.Empty and an explanation.
/// </summary>
public TrialProposal PrepareSorcererTrial(){trialConfirmation=null;if(!AtSorcerer||SorcererCompleted||SorcererRequirements().Count>0)return new(Guid.Empty,false,SorcererDialogue());if(Player.Inventory.WeightGrams>Player.Carrying.Capacity(Player.Attributes.Strength,Player.Attributes.Agility))return new(Guid.Empty,false,"Reduce your carried load before beginning.");Guid id=Guid.NewGuid();trialConfirmation=(id,TrialStamp());return new(id,true,"Face one representative of every hostile species, up to four at once. Turn to face your target and attack physically. Every attack or turn gives each surviving opponent one melee opportunity; replacements enter afterward. No spells, scrolls, potions, services, ring bonuses, regeneration, God Mode, saving or travel. No XP or loot. Trial manifestations use bounded physical profiles; ranged powers, corrosion and new afflictions are suppressed. Defeat restores your exact pre-trial state. Victory preserves combat wear and remaining HP, and permanently completes the trial. Victory unlocks five exclusive rings for 1 gold each and the F5 expansion to Level 67.");}
/// <summary>
/// The offer is consumed before validation, so each token works at most once. Eligibility and the
/// trial stamp are rechecked in case the world changed after preparation. The trial runs in a
/// session restored from a snapshot, leaving this session untouched. The species order is shuffled
/// with Fisher–Yates using a generator seeded from the world seed, so the order is fixed for each
/// world.
/// </summary>
public WorldSession? ConfirmSorcererTrial(Guid token,LootCatalog catalog){var offer=trialConfirmation;trialConfirmation=null;if(offer?.Token!=token||offer.Value.Stamp!=TrialStamp()||!AtSorcerer||SorcererCompleted||SorcererRequirements().Count>0||Player.Inventory.WeightGrams>Player.Carrying.Capacity(Player.Attributes.Strength,Player.Attributes.Agility))return null;var before=SaveSnapshots.Capture(this,catalog,true);var trialSession=SaveSnapshots.Restore(before,catalog);trialSession.trial=new(before,catalog,Player.GodModeEnabled, this);trialSession.SorcererTrialActive=true;trialSession.Player.TrialActive=true;var rng=new SeededRandom(unchecked(Depth!.WorldSeed^106955162u));var species=PrismaticSanctuary.Species.ToArray();for(int i=species.Length-1;i>0;i--){int j=rng.NextInclusive(0,i);(species[i],species[j])=(species[j],species[i]);}trialSession.sorcererPending=new(species);
// Level 66 is replaced by the arena layout with no creatures, and transportation is rebound to
// that floor.
trialSession.Player.State=PrismaticSanctuary.Arena;trialSession.floors[66]=new(new(PrismaticSanctuary.Rows()),trialSession.Player,[],rng,null,null,66);trialSession.BindTransportation();
trialSession.FillSorcererPositions();trialSession.transportationMessage=trialSession.SorcererStatus;return trialSession;}
/// <summary>
/// Each offset in GridPathField.Steps around the arena position gets the next pending species, but
/// only if no living creature stands there. Every spawn's seed is 6600 plus the count remaining
/// after dequeuing.
/// </summary>
void FillSorcererPositions(){var living=Current.Creatures.Where(c=>c.IsAlive).ToList();foreach(var offset in GridPathField.Steps){var pos=new GridPosition(PrismaticSanctuary.Arena.Position.X+offset.X,PrismaticSanctuary.Arena.Position.Y+offset.Y);if(living.Any(c=>c.Position==pos)||sorcererPending.Count==0)continue;var def=PrismaticSanctuary.Opponent(sorcererPending.Dequeue());living.Add(new(def,pos,new SeededRandom((uint)(6600+SorcererPendingCount))));}
// Only living creatures are passed on, so defeated opponents are cleared from the arena.
Current.ReplaceTrialCreatures(living);}
/// <summary>
/// Nothing happens once a replacement session is queued. After refilling, an empty floor means
/// every species has been defeated.
/// </summary>
internal void FinishSorcererAction(){if(!SorcererTrialActive||TrialReplacement is not null)return;if(!Player.IsAlive){EndSorcererTrial(false);return;}FillSorcererPositions();if(Current.Creatures.Count==0)EndSorcererTrial(true);else transportationMessage=SorcererStatus;}
/// <summary>
/// Defeat restores the pre-trial snapshot unchanged. Victory carries current HP, inventory and
/// equipment into it and marks the trial completed. The caller must swap in TrialReplacement for
/// the result to take effect.
/// </summary>
void EndSorcererTrial(bool victory){var attempt=trial!;var restore=attempt.Before;if(victory)restore=restore with{Player=restore.Player with{Hitpoints=Player.CurrentHitpoints,Inventory=Player.Inventory.Stacks.Select(SaveSnapshots.Item).ToArray(),Primary=Player.Equipment.PrimaryId,Backup=Player.Equipment.BackupId,Armor=Player.Equipment.BodyId},Sanctuary=restore.Sanctuary with{Prismatic=restore.Sanctuary.Prismatic with{Completed=true}}};var restored=SaveSnapshots.Restore(restore,attempt.Catalog);restored.transportationMessage=victory?restored.SorcererDialogue():"Trial failed. Your exact pre-trial character and world have been restored. Prepare and retry; no fees or resources were consumed. Nothing saved.";TrialReplacement=restored;}
}
