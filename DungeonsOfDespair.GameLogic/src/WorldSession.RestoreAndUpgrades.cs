/*
 * Holds the end-of-game, world-upgrade and save-restore paths of the session, plus sorcerer ring
 * purchases, the evasion step and transportation checks. CompleteRoyalEnding records a completion
 * and moves the player to Level 34. The two upgrades share one pattern: a preview builds and
 * validates the result, keeps it with a token and a RescueStamp, and a confirm call applies it
 * only if the token and stamp still match. ExpandRoyalWorld passes its preview's token to
 * ConfirmDepthExpansion. The private constructor rebuilds the player first, then the floors that
 * refer to that player, then the hooks that tie each floor back to this session.
 */
using DungeonsOfDespair.GameLogic;
namespace DungeonsOfDespair.GameLogic;

public sealed partial class WorldSession {
    public EconomyResult CompleteRoyalEnding() {
        // The property pattern also requires royal to be non-null. A recorded Completion makes any
        // second call fail here.
        if (!AtKing || royal is not { KingHeard: true, Completion: null } || royal.Repayment == RoyalRepayment.Pending)
            return new(false, "Finish your audience with the King first.");
        // Picks the safe arrival with the smallest Y, then X, so the choice is repeatable. The
        // cast to GridPosition? makes an empty list yield null rather than a default (0,0)
        // position.
        var arrival = Transportation.SafeArrivals(this, 34).OrderBy(p => p.Y).ThenBy(p => p.X).Cast<GridPosition?>().FirstOrDefault();
        if (arrival is null) return new(false, "The King cannot find a safe arrival in the Ivory Bazaar. Please try again later.");
        // Creatures killed are counted over every floor as a long sum of dead creatures.
        var completion = new CompletionSave(Player.Adventurer?.CharacterId, DateTimeOffset.UtcNow, Player.CharacterLevel, Player.Inventory.CoinValueLead,
            floors.Values.Sum(e => (long)e.Creatures.Count(c => !c.IsAlive)), Heather.Given, royal.Forgiven) { HallStatistics = CaptureHallStatistics() };
        royal = royal with { Completion = completion };
        CurrentFloor = 34;
        // The floor and position are switched before the explored map is updated and ladders are
        // observed, so both of those steps see the arrival square.
        Player.State = new PlayerState(arrival.Value, CardinalDirection.West);
        TransitionRevision++;
        LastFallMessage = null;
        Current.ExploredFloor.Update(Player.State);
        ObserveLadders();
        // The message is kept until TakeTransportationMessage reads and clears it, and it is also
        // reported to the floor.
        transportationMessage = "DUNGEONS OF DESPAIR COMPLETED\nThe King thanks you and teleports you safely to the Ivory Bazaar. Your deeds are recorded; your adventures may continue.";
        Current.ReportTransportation(transportationMessage);
        return new(true, transportationMessage);
    }

    public DepthExpansionProposal PreviewRoyalExpansion(LootCatalog catalog) {
        // Cleared first, so a preview that throws leaves no earlier proposal that could still be
        // confirmed.
        pendingExpansion = null;
        if (TrialActive || !Player.IsAlive || floors.Count != 99 || prison is null) throw new InvalidOperationException("A living character in a 99-floor world is required.");
        // Capturing and then restoring gives a separate session, so every change below happens on
        // the copy and this session is left untouched until confirmation.
        var expanded = SaveSnapshots.Restore(SaveSnapshots.Capture(this, catalog, true), catalog);
        expanded.royal = new RoyalSave(false, RoyalRepayment.Pending, default, default, null);
        var state = expanded.Player.State;
        // Floor 100 is built while the copy's player stands at the sanctuary arrival, and the
        // saved state is put back afterwards. The player therefore keeps their real position and
        // the new floor starts with no creatures and a fixed seed.
        expanded.Player.State = RoyalSanctuary.Arrival;
        expanded.floors[100] = new CombatEncounter(new DungeonMap(RoyalSanctuary.Rows()), expanded.Player, Array.Empty<Creature>(), new SeededRandom(100u), null, null, 100, true, null);
        expanded.Player.State = state;
        // Level 100 begins undiscovered.
        expanded.floors[100].ExploredFloor.ClearDiscovery();
        expanded.BindRoyal();
        expanded.BindTransportation();
        var save = SaveSnapshots.Capture(expanded, catalog, true);
        var token = Guid.NewGuid();
        // The captured save and the current RescueStamp wait behind a fresh token until
        // ConfirmDepthExpansion is called with it.
        pendingExpansion = (token, RescueStamp(catalog), save);
        return new DepthExpansionProposal(token, [
            "Add only Level 100 — The Royal Sanctuary. Preserve Levels 1–99, Heather's ledger and any prior refund, all character possessions and residence records.",
            "Access remains through the qualified Level 99 hatch only. First upgraded save MUST use an EMPTY slot; retain the original for rollback."
        ]);
    }

    public WorldSession ExpandRoyalWorld(LootCatalog catalog) {
        // A world that already has a royal record is returned unchanged, with no preview made.
        if (royal is not null) return this;
        var proposal = PreviewRoyalExpansion(catalog);
        return ConfirmDepthExpansion(proposal.Token, catalog);
    }

    private readonly Dictionary<string, RememberedCreature> creatureMemory = new();

    private readonly HashSet<HazardLocation> pendingGround = new();

    private readonly HashSet<HazardLocation> confirmedGround = new();

    public PlaytimeSave Playtime { get; private set; } = new(0, false);

    private readonly Inventory residenceStorage = new();
    private readonly Inventory residenceBooks = new();

    private readonly HashSet<HazardLocation> confirmedHazards = new();

    private readonly List<string> compatibilityDiagnostics = [];

    private readonly HashSet<LadderLocation> confirmedLadders = new();

    /// <summary>
    /// Unlike the fields above, this queue is not readonly and can be replaced as a whole.
    /// </summary>
    private Queue<CreatureDefinition> sorcererPending = new();

    private WorldSession(SessionSave s, LootCatalog catalog) {
        // The player must exist before the floors, because each CombatEncounter is built with this
        // Player.
        Player = PlayerCharacter.RestoreSnapshot(s.Player, catalog);
        Player.IntroductionPending = s.Player.IntroductionPending;
        Player.RestoreAfflictions(s.Afflictions);
        Player.RestoreRings(s.Rings);
        Player.RestoreMagic(s.Magic);
        Player.RestoreAdventurer(s.Adventurer);
        Player.CreatureSight = s.CreatureSight;
        // Older saves with no autosave value default to autosave on.
        Player.AutosaveEnabled = s.AutosaveEnabled ?? true;
        RestoreCreatureMemory(s.CreatureMemory);
        floors = s.Floors.ToDictionary(f => f.Id, f => new CombatEncounter(f, Player, catalog));
        RestoreResidence(s.Residence, catalog);
        sanctuary = s.Sanctuary;
        elevators = s.Elevators;
        dungeonFeatures = s.DungeonFeatures;
        Depth = s.Depth;
        Atmosphere = s.Atmosphere;
        RestoreHazardKnowledge(s.HazardKnowledge);
        RestoreGroundKnowledge(s.GroundKnowledge);
        // A session with no Depth uses the surface settlement's interactions. Otherwise
        // interactions are derived from the dungeon features and the sanctuary.
        interactions = Depth is null ? SurfaceSettlement.Interactions : FeatureInteractions(Depth, dungeonFeatures, sanctuary, HasIvoryBazaar);
        royal = s.Royal;
        // A missing playtime record starts at zero, with the flag set to true.
        Playtime = s.Playtime ?? new PlaytimeSave(0,true);
        HallDisplayName=s.HallDisplayName;
        prison = s.Prison;
        Restoration = s.Restoration;
        RestoreHeather(s.Heather);
        // A save whose current floor is blocked by story travel rules is refused before the floor
        // is set.
        var block=StoryTravelBlock(s.CurrentFloor);
        if(block is not null)throw new InvalidOperationException(block);
        currentFloor = s.CurrentFloor;
        TransitionRevision = s.TransitionRevision;
        Economy = new(this, new(null, 1, 5, 1, null, null)) { Sequence = s.ShopSequence };
        Restoration = s.Restoration;
        prison = s.Prison;
        LastHostileDefeat = s.LastHostileDefeat;
        // The bindings run only after the floors, sanctuary, prison and royal data exist, because
        // they attach each floor back to this session.
        BindTransportation();
        BindElevators();
        BindResidence();
        BindPrison();
        BindRoyal();
        foreach(var encounter in floors.Values)encounter.GroundChanged=ObserveGroundLoot;
        AiRules = s.AiRules;
        // AI on each floor is restricted by that floor's interactions, its atmosphere and its
        // prison-blocked squares.
        if (AiRules is not null)foreach (var encounter in floors.Values) encounter.EnableAi(AiRules, CreatureRestrictions(encounter.Floor, interactions, Atmosphere).Concat(PrisonBlocked(encounter.Floor)));
        // Structural repairs run after everything is bound, and Heather is checked once they are
        // done.
        ApplyStructuralRepairs();
        RestoreHeather(s.Heather);
        EnsureHeather();
    }
    internal static WorldSession RestoreSnapshot(SessionSave s, LootCatalog catalog) => new(s, catalog);

    /// <summary>
    /// Yields an empty list when there is no sanctuary or no Prismatic record.
    /// </summary>
    public IReadOnlyList<string> PurchasedSorcererRings => sanctuary?.Prismatic?.Purchased ?? [];

    /// <summary>
    /// Only exclusive rings not yet bought qualify, so repeating a purchase is refused here rather
    /// than in RecordSorcererPurchase.
    /// </summary>
    internal bool CanBuySorcererRing(string id) => !TrialActive && AtSorcerer && SorcererCompleted && SorcererRings.IsExclusive(id) && !PurchasedSorcererRings.Contains(id);

    /// <summary>
    /// Builds new sanctuary and Prismatic records and a new array with the id appended, so the
    /// earlier list is never modified. For example, ["a"] plus "b" gives ["a","b"].
    /// </summary>
    internal void RecordSorcererPurchase(string id) {
        var next = sanctuary with { };
        var p = sanctuary.Prismatic with { };
        var purchased = PurchasedSorcererRings; var values = new string[purchased.Count + 1]; var i = 0; foreach (var oldId in purchased) values[i++] = oldId; values[i] = id;
        p.Purchased = values; next.Prismatic = p; sanctuary = next;
    }

    /// <summary>
    /// After a normal move from previous, an adjacent pursuer can trigger an extra step in the same
    /// direction.
    /// </summary>
    private void TryEvasionStep(GridPosition previous) {
        if (!Player.HasSorcererRing("ring_sorcerer_evasion") || Player.IsOverencumbered) return;
        var current = Player.State.Position;
        var pursuers = Current.Creatures.Where(c => c.IsAlive && c.Awareness == CreatureAwareness.Pursuing).ToArray();
        if (pursuers.Length == 0) return;
        bool Adjacent(GridPosition p) => p != current && Math.Abs(p.X - current.X) <= 1 && Math.Abs(p.Y - current.Y) <= 1;
        if (!pursuers.Any(c => Adjacent(c.Position))) return;

        // The counter alternates between 0 and 1, so the extra step happens only on every second
        // qualifying move. From 0 it goes to 1 and returns; from 1 it goes to 0 and steps.
        Player.EvasionMoves = (Player.EvasionMoves + 1) % 2;
        if (Player.EvasionMoves != 0) return;
        // Continues the last move. A step from (2,3) to (3,3) gives (4,3).
        var next = new GridPosition(current.X + current.X - previous.X, current.Y + current.Y - previous.Y);
        // The extra step is cancelled if the square is blocked, occupied, already visible, a
        // sinkhole at either end of the step, an interaction square or refused by the residence.
        if (!Current.Map.CanTraverse(current, next) || Current.CreatureAt(next) is not null || Current.ExploredFloor.IsVisible(next)
            || Atmosphere?.Sinkholes.Any(h => h.Floor==CurrentFloor&&(h.Position==current||h.Position==next))==true
            || interactions.Any(i=>i.Position==next) || !ResidenceAllows(next)) return;
        Player.State = Player.State with { Position = next };
        Current.ExploredFloor.Update(Player.State);
        Current.CollectAllOnCurrentSquare();
    }

    /// <summary>
    /// Runs the full plan with the default rules and reports whether it would add at least one
    /// station.
    /// </summary>
    public bool CanUpgradeStations => Player.IsAlive && !TrialActive && dungeonFeatures is not null && PlanStations(new(1600,3)).Plan.Length != 0;
    /// <summary>
    /// Plans new healing stations on Levels 3 to 10 by default, floor by floor in ascending order.
    /// It adds only enough stations to reach each floor's target and returns one diagnostic line
    /// per floor it handles.
    /// </summary>
    private (HealingStation[] Plan, string[] Diagnostics) PlanStations(StationPlacementRules rules,bool useChance=false,int firstFloor=3,int lastFloor=10) {
        var placed = new List<HealingStation>(); var diagnostics = new List<string>();
        foreach (var pair in floors.Where(f => f.Key >= firstFloor && f.Key <= lastFloor).OrderBy(f => f.Key)) {
            int floor = pair.Key; var encounter = pair.Value; var map=encounter.Map;
            var current = dungeonFeatures.Stations.Where(s => s.Floor == floor).ToArray();
            int target = rules.Target(map), need = Math.Max(0, target - current.Length);
            if (need == 0) { diagnostics.Add($"Level {floor}: +0 station(s); target already met."); continue; }
            // The seed is derived from the floor's own seed, so the chance roll is the same on
            // every run.
            var descriptor=Depth.Floors.Single(f=>f.Floor==floor);var random=new SeededRandom(descriptor.Seed^0x5A71C0u);
            // A floor that fails the chance roll is skipped and gets no diagnostic line.
            if(useChance && random.NextInclusive(1,100)>dungeonFeatures.Rules.StationChancePercent)continue;
            // Access squares may not be on travel sites, creature or spawn positions, ground loot
            // or existing station access squares.
            var blocked = interactions.Where(new TravelSiteContext { floor = floor }.IsTravelSite).Select(i => i.Position)
                .Concat(encounter.Creatures.SelectMany(c => new[] { c.Position, c.SpawnPosition })).Concat(encounter.GroundLoot.Keys).Concat(current.Select(s => s.Access.Position)).ToHashSet();
            if (CurrentFloor==floor) blocked.Add(Player.State.Position);
            var occupied = current.Select(s => s.Access.Position).Concat(interactions.Where(i => i.Id.StartsWith("residence-")).Select(i => i.Position)).ToHashSet();
            var forbidden = Atmosphere.Sinkholes.Where(h=>h.Floor==floor).Select(h => h.Position).ToHashSet();
            // The search starts at the interaction leading to the floor above, and First throws if
            // a floor has none.
            var start = interactions.First(i => i.Floor == floor && i.DestinationFloor == floor - 1).Position;
            var region = EscapeConnectivity.Reachable(map, start, forbidden);
            var candidates = new List<HealingStation>();
            foreach (var access in region.OrderBy(p => p.X).ThenBy(p => p.Y)) {
                // Squares on or next to a sinkhole are skipped, and only squares reachable from the
                // up ladder without crossing one count.
                if (blocked.Contains(access) || forbidden.Any(h => Steps(h, access) <= 1)) continue;
                foreach (var direction in Enum.GetValues<CardinalDirection>()) {
                    var step = CardinalDirections.Step(direction); var wall = new GridPosition(access.X + step.X, access.Y + step.Y);
                    // A candidate pairs a walkable access square with an in-bounds, non-walkable
                    // neighbour facing that way, provided that wall is not already occupied.
                    if (wall.X >= 0 && wall.Y >= 0 && wall.X < map.Width && wall.Y < map.Height && !map.IsWalkable(wall) && !occupied.Contains(wall)) candidates.Add(new("", floor, wall, new(access, direction)));
                }
            }
            // Candidates farthest from the nearer of the floor's up and down ladders come first;
            // the coordinate tie-breaks fix the order.
            var selected = candidates.Select(station => (station, score: Math.Min(Steps(station.Access.Position, descriptor.Up), Steps(station.Access.Position, descriptor.Down ?? descriptor.Up))))
                .OrderByDescending(x => x.score).ThenBy(x => x.station.Wall.X).ThenBy(x => x.station.Wall.Y).ThenBy(x => x.station.Access.Position.X).ThenBy(x => x.station.Access.Position.Y).ThenBy(x => x.station.Access.Facing);
            int added = 0;
            foreach (var candidate in selected) {
                if (added >= need) break;
                if (blocked.Contains(candidate.station.Access.Position) || occupied.Contains(candidate.station.Wall)) continue;
                // The first id is healing-station-5. If that is taken, healing-station-5-2 is
                // tried, then -3, and so on.
                int serial=1; var suffix=serial==1?"":"-"+serial; while(current.Concat(placed).Any(s=>s.Id==$"healing-station-{floor}{suffix}"))suffix=$"-{++serial}";
                // The chosen access square and wall are marked used, so later candidates cannot
                // reuse either one.
                placed.Add(candidate.station with { Id = $"healing-station-{floor}{suffix}" }); blocked.Add(candidate.station.Access.Position); occupied.Add(candidate.station.Wall); added++;
            }
            diagnostics.Add($"Level {floor}: +{added} station(s)" + (added < need ? "; insufficient safe wall/access locations." : need == 0 ? "; target already met." : "."));
        }
        return (placed.ToArray(), diagnostics.ToArray());
    }

    /// <summary>
    /// Validates a save that includes the planned stations without applying anything.
    /// </summary>
    public StationUpgradeProposal PreviewStationUpgrade(LootCatalog catalog, StationPlacementRules? rules=null) {
        pendingStationUpgrade = null;
        if (!Player.IsAlive || dungeonFeatures is null) throw new InvalidOperationException("An active character with initialized dungeon features is required.");
        var plan=PlanStations(rules ?? new StationPlacementRules(1600,3));
        var token=Guid.NewGuid(); var upgraded=dungeonFeatures with { Version=3, Stations=[.. dungeonFeatures.Stations, .. plan.Plan] };
        SaveSnapshots.Validate(SaveSnapshots.Capture(this,catalog,true) with { DungeonFeatures=upgraded },catalog);
        pendingStationUpgrade=(token,RescueStamp(catalog),plan.Plan);
        return new(token,Array.AsReadOnly(plan.Plan),Array.AsReadOnly(plan.Diagnostics));
    }

    public void CancelStationUpgrade()=>pendingStationUpgrade=null;

    public bool ConfirmStationUpgrade(Guid token, LootCatalog catalog) {
        // The pending plan is removed before checking, so a token works at most once.
        var pending=pendingStationUpgrade; pendingStationUpgrade=null;
        // Rejects a different token, an empty plan, or a RescueStamp that has changed since the
        // preview.
        if(pending is not (var pendingToken,var stamp,var plan) || pendingToken!=token || plan.Length==0 || stamp!=RescueStamp(catalog)) return false;
        var upgraded=dungeonFeatures with { Version=3, Stations=[.. dungeonFeatures.Stations, .. plan] };
        SaveSnapshots.Validate(SaveSnapshots.Capture(this,catalog,true) with { DungeonFeatures=upgraded },catalog);
        dungeonFeatures=upgraded; interactions=FeatureInteractions(Depth,upgraded,sanctuary);
        // AI is re-enabled so its restrictions reflect the new interactions.
        if(AiRules is not null)foreach(var encounter in floors.Values)encounter.EnableAi(AiRules,CreatureRestrictions(encounter.Floor,interactions,Atmosphere).Concat(PrisonBlocked(encounter.Floor)));
        return true;
    }
    public string? TakeTransportationMessage(){var message=transportationMessage;transportationMessage=null;return message;}
    private void BindTransportation(){foreach(var encounter in floors.Values)encounter.TransportationWorld=this;}

    /// <summary>
    /// Returns null when travel is allowed, otherwise the reason it is refused.
    /// </summary>
    internal string? TransportationIneligibility(CombatEncounter source, ConsumableEffect effect, bool emergencyScroll = false) {
        if(!ReferenceEquals(source,Current)) return "That floor is no longer active. Nothing consumed.";
        if(!Player.IsAlive) return "A dead character cannot travel.";
        if(Player.IsOverencumbered && !emergencyScroll) return "Discard excess weight before traveling.";
        int floor=CurrentFloor+(effect==ConsumableEffect.Ascend?-1:1);
        var block=ProgressionTravelBlock(floor);
        if(block is not null) return block;
        // Level 33 never allows transportation. Ascending from Level 1 targets floor 0, skips the
        // AllowsDestination check and fails on the missing-floor message below.
        if(CurrentFloor==33 || !Transportation.AllowsDestination(floor) && floor>=1) return "This floor requires its intended progression connection; transportation is prohibited.";
        if(!floors.ContainsKey(floor))
            return effect==ConsumableEffect.Ascend?"Ascension cannot be used on Level 1.":$"Descension cannot be used from the deepest implemented floor of this world (Level {CurrentFloor}).";
        return Transportation.SafeArrivals(this,floor).Count==0?"No safe arrival location is available. Nothing consumed.":null;
    }
}
