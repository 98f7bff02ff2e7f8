/*
 * Generates seeded dungeon floors, prepares a proposal for an extra Level 66, and reports
 * restoration contract state. PreviewPrismaticExpansion edits a copy rebuilt from a snapshot of
 * this session, then stores the resulting snapshot with a stamp of the live session as the pending
 * proposal. AddDepthFloors builds each new floor's map and creatures from one seed and adds them
 * only once every floor has been generated; DepthInteractions then rebuilds the ladder pairs from
 * the saved descriptors. The restoration properties re-run SelectedWork on each read, so their
 * results follow the restoration save and which floors still have living creatures.
 */
namespace DungeonsOfDespair.GameLogic;

public sealed partial class WorldSession
{
    public DepthExpansionProposal PreviewPrismaticExpansion(LootCatalog catalog)
    {
        // Cleared before the checks, so a failed preview leaves no earlier proposal pending.
        pendingExpansion = null;
        if (TrialActive || !Player.IsAlive || floors.Count != 65 || sanctuary is null) throw new InvalidOperationException("A living character in a 65-floor world is required.");
        // A capture-and-restore round trip gives a separate session; every later edit goes to
        // work, not this.
        WorldSession work = SaveSnapshots.Restore(SaveSnapshots.Capture(this, catalog, true), catalog);
        var top = work.floors[65];
        // Tiles the new ladder must not take: interaction tiles on Level 65, arrival tiles into
        // it, ground loot, and the wall and access tiles of feature and elevator stations there.
        var reserved = work.interactions.Where(i => i.Floor == 65).Select(i => i.Position)
            .Concat(work.interactions.Where(i => i.DestinationFloor == 65).Select(i => i.Arrival!.Value.Position))
            .Concat(top.GroundLoot.Keys)
            .Concat(work.dungeonFeatures.Stations.Where(s => s.Floor == 65).SelectMany(s => new[] { s.Wall, s.Access.Position }))
            .Concat(work.elevators.Stations.Where(s => s.Floor == 65).SelectMany(s => new[] { s.Wall, s.Access.Position }))
            .ToHashSet();
        // CurrentFloor and Player come from the live session, so its player's tile is only
        // reserved while that player stands on Level 65.
        if (CurrentFloor == 65) reserved.Add(Player.State.Position);
        var up = work.Depth.Floors.Single(d => d.Floor == 65).Up;
        // Picks the tile farthest by path from the up ladder, with ties going to the smaller Y and
        // then X. The tile must be more than 3 steps away, unreserved, and more than 3 away from
        // every creature and from every spawn point.
        var endpoint = DungeonGenerator.Distances(top.Map, up)
            .OrderByDescending(p => p.Value).ThenBy(p => p.Key.Y).ThenBy(p => p.Key.X)
            .Where(p => p.Value > 3 && !reserved.Contains(p.Key) && !top.Creatures.Any(c => DungeonAtmosphere.Distance(c.Position, p.Key) <= 3 || c.SpawnPosition == p.Key))
            .Select(p => (GridPosition?)p.Key).FirstOrDefault()
            ?? throw new InvalidOperationException("No safe Level 65 connection available. Clear space and retry; no tiles changed.");
        // Facing is the first direction in enum order whose neighbouring tile is walkable; First
        // throws if no neighbour is walkable.
        var direction = Enum.GetValues<CardinalDirection>().First(d => { var o = CardinalDirections.Step(d); return top.Map.IsWalkable(new GridPosition(endpoint.X + o.X, endpoint.Y + o.Y)); });
        work.sanctuary = work.sanctuary with { Prismatic = new PrismaticSave(new PlayerState(endpoint, direction), false) };
        var backup = work.Player.State;
        // The player is moved to the sanctuary arrival only while the floor is built, and restored
        // on the next line.
        work.Player.State = PrismaticSanctuary.Arrival;
        // Level 66 has no creatures and a fixed seed of 66, so every preview builds the same
        // floor.
        var sanctuaryFloor = new CombatEncounter(new DungeonMap(PrismaticSanctuary.Rows()), work.Player, [], new SeededRandom(66), dungeonFloor: 66, automaticLoot: false);
        sanctuaryFloor.ExploredFloor.ClearDiscovery(); work.Player.State = backup;
        work.floors.Add(66, sanctuaryFloor);
        work.BindSanctuary(); work.BindTransportation();
        // AI is re-enabled on every floor, including the new one, with restrictions recomputed
        // from work's interactions.
        if (work.AiRules is not null)
            foreach (var encounter in work.floors.Values) encounter.EnableAi(work.AiRules, CreatureRestrictions(encounter.Floor, work.interactions, work.Atmosphere));
        work.ObserveLadders();
        var replacement = SaveSnapshots.Capture(work, catalog, true); var proposalId = Guid.NewGuid();
        // The proposal id, a stamp of the live session and the replacement snapshot are stored as
        // one pending value.
        pendingExpansion = (proposalId, RescueStamp(catalog), replacement);
        return new DepthExpansionProposal(proposalId, new[] { $"Add handcrafted Level 66, The Prismatic Sanctuary. Safe reciprocal ladder at Level 65 ({endpoint.X},{endpoint.Y}).", "Levels 1–65, creatures, loot, residence, restoration and previous trial rewards remain unchanged. No Level 67.", "First save MUST use an EMPTY slot. Keep the original save for rollback." });
    }
    public DepthSave? Depth { get; private set; }
    public IReadOnlyList<WorldInteraction> Interactions => interactions.Concat(ContractorInteractions).ToArray();
    public RestorationSave? Restoration { get; private set; }
    public bool ElectricalRestorationLevels2To32Completed => Restoration?.ElectricalThrough == 32;
    public bool StructuralRestorationLevels2To32Completed => Restoration?.StructuralThrough == 32;
    /// <summary>
    /// True when any of the four kinds is purchased and any of its 31 floors, starting at that
    /// kind's first floor, has progress below the kind's rate.
    /// </summary>
    public bool RestorationActive => Restoration is { } r && Enumerable.Range(0, 4).Any(k => RestorationRules.Purchased(r, k) && Enumerable.Range(RestorationRules.First(k), 31).Any(f => RestorationRules.Progress(r, k, f) < RestorationRules.Rate(k)));
    /// <summary>
    /// Scans kinds 0 to 3 and then floors in ascending order, returning the first purchased kind
    /// with an unfinished floor that is loaded and has no living creatures. Floors that are not
    /// loaded or not cleared are skipped, and null means there is no workable floor.
    /// </summary>
    private (int Kind, int Floor)? SelectedWork()
    {
        var save = Restoration; if (save is null) return null;
        for (var kind = 0; kind < 4; kind++) if (RestorationRules.Purchased(save, kind))
                for (var floor = RestorationRules.First(kind); floor < RestorationRules.First(kind) + 31; floor++)
                    if (RestorationRules.Progress(save, kind, floor) < RestorationRules.Rate(kind) && floors.TryGetValue(floor, out var encounter) && !encounter.Creatures.Any(c => c.IsAlive)) return (kind, floor);
        return null;
    }
    /// <summary>
    /// Floor 34 is the fallback, which ContractorLocation maps to ContractorBase.
    /// </summary>
    public int RestorationWorkFloor => SelectedWork()?.Floor ?? 34;
    /// <summary>
    /// With no selectable work, the rate shown is kind 1's once electrical work reaches 32, and
    /// kind 0's otherwise.
    /// </summary>
    public int RestorationMovesPerFloor => RestorationRules.Rate(SelectedWork()?.Kind ?? (Restoration?.ElectricalThrough == 32 ? 1 : 0));
    public string RestorationContract { get { var work = SelectedWork(); var kind = work?.Kind ?? 0; return ContractName(kind); } }
    /// <summary>
    /// Kind 3 and any value outside 0 to 2 get the last name.
    /// </summary>
    private static string ContractName(int kind) => kind switch { 0 => "Electrical restoration", 1 => "Structural restoration", 2 => "Complete Dungeon Rehabilitation", _ => "Deep Dungeon Rehabilitation" };
    public long RestorationRevision { get; private set; }
    /// <summary>
    /// The site on floor 34 is looked up once and cached in contractorBase.
    /// </summary>
    public ContractorSite? ContractorBase => HasIvoryBazaar ? (contractorBase ??= FindContractorSite(34)) : null;
    public ContractorSite? ContractorLocation
    {
        get
        {
            if (!HasIvoryBazaar) return null;
            var floor = RestorationWorkFloor; if (floor == 34) return ContractorBase;
            // The cached site is looked up again only when the work floor changes.
            if (selectedSite?.Floor != floor) selectedSite = FindContractorSite(floor);
            return selectedSite;
        }
    }

    /// <summary>
    /// Covers floors 2 to 32; a floor counts as uncleared if it is not loaded or still has a living
    /// creature.
    /// </summary>
    public IReadOnlyList<int> RestorationUnclearedFloors => Enumerable.Range(2, 31).Where(f => !floors.TryGetValue(f, out var c) || c.Creatures.Any(c => c.IsAlive)).ToArray();
    /// <summary>
    /// Joins the restoration save text with the living-creature counts for floors 2 to 98, using -1
    /// for a missing floor, so a kill on any loaded floor changes the stamp.
    /// </summary>
    internal string RestorationStamp => $"{Restoration}|" + string.Join(',', Enumerable.Range(2, 97).Select(f => floors.TryGetValue(f, out var c) ? c.Creatures.Count(c => c.IsAlive) : -1));
    /// <summary>
    /// Read-and-clear: each message is returned once.
    /// </summary>
    public string? TakeRestorationMessage() { var value = restorationMessage; restorationMessage = null; return value; }
    public static GridPosition LevelTwoDescent => new(5, 9);
    private void ApplyStructuralRepairs()
    {
        if (Restoration is null) return;
        Atmosphere = Atmosphere;
        // pendingHazards may be null. Hazards on floors that RestorationRules.Structural accepts
        // are dropped from both sets.
        pendingHazards?.RemoveWhere(h => RestorationRules.Structural(h.Floor, Restoration));
        confirmedHazards.RemoveWhere(h => RestorationRules.Structural(h.Floor, Restoration));
        if (AiRules is not null)
            foreach (var encounter in floors.Where(f => RestorationRules.Structural(f.Key, Restoration)))
                encounter.Value.EnableAi(AiRules, CreatureRestrictions(encounter.Key, interactions, Atmosphere));
    }
    /// <summary>
    /// Does nothing once Depth exists; otherwise it creates floors 3 to 5.
    /// </summary>
    public void EnableDepth(uint seed, LootCatalog catalog, IReadOnlyDictionary<int, GenerationParameters>? parameters = null) { if (Depth is null) AddDepthFloors(seed, catalog, parameters, 5); }
    private void AddDepthFloors(uint seed, LootCatalog catalog, IReadOnlyDictionary<int, GenerationParameters>? parameters, int last, CurrentGenerationRules? generationRules = null, int? firstFloor = null)
    {
        if (seed == 0) throw new ArgumentOutOfRangeException(nameof(seed));
        // An explicit first floor wins. Otherwise generation starts at 3 with no depth, or one
        // past the highest saved floor.
        var first = firstFloor ?? (Depth is null ? 3 : Depth.Floors.Max(f => f.Floor) + 1);
        // New encounters go into added and reach floors only after the loop finishes, so an
        // exception leaves floors untouched. The player's state is saved for the finally block.
        var descriptors = Depth?.Floors.ToList() ?? new(); var added = new Dictionary<int, CombatEncounter>(); var player = Player.State;
        try
        {
        for (var floor = first; floor <= last; floor++)
        {
            // A custom parameter entry overrides all others. For example, floor 20 gets
            // (50,50,min(20,15)=15,3,7,min(50,36)=36), floor 4 gets (24,24,5,3,5,18) and floor 10
            // gets (38,38,6,3,5,18).
            var p = parameters is not null && parameters.TryGetValue(floor, out var custom) ? custom :
                floor >= 83 ? FinalDepths.Parameters(floor) :
                floor >= 68 ? LowerAbyss.Parameters(floor) :
                floor >= 46 ? ForsakenDepths.Parameters(floor) :
                floor >= 16 ? new(50, 50, Math.Min(20, 11 + floor - 16), 3, 7, Math.Min(50, 28 + (floor - 16) * 2)) : floor <= 5 ? new(8 + floor * 4, 8 + floor * 4, floor + 1, 3, 5, 18) : new(18 + floor * 2, 18 + floor * 2, floor >= 11 ? 10 : 6, 3, floor >= 11 ? 7 : 5, 18);
            // The seed is mixed with the floor number in unchecked arithmetic and kept nonzero,
            // matching the rejection of a zero seed above.
            var fseed = seed ^ unchecked((uint)(floor * unchecked((int)0x9E3779B9))); if (fseed == 0) fseed = 1;
            (generationRules ?? CurrentGenerationRules.Default).Validate(p);
            var generated = DungeonGenerator.Generate(fseed, p);
            // The last floor generated is saved without a down ladder.
            var descriptor = new GeneratedFloor(floor, fseed, 1, p, generated.Up, floor == last ? null : generated.Down);
            descriptors.Add(descriptor);
            // Placement, loot and equipment each draw from a separate stream derived from fseed,
            // so the same seed always rebuilds the same floor.
            var placementRandom = new SeededRandom(fseed ^ 0x031F_4A97);
            var distances = DungeonGenerator.Distances(generated.Map, generated.Up);
            // Candidates exclude both ladder tiles and must be reachable from the up ladder and
            // able to reach it back. They are then sorted by distance, X and Y.
            var cells = distances.Keys.Where(p => p != generated.Up && p != generated.Down && generated.Map.IsWalkable(p) && DungeonGenerator.Distances(generated.Map, p).Keys.Contains(generated.Up)).ToList();
            cells = cells.OrderBy(p => distances[p]).ThenBy(p => p.X).ThenBy(p => p.Y).ToList();
            var creatures = new List<Creature>();
            // For example, floor 5 gets 8 creatures, floor 10 gets min(13,12)=12 and floor 25 gets
            // min(28,14)=14.
            var population = floor >= 83 ? FinalDepths.Population(floor) : floor >= 68 ? LowerAbyss.Population(floor) : floor >= 46 ? ForsakenDepths.Population(floor) : Math.Min(floor + 3, floor >= 21 ? 14 : 12);
            var creaturePool = floor >= 83 ? FinalDepths.Pool(floor) : floor >= 68 ? LowerAbyss.Pool(floor) : floor >= 46 ? ForsakenDepths.Pool(floor) : floor >= 35 ? CreatureDefinitions.Definitions.Keys.Where(id => DepthDifficulty.Eligible(id, floor)).ToArray() : floor >= 26 ? new[] {
            "slime_crawler","slime_crawler","slime_crawler","slime_crawler","skeleton_warrior","goblin","cave_troll","fallen_knight"
    }.Concat(floor >= 28 ? new[] { "crypt_wraith", "crypt_wraith" } : []).Concat(floor >= 30 ? new[] { "stone_golem" } : []).ToArray() :
                floor >= 16 ? ["skeleton_warrior", "goblin", "skeleton_warrior", "cave_troll", "fallen_knight", "fallen_knight", "cave_spider", "giant_rat"] : floor < 6 ? ["giant_rat", "cave_spider", "goblin"] : floor < 8 ? ["giant_rat", "cave_spider", "goblin", "skeleton_warrior"] : ["giant_rat", "cave_spider", "goblin", "skeleton_warrior", "skeleton_warrior", "giant_rat", "goblin", "cave_troll"];
            // With fewer candidate cells than the population, no creatures are placed at all.
            for (var i = 0; i < population && cells.Count >= population; i++)
            {
                // Spread apparently random monsters evenly across the whole usable floor.
                var low = i * cells.Count / population;
                // Creature i takes a random cell from the i-th of population equal slices. With
                // 100 cells and 12 creatures, i=0 draws from 0..7 and i=1 from 8..15.
                var high = ((i + 1) * cells.Count / population) - 1;
                var at = cells[placementRandom.NextInclusive(low, high)];
                // The variant is drawn before the creature type; changing this draw order changes
                // every later placement for the same seed.
                var variant = placementRandom.NextInclusive(0, 2);
                var selected = creaturePool[placementRandom.NextInclusive(0, creaturePool.Length - 1)];
                // These overrides run in order, and a later one can replace an earlier choice. The
                // caps on golems, trolls and knights run last, so they can also replace a
                // returning creature.
                if (selected == "abyssal_behemoth" && creatures.Any(c => c.Definition.Id == "abyssal_behemoth")) selected = "infernal_sentinel";
                if (floor >= 83)
                {
                    if (selected == "abyssal_guardian" && creatures.Count(c => c.Definition.Id == "abyssal_guardian") >= 2 ||
                        selected == "void_archon" && creatures.Any(c => c.Definition.Id == "void_archon")) selected = "infernal_sentinel";
                    if (i == population - 1 && floor == 88 && !creatures.Any(c => c.Definition.Id == "abyssal_guardian")) selected = "abyssal_guardian";
                    if (i == population - 1 && floor == 93 && !creatures.Any(c => c.Definition.Id == "void_archon")) selected = "void_archon";
                }
                if (floor == 60 && i == population - 1) selected = "infernal_sentinel";
                if (floor >= 35 && ReturningCreatures.AtPopulationIndex(floor, i) is { } earned) selected = earned;
                if (floor is >= 16 and <= 32 && i == population - 1 && !creatures.Any(c => c.Definition.Id == "fallen_knight")) selected = "fallen_knight";
                if (selected == "stone_golem" && creatures.Any(c => c.Definition.Id == "stone_golem")) selected = "slime_crawler";
                if (selected == "cave_troll" && creatures.Any(c => c.Definition.Id == "cave_troll")) selected = "giant_rat";
                if (selected == "fallen_knight" && creatures.Count(c => c.Definition.Id == "fallen_knight") >= 2) selected = "skeleton_warrior";
                creatures.Add(new Creature(DepthDifficulty.Definition(selected, floor, variant), at, placementRandom) { DepthVariant = variant });
            }
            var playerPosition = generated.Up;
            // The player is placed on the up ladder while the encounter is built; the finally
            // block restores the saved state even if generation throws.
            Player.State = new PlayerState(playerPosition, CardinalDirection.South);
            var encounter = new CombatEncounter(generated.Map, Player, creatures, placementRandom, null,
                new TableLootGenerator(catalog, new SeededRandom(fseed ^ 0xBADC_0FFE), true, true), dungeonFloor: floor,
                automaticLoot: true, equipmentLoot: new IntroductoryEquipmentLoot(new SeededRandom(fseed ^ 0x0000_E901)));
            encounter.ExploredFloor.ClearDiscovery(); added.Add(floor, encounter);
        }
        }
        finally { Player.State = player; }
        // When generation resumes at floor 6, floor 5 gets a new down ladder on its farthest tile
        // from the up ladder (ties to the smaller Y, then X), skipping both existing ladder tiles.
        if (first == 6)
        {
            var source = descriptors.Single(d => d.Floor == 5);
            var entrance = DungeonGenerator.Distances(floors[5].Map, source.Up).OrderByDescending(p => p.Value).ThenBy(p => p.Key.Y).ThenBy(p => p.Key.X).First(p => p.Key != source.Up && p.Key != source.Down).Key;
            descriptors[descriptors.IndexOf(source)] = source with { Down = entrance };
        }
        // Depth is replaced and the new floors are added; Dictionary.Add throws if a floor number
        // is already loaded.
        Depth = new DepthSave(seed, descriptors.ToArray());
        foreach (var item in added) floors.Add(item.Key, item.Value);
        interactions = DepthInteractions(Depth);
        BindTransportation();
    }

    /// <summary>
    /// Each floor's map is regenerated from its saved seed and parameters to find its ladders. The
    /// fixed Ivory Bazaar and White Citadel maps fill floors 34 and 67 when the floor below them
    /// exists.
    /// </summary>
    internal static IReadOnlyList<WorldInteraction> DepthInteractions(DepthSave depth)
    {
        var items = SurfaceSettlement.Interactions.ToList();
        var maps = depth.Floors.ToDictionary(f => f.Floor, f => DungeonGenerator.Generate(f.Seed, f.Parameters).Map);
        if (depth.Floors.Any(f => f.Floor == 35)) maps[34] = new DungeonMap(IvoryBazaar.Rows());
        if (depth.Floors.Any(f => f.Floor == 68)) maps[67] = new DungeonMap(WhiteCitadel.Rows());
        var entry = new FloorEntryContext { maps = maps, depth = depth };
        // Links each floor to the next as a down/up ladder pair, skipping 32, 33, 65 and 66. For
        // example, a highest floor of 5 gives the pairs 2-3, 3-4 and 4-5.
        for (var floor = 2; floor < depth.Floors.Max(f => f.Floor); floor++) if (floor is not (32 or 33 or 65 or 66))
            {
                items.Add(new($"down-{floor}", floor, entry.DownLadder(floor), $"Down ladder · Level {floor + 1}", "Descend deliberately with E.", floor + 1, new(entry.UpLadder(floor + 1), entry.FacingOnArrival(floor + 1, entry.UpLadder(floor + 1)))));
                items.Add(new($"up-{floor + 1}", floor + 1, entry.UpLadder(floor + 1), $"Up ladder · Level {floor}", "Ascend deliberately with E.", floor, new(entry.DownLadder(floor), entry.FacingOnArrival(floor, entry.DownLadder(floor)))));
            }
        return items.AsReadOnly();
    }
}
