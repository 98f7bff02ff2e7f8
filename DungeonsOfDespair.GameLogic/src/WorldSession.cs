/*
 * Keeps a character inside the floors its adventure license allows, and places and talks to
 * Heather on her floor. When the current floor is not allowed, the character is moved to Level 10
 * and the original floor and state are kept in editionOrigin; under a full license,
 * RestoreLicensedLocation moves them back. Notices go into editionNotice, and TakeEditionNotice
 * hands each one out once. Creature AI setup first moves creatures off restricted tiles. Heather's
 * save and body are built lazily the first time any Heather accessor runs.
 */
namespace DungeonsOfDespair.GameLogic;

public sealed partial class WorldSession
{
    private string? editionNotice;
    /// <summary>
    /// Makes the Level 10 boundary notice appear once per visit; it is reset whenever the character
    /// is on any other floor.
    /// </summary>
    private bool levelTenVisitNotified;
    /// <summary>
    /// Floor and state from before the first relocation; the ??= in ApplyEditionBoundary keeps the
    /// earliest one across repeated relocations until a restore clears it.
    /// </summary>
    private (int Floor, PlayerState State)? editionOrigin;
    private HeatherSave? heather;
    private Creature? heatherBody;
    private (Guid Token, int Step, System.Numerics.BigInteger Cost, PlayerState Position)? heatherPayment;
    private AtmosphereSave? atmosphere;
    private DungeonFeaturesSave? dungeonFeatures;
    private ElevatorSave? elevators;
    private (ElevatorQuote Quote, string Stamp)? pendingElevator;
    private SanctuarySave? sanctuary;
    private PendingDice? pendingDice;
    private bool residenceAdded;
    private bool residenceOwned;
    private bool residenceGateOpen;
    private (Guid Token, string Purchase, string Ownership, string Access, System.Numerics.BigInteger Price)? pendingResidence;
    private (LadderRescueProposal Proposal, string Stamp)? pendingRescue;
    private (Guid Token, string Stamp, SessionSave Snapshot)? pendingExpansion;
    private HashSet<HazardLocation>? pendingHazards;
    private HashSet<LadderLocation>? pendingLadders;
    private string? restorationMessage;
    private ContractorSite contractorBase;
    private ContractorSite selectedSite;
    private RoyalSave? royal;
    private (Guid Token, string Restore, HealingStation[] Stations)? pendingStationUpgrade;
    private string? transportationMessage;
    private PrisonSave? prison;
    private Attempt? trial;
    private (Guid Token, string Stamp)? trialConfirmation;
    private (Guid Token, string Stamp)? bladeConfirmation;
    private readonly Dictionary<int, CombatEncounter> floors;
    private IReadOnlyList<WorldInteraction> interactions;
    private int currentFloor;
    public bool EditionRelocated { get; private set; }
    /// <summary>
    /// Any floor at or below 10 is always allowed; deeper floors need a full license, so floor 11
    /// on a free license returns false.
    /// </summary>
    public bool EditionAllows(int floor) => floor <= 10 || AdventureLicense.Current.FullAdventure;
    /// <summary>
    /// Clears the notice after reading it, so a second call returns null until some path sets a new
    /// one.
    /// </summary>
    public string? TakeEditionNotice()
    {
        var message = editionNotice;
        editionNotice = null;
        return message;
    }

    /// <summary>
    /// Sets the notice only for a disallowed floor and never clears one already pending.
    /// </summary>
    public void RequestEditionNotice(int floor)
    {
        if (!EditionAllows(floor))
            editionNotice = AdventureLicense.BoundaryMessage;
    }

    /// <summary>
    /// Free-license characters get the notice on their first turn on Level 10; moving to any other
    /// floor re-arms it.
    /// </summary>
    private void EditionEntered(int floor)
    {
        if (floor == 10)
        {
            if (!AdventureLicense.Current.FullAdventure && !levelTenVisitNotified)
            {
                levelTenVisitNotified = true;
                editionNotice = AdventureLicense.BoundaryMessage;
            }
        }
        else
            levelTenVisitNotified = false;
    }

    /// <summary>
    /// Picks a walkable Level 10 tile that has no sinkhole, creature or story occupant. The
    /// preferred position, from the current floor, is used as coordinates on Level 10. Nearest tile
    /// wins, with ties broken by lower Y and then lower X, so the choice is deterministic.
    /// </summary>
    private GridPosition SafeFreeLanding(GridPosition preferred)
    {
        var target = floors[10];
        var holes = Atmosphere?.Sinkholes.Where(h => h.Floor == 10).Select(h => h.Position).ToHashSet() ?? [];
        // The arrival is the first Level 10 interaction that leads to a shallower floor; if there
        // is none, reachability is not checked.
        var arrival = interactions.FirstOrDefault(i => i.Floor == 10 && i.DestinationFloor is < 10)?.Position;
        var reachable = arrival is { } a ? EscapeConnectivity.Reachable(target.Map, a, holes) : null;
        var destination = Enumerable.Range(0, target.Map.Height)
            .SelectMany(y => Enumerable.Range(0, target.Map.Width).Select(x => new GridPosition(x, y)))
            .Where(p => target.Map.IsWalkable(p) && !holes.Contains(p) && target.CreatureAt(p) is null && !StoryOccupies(10, p) && (reachable is null || reachable.Contains(p)))
            .OrderBy(p => DungeonAtmosphere.Distance(p, preferred)).ThenBy(p => p.Y).ThenBy(p => p.X)
            .ToArray();
        // Callers compute the landing before changing any state, so this throw leaves the session
        // as it was.
        return destination.Length > 0 ? destination[0] : throw new InvalidOperationException("No safe Level 10 landing is available. Original saved data is unchanged.");
    }

    /// <summary>
    /// Returns false when the floor is allowed, after the once-per-visit check; otherwise relocates
    /// the character and returns true.
    /// </summary>
    public bool ApplyEditionBoundary()
    {
        if (EditionAllows(CurrentFloor))
        {
            EditionEntered(CurrentFloor);
            return false;
        }
        var state = SafeFreeLanding(Player.State.Position);
        editionOrigin ??= (CurrentFloor, Player.State);
        CurrentFloor = 10;
        Player.State = new PlayerState(state, Player.State.Facing);
        TransitionRevision++;
        // The exploration map must take the new position before ObserveLadders runs on the new
        // floor.
        Current.ExploredFloor.Update(Player.State);
        ObserveLadders();
        EditionRelocated = true;
        editionNotice = AdventureLicense.BoundaryMessage + " This character was safely relocated to Level 10. The original save is unchanged; save into an empty slot to keep a free-edition continuation.";
        return true;
    }

    /// <summary>
    /// Works only with a full license, a recorded origin, and no story block on the origin floor.
    /// Searches for the free tile nearest the saved position, without the reachability filter used
    /// for Level 10. If no tile is free, it returns false and keeps the origin so a later call can
    /// retry.
    /// </summary>
    public bool RestoreLicensedLocation()
    {
        if (AdventureLicense.Current.FullAdventure && editionOrigin is { } origin && StoryTravelBlock(origin.Floor) is null)
        {
            var target = floors[origin.Floor];
            var holes = Atmosphere?.Sinkholes.Where(h => h.Floor == origin.Floor).Select(h => h.Position).ToHashSet() ?? [];
            var destination = Enumerable.Range(0, target.Map.Height)
                .SelectMany(y => Enumerable.Range(0, target.Map.Width).Select(x => new GridPosition(x, y)))
                .Where(p => target.Map.IsWalkable(p) && !holes.Contains(p) && target.CreatureAt(p) is null && !StoryOccupies(origin.Floor, p))
                .OrderBy(p => DungeonAtmosphere.Distance(p, origin.State.Position)).ThenBy(p => p.Y).ThenBy(p => p.X)
                .ToArray();
            if (destination.Length == 0) return false;
            CurrentFloor = origin.Floor;
            Player.State = new PlayerState(destination[0], origin.State.Facing);
            TransitionRevision++;
            Current.ExploredFloor.Update(Player.State);
            ObserveLadders();
            editionOrigin = null;
            editionNotice = null;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Handles a sinkhole fall that would land below the free edition by dropping the character on
    /// Level 10. The landing is computed before ticking afflictions, so a missing landing throws
    /// before any turn effects. The hole is recorded against the floor being left. Affliction
    /// messages follow the fall text on separate lines, and the method always returns true.
    /// </summary>
    private bool RedirectFreeSinkhole(Sinkhole hole)
    {
        var state = SafeFreeLanding(Player.State.Position);
        var messages = new List<string>();
        Player.TickAfflictions(messages);
        Player.CompleteMagicTurn();
        RememberFall(CurrentFloor, hole.Position);
        CurrentFloor = 10;
        Player.State = new PlayerState(state, Player.State.Facing);
        TransitionRevision++;
        Current.ExploredFloor.Update(Player.State);
        ObserveLadders();
        LastFallMessage = "The floor gives way! You land safely on Level 10. " + AdventureLicense.BoundaryMessage +
                          (messages.Count == 0 ? "" : "\n" + string.Join("\n", messages));
        editionNotice = AdventureLicense.BoundaryMessage;
        return true;
    }

    /// <summary>
    /// Merges unconfirmed and confirmed hazards on the current floor; a null pending set counts as
    /// empty.
    /// </summary>
    internal HashSet<GridPosition> KnownAutoWalkHazards() =>
        (pendingHazards ?? [])
        .Concat(confirmedHazards)
        .Where(h => h.Floor == CurrentFloor)
        .Select(h => h.Position)
        .ToHashSet();

    internal void ReportLegacyIdentity() => compatibilityDiagnostics.Add("Legacy character identity is unknown. No association with another slot or backup was inferred, and no starting scroll was granted.");

    public CreatureAiRules? AiRules { get; private set; }
    /// <summary>
    /// Forbidden tiles are interaction positions, their arrival tiles, and sinkholes on the given
    /// floor.
    /// </summary>
    internal static HashSet<GridPosition> CreatureRestrictions(int floor, IReadOnlyList<WorldInteraction> sites, AtmosphereSave? atmosphere)
    {
        var result = sites.Where(i => i.Floor == floor).Select(i => i.Position).ToHashSet();
        foreach (var i in sites.Where(i => i.Floor == floor && i.Arrival is not null)) result.Add(i.Arrival!.Value.Position);
        foreach (var h in atmosphere?.Sinkholes ?? []) if (h.Floor == floor) result.Add(h.Position);
        return result;
    }

    /// <summary>
    /// Does nothing once rules are set. With no argument it uses rules (10, 10, 1), and Validate
    /// runs before any creature moves.
    /// </summary>
    public void EnableAi(CreatureAiRules? rules = null)
    {
        if (AiRules is not null) return;
        if (Depth is null || Atmosphere is null) throw new InvalidOperationException("Initialize depth and atmosphere before AI.");
        rules ??= new(10, 10, 1);
        rules.Validate();
        foreach (var floor in floors.Values)
        {
            var forbidden = CreatureRestrictions(floor.Floor, interactions, Atmosphere);
            foreach (var creature in floor.Creatures.Where(c => c.IsAlive && forbidden.Contains(c.Position)))
            {
                // Each living creature on a forbidden tile goes to the nearest free, non-forbidden
                // tile by path distance, with ties broken by Y then X. On the current floor, the
                // player's tile is excluded.
                var position = DungeonGenerator.Distances(floor.Map, creature.Position)
                    .OrderBy(p => p.Value).ThenBy(p => p.Key.Y).ThenBy(p => p.Key.X)
                    .Select(p => (GridPosition?)p.Key)
                    .FirstOrDefault(p => !forbidden.Contains(p!.Value) && floor.CreatureAt(p.Value) is null && (floor.Floor != CurrentFloor || p.Value != Player.State.Position));
                if (position is null) throw new InvalidOperationException("No legal creature tile for migration.");
                creature.Position = position.Value;
            }
            // Prison-blocked tiles restrict AI movement here but are not avoided during the
            // migration above.
            floor.EnableAi(rules, forbidden.Concat(PrisonBlocked(floor.Floor)));
        }
        AiRules = rules;
    }

    /// <summary>
    /// True only if the memory entry for this creature's floor id matches the floor and the
    /// definition and is not defeated.
    /// </summary>
    internal bool KnowsLivingCreature(int floor, Creature creature) => creature.IsAlive && creatureMemory.TryGetValue(creature.IdOnFloor(floor), out var ally) && ally.Floor == floor && ally.Definition == creature.Definition.Id && !ally.Defeated;
    public IReadOnlyList<RememberedCreature> RememberedCreatures => [.. creatureMemory.Values.OrderBy(c => c.Floor).ThenBy(c => c.Id, StringComparer.Ordinal)];
    /// <summary>
    /// No creature is detected during a trial. Otherwise a creature counts as detected if its tile
    /// is visible, or if creature sight with turns left is active on this floor and the tile is a
    /// discovered floor tile.
    /// </summary>
    public bool DetectsCreature(Creature c) => !Player.TrialActive && (Current.ExploredFloor.IsVisible(c.Position) || Player.CreatureSight is { Turns: > 0 } sight && sight.Floor == CurrentFloor && Current.ExploredFloor.LayoutTileAt(c.Position) == DiscoveredTile.Floor);
    public void ObserveCreatures()
    {
        if (Player.TrialActive) return;
        foreach (var c in Current.Creatures)
            if (DetectsCreature(c))
            {
                var id = c.IdOnFloor(CurrentFloor);
                // A dead creature only updates an existing entry, marking it defeated; dead
                // creatures never seen alive are not added.
                if (c.IsAlive || creatureMemory.ContainsKey(id)) creatureMemory[id] = new(id, CurrentFloor, c.Definition.Id, c.Position, !c.IsAlive);
            }
    }
    /// <summary>
    /// A null sequence counts as empty; Dictionary.Add throws on a duplicate id.
    /// </summary>
    internal void RestoreCreatureMemory(IEnumerable<RememberedCreature> entries)
    {
        creatureMemory.Clear();
        foreach (var c in entries ?? []) creatureMemory.Add(c.Id, c);
    }
    public IReadOnlyList<RememberedCreature> HuntTargets
    {
        get
        {
            // Refreshes memory first, so creatures visible now are included.
            ObserveCreatures();
            return [.. RememberedCreatures.Where(c => c.Floor == CurrentFloor && !c.Defeated && Current.ExploredFloor.LayoutTileAt(c.Position) == DiscoveredTile.Floor)];
        }
    }

    /// <summary>
    /// Needs a living character in a fifteen-floor world with dungeon features and magic
    /// progression. The session is round-tripped through a snapshot to get a separate clone, floors
    /// 15 to 20 are added to the clone, and the result is captured and validated. Only
    /// pendingExpansion changes on this session. It is cleared first, so a failed preview leaves no
    /// stale proposal.
    /// </summary>
    public DepthExpansionProposal PreviewDeepExpansion(LootCatalog catalog)
    {
        pendingExpansion = null;
        if (!Player.IsAlive || floors.Count != 15 || dungeonFeatures is null || !Player.MagicProgressionEnabled)
            throw new InvalidOperationException("A living character in a fifteen-floor world is required. Twenty-floor worlds are already expanded.");
        var clone = SaveSnapshots.Restore(SaveSnapshots.Capture(this, catalog, true), catalog);
        clone.AddLowerDepths(catalog, null, 15, 20);
        var save = SaveSnapshots.Capture(clone, catalog, true);
        SaveSnapshots.Validate(save, catalog);
        var token = Guid.NewGuid();
        pendingExpansion = (token, RescueStamp(catalog), save);
        // The ladder count taken before the clone expands gives the number of new supplemental
        // pairs in the summary.
        var old = dungeonFeatures.Ladders.Length;
        var stair = clone.Depth.Floors.Single(f => f.Floor == 15).Down!.Value;
        return new DepthExpansionProposal(token, [
            "Current world: Levels 1–15. Proposed world: Levels 1–20.",
            $"Add Level 15 downward ladder at ({stair.X},{stair.Y}) and {clone.dungeonFeatures!.Ladders.Length - old} supplemental pairs. Preserve existing tiles, actors, loot, hazards, stations and exploration.",
            "Five new 50×50 floors; Level 20 is terminal. Fallen Knights, weathered stone and torches begin at Level 16.",
            "No resources or turns change. Save into an EMPTY slot first; the original rollback slot remains untouched."]);
    }

    /// <summary>
    /// A twenty-floor world is returned unchanged. A fifteen-floor world is previewed and confirmed
    /// at once; any other size is first passed through ExpandNewWorld.
    /// </summary>
    public WorldSession ExpandCurrentWorld(LootCatalog catalog)
    {
        if (floors.Count == 20) return this;
        var source = floors.Count == 15 ? this : ExpandNewWorld(catalog);
        var preview = source.PreviewDeepExpansion(catalog);
        return source.ConfirmDepthExpansion(preview.Token, catalog);
    }

    public HeatherSave? Heather
    {
        get
        {
            EnsureHeather();
            // Position and hitpoints come from the live body when it exists; an escaped Heather
            // reports 0 hitpoints.
            return heather is null ? null : heather with { Position = heatherBody?.Position ?? heather.Position, Hitpoints = heather.Escaped ? 0 : heatherBody?.CurrentHitpoints ?? heather.Hitpoints };
        }
    }

    public Creature? HeatherActor
    {
        get
        {
            EnsureHeather();
            return CurrentFloor == DeepNetherHeather.Floor && heather?.Escaped == false ? heatherBody : null;
        }
    }

    internal Creature? HeatherOnFloor(int floor)
    {
        EnsureHeather();
        return floor == DeepNetherHeather.Floor && heather?.Escaped == false ? heatherBody : null;
    }

    public bool HeatherHostile => heather is { Confronted: true, Escaped: false };

    /// <summary>
    /// Places Heather once, on a dead end as far as possible from the upward ladder. A candidate
    /// must be reachable from the ladder without crossing sinkholes and must not be reserved by
    /// interactions, creature positions or spawns, ground loot, stations, elevator access, or the
    /// player. It must also have exactly one walkable step neighbour, and at least one neighbour
    /// that is reachable and unreserved. Ties are broken by Y then X.
    /// </summary>
    private void EnsureHeather()
    {
        if (heather is not null || !floors.TryGetValue(DeepNetherHeather.Floor, out var floor) ||
            Depth?.Floors.SingleOrDefault(f => f.Floor == DeepNetherHeather.Floor) is not { } level) return;
        var entry = level.Up;
        var holes = Atmosphere?.Sinkholes.Where(h => h.Floor == DeepNetherHeather.Floor)
            .Select(h => h.Position).ToHashSet() ?? [];
        var reachable = EscapeConnectivity.Reachable(floor.Map, entry, holes);
        var reserved = interactions.Where(i => i.Floor == DeepNetherHeather.Floor).Select(i => i.Position).ToHashSet();
        reserved.UnionWith(floor.Creatures.SelectMany(c => new[] { c.Position, c.SpawnPosition }));
        reserved.UnionWith(floor.GroundLoot.Keys);
        reserved.UnionWith(dungeonFeatures?.Stations
            .Where(s => s.Floor == DeepNetherHeather.Floor)
            .Select(s => s.Access.Position) ?? []);
        reserved.UnionWith(elevators?.Stations
            .Where(s => s.Floor == DeepNetherHeather.Floor)
            .Select(s => s.Access.Position) ?? []);
        if (CurrentFloor == DeepNetherHeather.Floor) reserved.Add(Player.State.Position);
        var position = reachable
            .Where(p => !reserved.Contains(p) && GridPathField.Steps.Count(s => floor.Map.IsWalkable(new GridPosition(p.X + s.X, p.Y + s.Y))) == 1)
            .Where(p => GridPathField.Steps.Any(s => { var q = new GridPosition(p.X + s.X, p.Y + s.Y); return reachable.Contains(q) && !reserved.Contains(q); }))
            .OrderByDescending(p => DungeonAtmosphere.Distance(p, entry))
            .ThenBy(p => p.Y).ThenBy(p => p.X)
            .Select(p => (GridPosition?)p)
            .FirstOrDefault();
        if (position is null) throw new InvalidOperationException("Level 95 has no safe unoccupied dead end for Heather; no floor was changed.");
        // A new Heather starts unmet, not confronted, with no payments and 10000 hitpoints.
        RestoreHeather(new(position.Value, false, 0, 0, false, false, 10000));
    }
    /// <summary>
    /// A null state clears both the save and the body. Damage is 10000 minus the saved hitpoints,
    /// so saved 9200 means 800 damage and saved 10000 means none.
    /// </summary>
    private void RestoreHeather(HeatherSave? state)
    {
        heather = state; heatherBody = null;
        if (state is { } h)
        {
            heatherBody = new(DeepNetherHeather.Definition, h.Position, new SeededRandom(95));
            heatherBody.TakeDamage(10000 - h.Hitpoints);
        }
    }

    /// <summary>
    /// True when a living player, outside a trial, faces the tile holding a non-hostile Heather.
    /// </summary>
    private bool AtHeather => Player.IsAlive && !TrialActive && HeatherActor is { } h && !HeatherHostile &&
        new GridPosition(Player.State.Position.X + CardinalDirections.Step(Player.State.Facing).X,
            Player.State.Position.Y + CardinalDirections.Step(Player.State.Facing).Y) == h.Position;
    private WorldInteraction? HeatherInteraction => AtHeather
        ? new WorldInteraction("deep-nether-heather", DeepNetherHeather.Floor, heather!.Position, "Deep Nether Heather", "E · speak to the frightened young woman")
        : null;

    /// <summary>
    /// Marks Heather as met. Dialogue is chosen by payment count, and every count from 4 up shares
    /// the last line. The requested coin name is the Denomination member whose value equals the
    /// payment count, in lower case.
    /// </summary>
    public string MeetHeather()
    {
        if (!AtHeather) return "Heather is not available.";
        heather = heather! with { Met = true };
        var text = heather.Payments switch
        {
            0 => "The young woman wipes away tears. ‘I'm lost. I can't find my way home, and I have nothing for the elevator. Please, could you help me?’",
            1 => "‘Thank you, you're so kind!’ She steadies her breathing. ‘I forgot how expensive the elevator is from this depth. Sometimes it breaks down, too. Could you spare a little more for the fare?’",
            2 => "‘Oh, thank you! You must be very wealthy—and so brave to come this far.’ She clasps her hands. ‘If the elevator fails, I'll need emergency travel money, or someone to repair it. Would you help with that?’",
            3 => "‘I've never met anyone as generous and courageous as you.’ She glances down the corridor. ‘With those creatures out there, I should hire a professional escort. Please, would you help me reach one?’",
            _ => "‘One last kindness, I promise. With enough for the whole journey, I can guarantee safe passage home.’ She looks up hopefully. ‘It's an extraordinary amount, but you're the only person I can turn to.’",
        };
        return text + $"\n\nShe asks for 100 {((Denomination)heather.Payments).ToString().ToLowerInvariant()} coins.\nGiven so far: {heather.Given} lead-equivalent.";
    }
}
