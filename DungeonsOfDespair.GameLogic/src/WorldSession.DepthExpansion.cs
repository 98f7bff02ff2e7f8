/*
 * Changes to the world are staged as proposals that the player must confirm: residence transfers,
 * a Bazaar annex, deeper floor ranges and rescue ladder pairs. A Preview method checks
 * preconditions, builds the changed world on a captured snapshot or restored copy, validates it,
 * and stores it with a new Guid token and a fingerprint of the live state. The matching Confirm
 * method takes and clears that stored entry, then applies or restores it only if the token and a
 * freshly computed fingerprint both match. The Expand methods chain preview and confirm in one
 * call, and AddLowerDepths does the floor, ladder, sinkhole and station generation.
 */
using System.Numerics;

namespace DungeonsOfDespair.GameLogic;
public sealed partial class WorldSession
{
    public string ConfirmResidence(Guid token)
    {
        // The pending entry is cleared before any check, so every confirmation attempt uses it up,
        // and a second call with the same token reports expiry.
        var pending = pendingResidence; pendingResidence = null;
        // GetValueOrDefault yields a default tuple when nothing is pending, so the deconstruction
        // cannot throw. The stamp must equal ResidenceStamp() computed now, so any state change
        // since the proposal was made expires it.
        var (pendingToken, stamp, action, slot, total) = pending.GetValueOrDefault();
        if (pending is null || pendingToken != token || stamp != ResidenceStamp())
            return "Confirmation expired. Nothing changed.";
        // Only ArgumentException and InvalidOperationException become a "Nothing changed" message;
        // other exceptions propagate to the caller.
        try
        {
            (LootStack[] inv, LootStack[] res, bool bk, string msg) = ResidencePlan(action, slot, total);
            var game = new LootPile(inv); var store = new LootPile(res);
            // If ResidencePlan throws, this line is never reached and the inventory is untouched.
            Player.Inventory.ReplaceContents(inv);
            // A "buy" only sets the ownership flag next to the new inventory, and the planned
            // residence contents are not written.
            if (action == "buy") residenceOwned = true;
            else (bk ? residenceBooks : residenceStorage).ReplaceContents(res);
            return action == "buy" ? "Ivory Residence purchased. Ownership is permanent. Press E at the gate to open it."
                : msg + " Transfer completed.";
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return "Nothing changed: " + ex.Message; }
    }
    /// <summary>
    /// Makes a snapshot in which the Id 34 floor uses the residence layout. Nothing in the live
    /// session changes until ConfirmDepthExpansion restores that snapshot.
    /// </summary>
    public DepthExpansionProposal PreviewResidenceAddition(LootCatalog catalog)
    {
        // Clearing first means a failed precondition leaves no earlier proposal that could still
        // be confirmed.
        pendingExpansion = null;
        if (!HasIvoryBazaar || residenceAdded || TrialActive || !Player.IsAlive)
            throw new InvalidOperationException("A living character with an unextended Ivory Bazaar is required.");
        SessionSave snapshot = SaveSnapshots.Capture(this, catalog, true);
        // Single throws unless exactly one saved floor has Id 34.
        FloorSave original = snapshot.Floors.Single(f => f.Id == 34);
        // Only a floor whose rows still equal the stock Bazaar rows is replaced, so an altered
        // layout is never overwritten.
        if (!original.Rows.SequenceEqual(IvoryBazaar.Rows()))
            throw new InvalidOperationException("Unrecognized Bazaar layout; no tiles changed.");
        var expandedMap = new DungeonMap(IvoryResidence.Rows());
        var expandedExploration = new FloorExploration(34, expandedMap);
        // The saved exploration is restored with the new map's width and height so that it fits
        // the larger grid.
        expandedExploration.Restore(original.Exploration with { Width = expandedMap.Width, Height = expandedMap.Height });
        // A floor with nothing discovered is left unexplored instead of being revealed from the
        // stored observer.
        if (original.Exploration.Discovered.Count > 0) expandedExploration.Update(original.Exploration.Observer);
        // The residence record is reset to version 1 with empty item lists, and only floor 34's
        // rows and exploration are swapped.
        snapshot = snapshot with
        {
            Residence = new(1, false, false, System.Array.Empty<ItemSave>(), System.Array.Empty<ItemSave>()),
            Floors = snapshot.Floors.Select(f => f.Id != 34 ? f : f with
            {
                Rows = IvoryResidence.Rows(),
                Exploration = expandedExploration.Snapshot()
            }).ToArray()
        };
        SaveSnapshots.Validate(snapshot, catalog);
        var token = Guid.NewGuid();
        // The stamp is taken from the live session, not from the snapshot, so confirmation fails
        // if play changes anything in between.
        pendingExpansion = (token, RescueStamp(catalog), snapshot);
        return new DepthExpansionProposal(token,
        [
            "Extend Level 34 eastward from 19×15 to 28×15. Add an 8×9 walkable annex through a steel gate at (18,7).",
            "Preserve marketplace, merchants, ladders, all other floors, creatures, items and trial state. Ownership is NOT granted: price 250,000 lead-equivalent.",
            "Confirm addition only. First save MUST use an EMPTY slot; retain your original rollback slot."
        ]);
    }
    public WorldSession AddResidenceWorld(LootCatalog catalog)
    {
        // Already-added worlds return this session unchanged. Otherwise the caller gets a new
        // session restored from the snapshot and must use it in place of this one.
        if (residenceAdded) return this;
        DepthExpansionProposal preview = PreviewResidenceAddition(catalog);
        return ConfirmDepthExpansion(preview.Token, catalog);
    }
    public DepthExpansionProposal PreviewJadeExpansion(LootCatalog catalog)
    {
        pendingExpansion = null;
        // The copy below is made only for a world with exactly 25 floors and an elevator set.
        if (!Player.IsAlive || floors.Count != 25 || elevators is null)
            throw new InvalidOperationException("A living character in a 25-floor elevator world is required.");
        // Capture and Restore give an independent copy, so adding floors 26–32 and elevators from
        // 26 never touches the live session.
        WorldSession copy = SaveSnapshots.Restore(SaveSnapshots.Capture(this, catalog, true), catalog);
        copy.AddLowerDepths(catalog, null, 25, 32);
        copy.AddElevators(26);
        SessionSave snapshot = SaveSnapshots.Capture(copy, catalog, true);
        SaveSnapshots.Validate(snapshot, catalog);
        var token = Guid.NewGuid();
        pendingExpansion = (token, RescueStamp(catalog), snapshot);
        // Down is read with the ! operator because AddLowerDepths has just written it for floor
        // 25.
        GridPosition to25 = copy.Depth.Floors.Single(f => f.Floor == 25).Down!.Value;
        return new DepthExpansionProposal(token,
        [
            $"Level 25: downward ladder at ({to25.X}, {to25.Y}), plus two supplemental pairs to Level 26.",
            "Add Levels 26–32 (50×50), seven elevators, healing stations and safe sinkholes. Level 32 is terminal.",
            "Preserve existing floors, creatures, loot, stations, elevator discovery and random state. No healing, turns or automatic saves.",
            "First save MUST use an EMPTY slot. Keep the previous slot as rollback."
        ]);
    }
    public WorldSession ExpandJadeWorld(LootCatalog catalog)
    {
        if (floors.Count == 32) return this;
        // A world with neither 25 nor 32 floors first goes through ExpandElevatorWorld, and
        // PreviewJadeExpansion rejects the result unless it has 25 floors and elevators.
        WorldSession prepared = floors.Count == 25 ? this : ExpandElevatorWorld(catalog);
        DepthExpansionProposal preview = prepared.PreviewJadeExpansion(catalog);
        return prepared.ConfirmDepthExpansion(preview.Token, catalog);
    }
    public static string SnapshotFingerprint(SessionSave snapshot, LootCatalog catalog) =>
        SaveSnapshots.Fingerprint(snapshot);
    /// <summary>
    /// SavedUtc is fixed to a constant so the fingerprint depends on game state only. Two captures
    /// of an unchanged session therefore produce equal stamps.
    /// </summary>
    private string RescueStamp(LootCatalog catalog) => SnapshotFingerprint(
        SaveSnapshots.Capture(this, catalog, true) with { SavedUtc = DateTimeOffset.UnixEpoch.AddYears(55) }, catalog);
    public LadderRescueProposal PreviewLadderRescue(LootCatalog catalog, int maximumSteps = 4)
    {
        pendingRescue = null;
        // Rescue pairs are only offered from floors 4 to 10, with a search limit of 1 to 8 steps.
        if (!Player.IsAlive || CurrentFloor is < 4 or > 10 || dungeonFeatures is null || maximumSteps is < 1 or > 8)
            throw new InvalidOperationException("This floor/state cannot receive a supplemental pair.");
        // The id "rescue-{upper}" allows one rescue pair per upper floor. For example, standing on
        // floor 7 gives upper 6 and the id "rescue-6".
        int upper = CurrentFloor - 1; string id = $"rescue-{upper}"; var near = new RescuePlacementContext { id = id, session = this, maximumSteps = maximumSteps, upper = upper };
        if (dungeonFeatures.Ladders.Any(p => p.Id == id)) throw new InvalidOperationException("This floor already has its supplemental rescue pair.");
        // The lower endpoint is searched near the player. The upper endpoint is searched near the
        // first interaction listed for the upper floor.
        var lower = near.FindEndpoint(CurrentFloor, Player.State.Position, true); var upperDown = interactions.First(r => r.Floor == upper);
        var arrival = near.FindEndpoint(upper, upperDown.Position, false);
        if (lower is null || arrival is null) throw new InvalidOperationException("No safe nearby endpoint and paired arrival were found. Nothing changed.");
        // The pair stores the upper floor's arrival state first, then the current floor's arrival
        // state.
        var pair = new LadderPair(id, upper, near.ArrivalState(upper, arrival.Value), near.ArrivalState(CurrentFloor, lower.Value));
        var route = LadderAccessibility.Route(Current.Map, Player.State.Position, lower.Value, near.RouteBlockers(CurrentFloor));
        var proposal = new LadderRescueProposal(Guid.NewGuid(), pair, route);
        // The ladder list with the new pair is only validated here. The version is raised to at
        // least 2, and ConfirmLadderRescue applies the change.
        var features = dungeonFeatures with { Version = Math.Max(2, dungeonFeatures.Version), Ladders = dungeonFeatures.Ladders.Append(pair).ToArray() };
        var proposedSave = SaveSnapshots.Capture(this, catalog, true) with { DungeonFeatures = features };
        SaveSnapshots.Validate(proposedSave, catalog);
        pendingRescue = (proposal, RescueStamp(catalog)); return proposal;
    }
    public void CancelLadderRescue() => pendingRescue = null;
    public bool ConfirmLadderRescue(Guid token, LootCatalog catalog)
    {
        // Taking and clearing the pending rescue makes each proposal single use. A mismatched
        // token or a changed stamp returns false with no change.
        var rescue = pendingRescue; pendingRescue = null;
        if (rescue is null || rescue.Value.Proposal.Token != token || rescue.Value.Stamp != RescueStamp(catalog)) return false;
        // The features are rebuilt from the current dungeonFeatures, not copied from the preview,
        // and validated again.
        var features = dungeonFeatures with { Version = Math.Max(2, dungeonFeatures.Version), Ladders = dungeonFeatures.Ladders.Append(rescue.Value.Proposal.Pair).ToArray() };
        var proposedSave = SaveSnapshots.Capture(this, catalog, true) with { DungeonFeatures = features };
        SaveSnapshots.Validate(proposedSave, catalog);
        // Interactions are computed before either field is assigned, so features and interactions
        // are replaced together.
        var proposedInteractions = FeatureInteractions(Depth, features, sanctuary, false);
        dungeonFeatures = features; interactions = proposedInteractions;
        // Creature AI on every floor is re-enabled with restrictions from the new interactions
        // plus the PrisonBlocked squares.
        if (AiRules is not null) foreach (var floor in floors.Values)
            floor.EnableAi(AiRules, CreatureRestrictions(floor.Floor, proposedInteractions, Atmosphere).Concat(PrisonBlocked(floor.Floor)));
        ObserveLadders();
        return true;
    }
    public DepthExpansionProposal PreviewLowerAbyssExpansion(LootCatalog catalog)
    {
        pendingExpansion = null;
        // Exactly 67 floors, no active trial and a completed sorcerer trial are required; 82-floor
        // worlds return early in ExpandLowerAbyssWorld.
        if (TrialActive || !Player.IsAlive || floors.Count != 67 || !SorcererCompleted)
            throw new InvalidOperationException("A living character in a 67-floor world with trial victory is required. Already expanded worlds need no upgrade.");
        // The square that will take the new descent must be free of ground loot on floor 67 and
        // must not be under the player.
        if (floors[67].GroundLoot.ContainsKey(LowerAbyss.CitadelDescent) ||
            (CurrentFloor == 67 && Player.State.Position == LowerAbyss.CitadelDescent))
            throw new InvalidOperationException("Clear the future ladder square (13,1) before expanding.");
        WorldSession copy = SaveSnapshots.Restore(SaveSnapshots.Capture(this, catalog, true), catalog);
        // Floors up to 82 are generated on the copy with rules built from 72, starting at floor
        // 68.
        copy.AddDepthFloors(copy.Depth.WorldSeed, catalog, null, 82, new CurrentGenerationRules(72), 68);
        copy.BindSanctuary();
        // Sinkholes are generated from floor 68 onward. Any that fall on a creature's position or
        // spawn square are dropped, and existing sinkholes are kept.
        var atmosphere = EscapeConnectivity.Generate(copy.Depth.WorldSeed,
            copy.floors.ToDictionary(f => f.Key, f => f.Value.Map), copy.interactions, 68, 2);
        copy.Atmosphere = copy.Atmosphere with
        {
            Sinkholes = copy.Atmosphere.Sinkholes.Concat(atmosphere.Sinkholes.Where(h =>
                !copy.floors[h.Floor].Creatures.Any(c => c.Position == h.Position || c.SpawnPosition == h.Position))).ToArray()
        };
        // Healing stations are planned only for floors 68–82 and appended to the existing list.
        var additional = copy.PlanStations(new StationPlacementRules(2500, 1), true, 68, 82).Plan;
        copy.dungeonFeatures = copy.dungeonFeatures with
        {
            Stations = copy.dungeonFeatures.Stations.Concat(additional).ToArray()
        };
        // BindSanctuary runs again after the new stations are added to dungeonFeatures.
        copy.BindSanctuary();
        copy.AddElevators(68);
        copy.ObserveLadders();
        // Only floors 68 and above get AI restrictions here; lower floors keep their current AI.
        if (copy.AiRules is not null)
            foreach (var floor in copy.floors.Where(f => f.Key >= 68))
                floor.Value.EnableAi(copy.AiRules, CreatureRestrictions(floor.Key, copy.interactions, copy.Atmosphere));
        SessionSave snapshot = SaveSnapshots.Capture(copy, catalog, true); SaveSnapshots.Validate(snapshot, catalog);
        var token = Guid.NewGuid(); pendingExpansion = (token, RescueStamp(catalog), snapshot);
        return new DepthExpansionProposal(token, [
            "Add only Levels 68–82, The Lower Abyss. Reciprocal access at White Citadel (13,1); Level 82 is terminal.",
            "Maps grow from 66×66 to 72×72; 26–32 creatures, Aid Stations, elevators and safe sinkholes.",
            "Preserve Levels 1–67, trials, inventory, rings, residence and restoration. No automatic save.",
            "First upgraded save MUST use an EMPTY slot. Keep the original as rollback." ]);
    }
    public WorldSession ExpandLowerAbyssWorld(LootCatalog catalog)
    {
        if (floors.Count == 82) return this;
        DepthExpansionProposal preview = PreviewLowerAbyssExpansion(catalog); // checks exact legacy predecessor
        return ConfirmDepthExpansion(preview.Token, catalog);
    }
    public void CancelDepthExpansion() => pendingExpansion = null;
    /// <summary>
    /// Works on a restored copy, so AddLowerDepths never changes the live session before
    /// confirmation.
    /// </summary>
    public DepthExpansionProposal PreviewDepthExpansion(LootCatalog catalog, CurrentGenerationRules? rules = null)
    {
        pendingExpansion = null;
        if (!Player.IsAlive || floors.Count != 10 || dungeonFeatures is null || !Player.MagicProgressionEnabled)
            throw new InvalidOperationException("A living character with a current ten-floor world is required. Already expanded worlds need no upgrade.");
        WorldSession copy = SaveSnapshots.Restore(SaveSnapshots.Capture(this, catalog, true), catalog);
        copy.AddLowerDepths(catalog, rules);
        SessionSave snapshot = SaveSnapshots.Capture(copy, catalog, true);
        SaveSnapshots.Validate(snapshot, catalog);
        var token = Guid.NewGuid(); pendingExpansion = (token, RescueStamp(catalog), snapshot);
        GridPosition newDown = copy.Depth.Floors.Single(f => f.Floor == 10).Down!.Value;
        // The ladder and station counts are differences between the copy and the live world. For
        // example, 9 live ladders and 17 in the copy are reported as 8 pairs.
        return new(token, System.Array.AsReadOnly(new[] {
            $"Level 10: new downward ladder at ({newDown.X}, {newDown.Y}). Existing tiles and progress remain unchanged.",
            "Add Levels 11–15: 40, 42, 44, 46 and 48 squares wide. Level 15 is terminal.",
            $"Add {copy.dungeonFeatures!.Ladders.Length - dungeonFeatures.Ladders.Length} supplemental ladder pairs and {copy.dungeonFeatures.Stations.Length - dungeonFeatures.Stations.Length} healing stations.",
            "No character resources, items or turns change. No automatic save. First save must use an empty slot." }));
    }
    /// <summary>
    /// On success the stored snapshot is restored into a new session, and this session stays as it
    /// was. On a token or stamp mismatch the result is null.
    /// </summary>
    public WorldSession ConfirmDepthExpansion(Guid token, LootCatalog catalog)
    {
        var p = pendingExpansion; pendingExpansion = null;
        return p is not null && p.Value.Token == token && p.Value.Stamp == RescueStamp(catalog)
            ? SaveSnapshots.Restore(p.Value.Snapshot, catalog)
            : null!;
    }
    public WorldSession ExpandNewWorld(LootCatalog catalog)
    {
        if (floors.Count == 15) return this; // idempotent
        DepthExpansionProposal preview = PreviewDepthExpansion(catalog);
        return ConfirmDepthExpansion(preview.Token, catalog);
    }
    /// <summary>
    /// Generates floors baseFloor+1 to lastFloor under baseFloor, then links each adjacent pair
    /// with extra ladders and adds sinkholes and stations. Interactions are rebuilt after each
    /// stage so that later placement sees the earlier results.
    /// </summary>
    private void AddLowerDepths(LootCatalog catalog, CurrentGenerationRules? rules, int baseFloor = 10, int lastFloor = 15)
    {
        var reserved = floors.ToDictionary(f => f.Key, f => new HashSet<GridPosition>());
        // Reserved squares are tracked per floor so that no two placements share a square. The
        // player's current square is reserved first.
        reserved[CurrentFloor].Add(Player.State.Position); var placing = new DepthConnectionContext { session = this, baseFloor = baseFloor, reserved = reserved };
        var baseGenerated = Depth.Floors.Single(f => f.Floor == baseFloor);
        // The new down ladder is placed on the square farthest by path distance from the base
        // floor's up ladder, more than 3 steps from it and clear of reserved squares and sinkholes.
        // Ties go to the smallest Y, then the smallest X, so the choice is deterministic.
        GridPosition? endpoint = DungeonGenerator.Distances(floors[baseFloor].Map, baseGenerated.Up)
            .Where(placing.IsExitCandidate)
            .OrderByDescending(p => p.Value).ThenBy(p => p.Key.Y).ThenBy(p => p.Key.X).Select(p => (GridPosition?)p.Key).FirstOrDefault();
        // No candidate square means nothing was written to Depth, because the throw comes before
        // the Down assignment.
        if (endpoint is null) throw new InvalidOperationException("No safe terminal-floor connection is available.");
        Depth = Depth with { Floors = Depth.Floors.Select(f => f.Floor != baseFloor ? f : f with { Down = endpoint }).ToArray() };
        uint seed = Depth.WorldSeed;
        AddDepthFloors(seed, catalog, null, lastFloor, rules);
        // Interactions are rebuilt so the new floors' ladders exist before reservations are
        // collected.
        interactions = FeatureInteractions(Depth, dungeonFeatures, null, false); BindElevators();
        // The new floors reserve every creature's current and spawn squares.
        for (int f = baseFloor + 1; f <= lastFloor; f++)
            reserved.Add(f, floors[f].Creatures.SelectMany(c => new[] { c.Position, c.SpawnPosition }).ToHashSet());
        foreach (WorldInteraction interaction in interactions)
        {
            reserved[interaction.Floor].Add(interaction.Position);
            // Arrival squares are reserved on the destination floor, not on the floor that holds
            // the interaction.
            if (interaction.Arrival is { } arrival) reserved[interaction.DestinationFloor!.Value].Add(arrival.Position);
        }
        var ladders = dungeonFeatures.Ladders.ToList();
        // Each upper floor gets pairs numbered from 1 up to the limit minus one. From base 25 the
        // limit is 3, so floors 25–31 get two pairs each: 14 in all.
        for (int upper = baseFloor; upper < lastFloor; upper++)
            for (int n = 1; n < (baseFloor >= 20 ? 3 : dungeonFeatures.Rules.ConnectionsPerPair); n++)
            {
                GridPosition a = placing.FarthestConnection(upper), b = placing.FarthestConnection(upper + 1);
                ladders.Add(new($"connection-{upper}-{n}", upper, placing.ArrivalState(upper, a), placing.ArrivalState(upper + 1, b)));
                // Reserving both ends at once keeps the next FarthestConnection call from picking
                // the same squares.
                reserved[upper].Add(a); reserved[upper + 1].Add(b);
            }
        dungeonFeatures = dungeonFeatures with { Version = 3, Ladders = ladders.ToArray() };
        interactions = FeatureInteractions(Depth, dungeonFeatures, null, false); BindElevators();
        var added = EscapeConnectivity.Generate(Depth.WorldSeed,
            floors.ToDictionary(f => f.Key, f => f.Value.Map), interactions, baseFloor + 1, baseFloor >= 20 ? 2 : 1);
        const int atmosphereVersion = 2;
        // The atmosphere is rebuilt at version 2: existing sinkholes are kept, and new ones on
        // creature or spawn squares are dropped.
        Atmosphere = new(atmosphereVersion, Atmosphere.Sinkholes.Concat(added.Sinkholes.Where(h =>
            !floors[h.Floor].Creatures.Any(c => c.Position == h.Position || c.SpawnPosition == h.Position))).ToArray());
        HealingStation[] addedStations = PlanStations(new StationPlacementRules(2500, 1), true, baseFloor + 1, lastFloor).Plan;
        dungeonFeatures = dungeonFeatures with { Stations = dungeonFeatures.Stations.Concat(addedStations).ToArray() };
        // This third rebuild includes the new stations, so the AI restrictions below are computed
        // from the final interactions.
        interactions = FeatureInteractions(Depth, dungeonFeatures, null, false);
        if (AiRules is not null)
            foreach (var floor in floors.Values) floor.EnableAi(AiRules, CreatureRestrictions(floor.Floor, interactions, Atmosphere));
        ObserveLadders();
    }
    public IReadOnlyList<string> CompatibilityDiagnostics => compatibilityDiagnostics.AsReadOnly();
    /// <summary>
    /// The result is null when no pending hazards exist. Version 1 carries no ladders and version 2
    /// carries both ladder lists, each sorted by floor and then destination.
    /// </summary>
    public HazardKnowledgeSave HazardKnowledge => pendingHazards is null ? null
        : new(pendingLadders is null ? 1 : 2, Ordered(pendingHazards), Ordered(confirmedHazards))
        {
            PendingLadders = pendingLadders?.OrderBy(l => l.Floor).ThenBy(l => l.DestinationFloor).ToArray(),
            ConfirmedLadders = pendingLadders is null ? null : confirmedLadders.OrderBy(l => l.Floor).ThenBy(l => l.DestinationFloor).ToArray()
        };
}
