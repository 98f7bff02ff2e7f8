/*
 * Runs the session's dungeon features: a two-step coin handshake with Heather that can end in a
 * confrontation, movement that can drop the player through sinkholes onto a deeper floor, ladder
 * and aid-station generation, and elevator binding. Shared state (heather, heatherPayment,
 * atmosphere, dungeonFeatures, elevators, interactions) is replaced with record `with` copies
 * rather than edited in place. A Heather payment must be prepared, then confirmed with the
 * returned token while the payment step, coin value and player state stay unchanged. The
 * interaction list is rebuilt whenever ladders, stations or elevators change, and creature AI is
 * re-enabled with restrictions derived from it.
 */
namespace DungeonsOfDespair.GameLogic;
public sealed partial class WorldSession {
    /// <summary>
    /// Clears any pending offer first, so a failed prepare leaves nothing to confirm. On success it
    /// stores the token together with the payment step, the lead-equivalent coin value and the
    /// player state, and confirmation later checks all four. When the player cannot pay, the result
    /// still carries the cost.
    /// </summary>
    public HeatherPayment PrepareHeatherPayment(){heatherPayment=null;if(!AtHeather)return new(Guid.Empty,false,"Heather is not available.",0);MeetHeather();var cost=DeepNetherHeather.Demand(heather.Payments);if(Player.Inventory.CoinValueLead<cost)return new(Guid.Empty,false,$"You don't have enough to give her {cost} lead-equivalent. You can leave her behind.",cost);var token=Guid.NewGuid();heatherPayment=(token,heather.Payments,Player.Inventory.CoinValueLead,Player.State);return new(token,true,$"Give Heather 100 {((Denomination)heather.Payments).ToString().ToLowerInvariant()} coins ({cost} lead-equivalent) to help her get home? Coins you carry will cover the exact amount, with change.",cost);}
    public void CancelHeatherPayment()=>heatherPayment=null;
    /// <summary>
    /// The pending offer is taken and cleared before it is checked, so each token works at most
    /// once. Moving, a change in coin value or an advanced step all count as expired. For example,
    /// carrying 250 lead-equivalent against a cost of 180 leaves change of 70, which is re-minted
    /// as canonical coins that replace the inventory stacks.
    /// </summary>
    public EconomyResult ConfirmHeatherPayment(Guid token){var p=heatherPayment;heatherPayment=null;if(p is null||p.Value.Token!=token||!AtHeather||p.Value.Step!=heather.Payments||p.Value.Cost!=Player.Inventory.CoinValueLead||p.Value.Position!=Player.State)return new(false,"Payment expired. Nothing changed.");var cost=DeepNetherHeather.Demand(p.Value.Step);var change=Player.Inventory.CoinValueLead-cost;if(change<0)return new(false,"Insufficient funds. Nothing changed.");var coins=CoinTransactions.ReplaceCoins(Player.Inventory.Stacks,CoinTransactions.Canonical(change));new LootPile(coins);Player.Inventory.ReplaceContents(coins);heather=heather with{Payments=p.Value.Step+1,Given=heather.Given+cost};
        // The payment that raises the count to 5 starts the confrontation instead of another
        // demand.
        return heather.Payments==5 ?RevealHeather("She laughs. ‘All that coin—and still so foolish!’") :new(true,"Heather takes the coins, then asks for more.");
    }
    /// <summary>
    /// Refusing goes straight to the confrontation, however many payments were already made.
    /// </summary>
    public EconomyResult RefuseHeather(){if(!AtHeather)return new(false,"Heather is not available.");heather=heather with{Met=true};return RevealHeather("Her tears vanish. ‘You dare refuse me?’");}
    /// <summary>
    /// Clears the pending offer so that no payment can be confirmed once the battle has started.
    /// </summary>
    EconomyResult RevealHeather(string line){heatherPayment=null;heather=heather with{Confronted=true};return new(true,line+" Deep Nether Heather reveals her power. Battle begins! Her magical surge builds over three actions; break line of sight to evade it.");}
    /// <summary>
    /// Returns true for any hit on Heather's body, even after she has escaped. Only the first such
    /// hit during a confrontation marks her escaped, zeroes her hitpoints and adds the message.
    /// </summary>
    internal bool HeatherEscapes(Creature target,List<string> messages){if(target!=heatherBody)return false;if(heather is{Confronted:true,Escaped:false}){heather=heather with{Escaped=true,Hitpoints=0};heatherPayment=null;messages.Add("Heather lowers her staff. ‘This is not the end!’ Violet light erupts and she teleports away. No corpse, loot or XP remains.");}
        return true;
    }

    /// <summary>
    /// Every assignment drops the sinkholes on floors that are structural under the current
    /// restoration, so the stored value never holds them.
    /// </summary>
    public AtmosphereSave? Atmosphere{get=>atmosphere;private set{atmosphere=value is null?null:value with{Sinkholes=[.. value.Sinkholes.Where(h=>!RestorationRules.Structural(h.Floor,Restoration))]};}}
    public string? LastFallMessage{get;private set;}
    /// <summary>
    /// Generates only once and only when a depth exists. The world seed feeds generation, so the
    /// same seed, maps and interactions give the same sinkholes.
    /// </summary>
    public void EnableAtmosphere(){if(Atmosphere is not null||Depth is null)return;Atmosphere=DungeonAtmosphere.Generate(Depth.WorldSeed,floors.ToDictionary(p=>p.Key,p=>p.Value.Map),interactions);}
    /// <summary>
    /// A move that leaves the position unchanged, such as a turn, ends the turn without a
    /// restoration step or a sinkhole check. SingleOrDefault assumes at most one sinkhole per floor
    /// and tile.
    /// </summary>
    public bool Move(MovementCommand command){LastFallMessage=null;var source=Player.State.Position;if(!Current.Move(command,true))return false;ObserveLadders();if(source==Player.State.Position){Current.FinishMovementTurn();return true;}AdvanceRestorationStep();var hole=Atmosphere?.Sinkholes.SingleOrDefault(h=>h.Floor==CurrentFloor&&h.Position==Player.State.Position);
        // After the evasion step, ladders are observed again and movement regenerates before the
        // turn ends.
        if(hole is null){TryEvasionStep(source);ObserveLadders();Current.RegenerateMovement();Current.FinishMovementTurn();return true;}
        // Destinations the edition does not allow are handed to the redirect path instead of being
        // fallen into.
        if(!EditionAllows(hole.DestinationFloor))return RedirectFreeSinkhole(hole);
        // A progression block keeps the player in place, uses up the turn and reports the reason
        // through LastFallMessage.
        var hazardBlock=ProgressionTravelBlock(hole.DestinationFloor);if(hazardBlock is not null){LastFallMessage=hazardBlock;Current.FinishMovementTurn();return true;}
        // The entry is the first interaction on the destination floor that leads to a
        // lower-numbered floor. A null destination counts as int.MaxValue, so it never matches.
        var destination=floors[hole.DestinationFloor];var entry=interactions.First(s=>s.Floor==hole.DestinationFloor&&(s.DestinationFloor??int.MaxValue)<hole.DestinationFloor).Position;
        var distances=DungeonGenerator.Distances(destination.Map,entry);
        // The escape set, the tiles reachable from the entry around that floor's sinkholes, is
        // computed only when HazardKnowledge is set.
        var escape=HazardKnowledge is null?null:EscapeConnectivity.Reachable(destination.Map,entry,Atmosphere!.Sinkholes.Where(h=>h.Floor==hole.DestinationFloor).Select(h=>h.Position));
        // Picks the tile nearest to the entry by path distance, breaking ties by Y and then X. The
        // tile must be unoccupied, inside the escape set when there is one, and more than 1 away
        // from every sinkhole on that floor. The cast to a nullable type makes 'none found' come
        // back as null.
        var landing=distances.OrderBy(p=>p.Value).ThenBy(p=>p.Key.Y).ThenBy(p=>p.Key.X).Select(p=>(GridPosition?)p.Key)
            .FirstOrDefault(p=>destination.CreatureAt(p!.Value)is null&&(escape is null||escape.Contains(p!.Value))&&!Atmosphere!.Sinkholes.Any(h=>h.Floor==hole.DestinationFloor&&DungeonAtmosphere.Distance(h.Position,p.Value)<=1));
        // With no landing tile the fall does not happen, and the turn just ends.
        if(landing is null){Current.FinishMovementTurn();return true;}
        // Afflictions tick and the magic turn completes before the floor changes, and their
        // messages are added after the fall text.
        List<string> messages=[];Player.TickAfflictions(messages);Player.CompleteMagicTurn();var from=CurrentFloor;RememberFall(from,hole.Position);CurrentFloor=hole.DestinationFloor;
        // Faces the first cardinal direction, in enum order, whose neighbouring tile is walkable.
        var facing=Enum.GetValues<CardinalDirection>().First(dir=>{var step=CardinalDirections.Step(dir);return destination.Map.IsWalkable(new(landing.Value.X+step.X,landing.Value.Y+step.Y));});
        // TransitionRevision is bumped so that a floor change shows up as a new revision.
        Player.State=new(landing.Value,facing);destination.ExploredFloor.Update(Player.State);ObserveLadders();TransitionRevision++;
        LastFallMessage=$"The floor gives way! You fall from Level {from} to Level {CurrentFloor}."+(messages.Count==0?"":"\n"+string.Join("\n",messages));return true;
    }
    /// <summary>
    /// Returns a copy with every array cloned, so callers cannot alter the session's arrays.
    /// </summary>
    public DungeonFeaturesSave? DungeonFeatures=>dungeonFeatures is null?null:dungeonFeatures with{Stations=dungeonFeatures.Stations.ToArray(),Ladders=dungeonFeatures.Ladders.ToArray(),PendingStations=dungeonFeatures.PendingStations.ToArray(),ConfirmedStations=dungeonFeatures.ConfirmedStations.ToArray()};
    internal static IReadOnlyList<WorldInteraction> FeatureInteractions(DepthSave depth,DungeonFeaturesSave? features,SanctuarySave? sanctuary=null,bool bazaar=false){var list=DepthInteractions(depth).Concat(GoldenSanctuary.Interactions(sanctuary)).Concat(PrismaticSanctuary.Interactions(sanctuary?.Prismatic)).Concat(WhiteCitadel.Interactions(sanctuary?.Prismatic)).ToList();
        // The bazaar replaces the sanctuary exit with its own connections and shops, leaving out
        // ivory-future once the depth has a floor 35.
        if(bazaar){list.RemoveAll(i=>i.Id=="sanctuary-exit");list.AddRange(IvoryBazaar.Connections.Where(i=>i.Id!="ivory-future"||!depth.Floors.Any(f=>f.Floor==35)));list.AddRange(IvoryBazaar.Shops);}
        if(features is null)return list.AsReadOnly();
        // Each pair gives two interactions. The upper floor gets a way down to the Lower state,
        // and UpperFloor+1 gets a way up to the Upper state.
        foreach(var pair in features.Ladders){list.Add(new($"{pair.Id}-down",pair.UpperFloor,pair.Upper.Position,$"Ladder down · Level {pair.UpperFloor+1}","E · descend",pair.UpperFloor+1,pair.Lower));list.Add(new($"{pair.Id}-up",pair.UpperFloor+1,pair.Lower.Position,$"Ladder up · Level {pair.UpperFloor}","E · climb",pair.UpperFloor,pair.Upper));}
        list.AddRange(features.Stations.Select(s=>new WorldInteraction(s.Id,s.Floor,s.Wall,"Adventurer's Aid Station","HEALTH • MAGIC • COIN EXCHANGE • CURE AFFLICTIONS · safe surroundings required.")));
        return list.AsReadOnly();
    }
    public void EnableDungeonFeatures(bool freshWorld=false,DungeonFeatureRules? rules=null,StationPlacementRules? stationRules=null)
    {
        // Runs once: an existing feature record makes later calls no-ops.
        if(dungeonFeatures is not null)return;
        // Requires a depth, exactly 10 floors and magic rules.
        if(Depth is null||floors.Count!=10||Player.MagicRules is null)throw new InvalidOperationException("Initialize all current game systems first.");
        rules??=new(2,6,100,2);rules.Validate();List<HealingStation> result=[];List<LadderPair> pairs=[];
        // An empty version-1 record exists during generation so that later steps can read and
        // extend it.
        dungeonFeatures=new(1,rules,Array.Empty<HealingStation>(),Array.Empty<LadderPair>(),Array.Empty<string>(),Array.Empty<string>());
        if(freshWorld){
            // Each floor's reserved set starts empty, except that the current floor reserves the
            // player's tile.
            var reserved=floors.ToDictionary(f=>f.Key,_=>new HashSet<GridPosition>());reserved[CurrentFloor].Add(Player.State.Position);var placement=new LadderPlacementContext{session=this,pairs=pairs};var site=new LadderSiteContext{reserved=reserved,placement=placement};
            // Runs i from 1 to ConnectionsPerPair−1 for each floor from MinimumLadderFloor to 9.
            // With ConnectionsPerPair 2, each adjacent pair of floors gets one ladder.
            for(var lower=rules.MinimumLadderFloor;lower<10;lower++)for(var i=1;i<rules.ConnectionsPerPair;i++){
                // A pair is skipped when either floor has no free site.
                var up=site.FindSite(lower);var down=site.FindSite(lower+1);if(up is null||down is null)continue;
                pairs.Add(new($"connection-{lower}-{i}",lower,placement.ArrivalState(lower,up.Value),placement.ArrivalState(lower+1,down.Value)));
                reserved[lower].Add(up.Value);reserved[lower+1].Add(down.Value);
                // Interactions are rebuilt after each pair, so they list every ladder placed so
                // far.
                dungeonFeatures=dungeonFeatures with{Ladders=pairs.ToArray()};interactions=FeatureInteractions(Depth,dungeonFeatures,sanctuary);
            }
            // Stations are planned only for fresh worlds.
            result.AddRange(PlanStations(stationRules??new(1600,3),true).Plan);
        }
        // Fresh worlds get version 3. Otherwise the version is 1, with no ladders or stations.
        dungeonFeatures=dungeonFeatures with{Version=freshWorld?3:1,Stations=result.ToArray(),Ladders=pairs.ToArray()};
        interactions=FeatureInteractions(Depth,dungeonFeatures,sanctuary);
        // Dereferences Atmosphere, so on a fresh world the atmosphere must be enabled first.
        if(freshWorld)LadderAccessibility.Validate(floors.ToDictionary(f=>f.Key,f=>f.Value.Map),interactions,Atmosphere!.Sinkholes);
        if(AiRules is not null)foreach(var encounter in floors.Values)encounter.EnableAi(AiRules,CreatureRestrictions(encounter.Floor,interactions,Atmosphere));
        ObserveLadders();
    }
    /// <summary>
    /// The player must be alive and stand at the exact access state, meaning position and facing.
    /// </summary>
    public HealingStation? AvailableStation=>dungeonFeatures?.Stations.FirstOrDefault(s=>s.Floor==CurrentFloor&&s.Access==Player.State&&Player.IsAlive);
    public bool StationIsSafe()
    {
        // The range is the larger of detection and disengagement distance, each 10 when there are
        // no AI rules.
        if(AvailableStation is null)return false;var distance=new GridPathField(Current.Map);distance.Build(Player.State.Position,null);var range=Math.Max(AiRules?.DetectionRange??10,AiRules?.DisengagementDistance??10);
        // Unsafe when any living creature is alerted or engaged, or is reachable by path within
        // range. A negative distance means unreachable.
        return !Current.Creatures.Any(c=>c.IsAlive&&(c.Awareness is CreatureAwareness.Alerted or CreatureAwareness.Engaged||(distance.Distance(c.Position)>=0&&distance.Distance(c.Position)<=range)));
    }
    void ObserveStations()
    {
        // A station counts as seen only when both its wall and its access tile are visible.
        if(dungeonFeatures is null)return;var visible=dungeonFeatures.Stations.Where(s=>s.Floor==CurrentFloor&&Current.ExploredFloor.IsVisible(s.Wall)&&Current.ExploredFloor.IsVisible(s.Access.Position)).Select(s=>s.Id);
        // Pending gains the newly seen ids, minus those already confirmed, de-duplicated and
        // sorted.
        dungeonFeatures=dungeonFeatures with{PendingStations=dungeonFeatures.PendingStations.Concat(visible).Except(dungeonFeatures.ConfirmedStations).Distinct().Order().ToArray()};
    }
    internal void ConfirmSavedStations(DungeonFeaturesSave? saved)
    {
        // Confirms only the pending ids that the save also lists as confirmed, then removes them
        // from pending.
        if(dungeonFeatures is null||saved is null)return;var confirmed=dungeonFeatures.ConfirmedStations.Concat(dungeonFeatures.PendingStations.Intersect(saved.ConfirmedStations)).Distinct().Order().ToArray();
        dungeonFeatures=dungeonFeatures with{ConfirmedStations=confirmed,PendingStations=dungeonFeatures.PendingStations.Except(confirmed).ToArray()};
    }

    /// <summary>
    /// Deep-copies the arrays, including the malfunction percentages inside the rules.
    /// </summary>
    public ElevatorSave? Elevators=>elevators is null?null:elevators with{Stations=elevators.Stations.ToArray(),Visited=elevators.Visited.ToArray(),Discovered=elevators.Discovered.ToArray(),Rules=elevators.Rules with{MalfunctionPercent=elevators.Rules.MalfunctionPercent.ToArray()}};
    /// <summary>
    /// Matches on position only, unlike aid stations, which also need the facing.
    /// </summary>
    public ElevatorStation? AvailableElevator=>elevators?.Stations.FirstOrDefault(s=>s.Floor==CurrentFloor&&s.Access.Position==Player.State.Position&&Player.IsAlive);
    /// <summary>
    /// Lists visited floors that the edition allows, that are not the current floor, below 100 and
    /// not 33, and that have a station.
    /// </summary>
    public IReadOnlyList<int> ElevatorDestinations=>elevators?.Visited.Where(f=>EditionAllows(f)&&f!=CurrentFloor&&f<100&&f!=33&&elevators.Stations.Any(s=>s.Floor==f)).Order().ToArray()??[];
    void BindElevators()
    {
        if(elevators is null)return;
        // Replaces every interaction whose id starts with "elevator-" with one per station.
        interactions=interactions.Where(i=>!i.Id.StartsWith("elevator-")).Concat(elevators.Stations.Select(s=>new WorldInteraction(s.Id,s.Floor,s.Access.Position,$"Elevator · Level {s.Floor}","E · select a visited floor; paid travel."))).ToArray();
        if(AiRules is not null)foreach(var encounter in floors.Values)encounter.EnableAi(AiRules,CreatureRestrictions(encounter.Floor,interactions,Atmosphere).Concat(PrisonBlocked(encounter.Floor)));
    }
    /// <summary>
    /// Visited gains the current floor. Discovered gains every floor whose station access tile is
    /// no longer Unknown.
    /// </summary>
    void ObserveElevators(){if(elevators is null)return;elevators=elevators with{Visited=elevators.Visited.Append(CurrentFloor).Distinct().Order().ToArray(),Discovered=elevators.Discovered.Concat(elevators.Stations.Where(s=>floors[s.Floor].ExploredFloor.TileAt(s.Access.Position)!=DiscoveredTile.Unknown).Select(s=>s.Floor)).Distinct().Order().ToArray()};}
}
