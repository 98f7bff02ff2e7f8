/*
 * Private helper classes hold values that WorldSession's floor-entry, respawn, pursuit,
 * healing-station and ladder-placement code captures for its LINQ predicates and projections. The
 * caller assigns each class's public fields, then passes its methods as filters, sort keys or
 * selectors. The methods read those fields only when they run, so the fields must be set before
 * any query that uses them is enumerated. Several predicates compare by floor number and differ
 * only in whether they test the source floor or the destination floor of an interaction.
 */
using System.Diagnostics.CodeAnalysis;

namespace DungeonsOfDespair.GameLogic;

public sealed partial class WorldSession
{
    private sealed class FloorEntryContext
    {
        public Dictionary<int, DungeonMap> maps;
        public DepthSave depth;
        /// <summary>
        /// Floor 2 always faces North. Other floors face the first of South, East, North, West
        /// whose neighbouring cell is walkable, so if only East and West are open the result is
        /// East. First throws when no neighbour is walkable, and maps must hold the floor.
        /// </summary>
        internal CardinalDirection FacingOnArrival(int floor, GridPosition position) => floor == 2 ? CardinalDirection.North : new[] { CardinalDirection.South, CardinalDirection.East, CardinalDirection.North, CardinalDirection.West }.First(dir =>
        {
            var step = CardinalDirections.Step(dir);
            return maps[floor].IsWalkable(new GridPosition(position.X + step.X, position.Y + step.Y));
        });
        /// <summary>
        /// Single throws unless the depth save has exactly one entry for the floor.
        /// </summary>
        internal GridPosition UpLadder(int floor) => depth.Floors.Single(f => f.Floor == floor).Up;
        /// <summary>
        /// Floors 2, 34 and 67 use fixed descents. Every other floor reads its saved Down cell, and
        /// the null-forgiving Value throws if that floor has none.
        /// </summary>
        internal GridPosition DownLadder(int floor) => floor == 2 ? LevelTwoDescent : floor == 34 ? ForgottenKingdom.BazaarDescent : floor == 67 ? LowerAbyss.CitadelDescent : depth.Floors.Single(f => f.Floor == floor).Down!.Value;
    }

    private sealed class FloorContext
    {
        public int floor;
        public GridPosition anchor;
        public Func<GridPosition, int> distanceFromAnchor;
        /// <summary>
        /// An upward link sits on this floor and leads to a lower-numbered floor.
        /// </summary>
        internal bool IsUpwardLink(WorldInteraction i) => i.Floor == floor && i.DestinationFloor < floor;
        internal bool IsSinkholeOnFloor(Sinkhole h) => h.Floor == floor;
        internal bool IsInteractionOnFloor(WorldInteraction i) => i.Floor == floor;
        internal bool IsHealingStationOnFloor(HealingStation s) => s.Floor == floor;
        internal bool IsElevatorOnFloor(ElevatorStation s) => s.Floor == floor;
        internal int DistanceFromAnchor(GridPosition p) => DungeonAtmosphere.Distance(p, anchor);
    }

    private sealed class AccessContext
    {
        public GridPosition access;
        /// <summary>
        /// The range is inclusive, so the access cell itself and its adjacent cells all count.
        /// </summary>
        internal bool IsBesideAccess(GridPosition h) => DungeonAtmosphere.Distance(h, access) <= 1;
    }

    private sealed class FloorRefreshContext
    {
        public FloorSave floor;
        public WorldSession session;
        public Func<GeneratedFloor, bool> isSavedFloor;
        internal bool IsInteractionOnFloor(WorldInteraction i) => i.Floor == floor.Id;
        internal bool IsHealingStationOnFloor(HealingStation s) => s.Floor == floor.Id;
        internal bool IsGeneratedFloor(GeneratedFloor f) => f.Floor == floor.Id;
    }

    private sealed class RespawnContext
    {
        public HashSet<GridPosition> reserved;
        public HashSet<GridPosition> forbidden;
        public CombatEncounter encounter;
        public List<CreatureSave> creatures;
        public FloorRefreshContext refresh;
        public Func<GridPosition, bool> isFreeCell;
        public Func<CreatureSave, bool> isRenewable;
        /// <summary>
        /// A respawn cell must be unreserved and more than 3 from every forbidden cell. It must
        /// also be hidden in the explored map. The player-distance check applies only when
        /// refreshing the floor the player is on: there a cell at distance 4 is rejected and one at
        /// 5 is accepted.
        /// </summary>
        internal bool IsEligibleCell(GridPosition p) => !reserved.Contains(p) && !forbidden.Any(q => DungeonAtmosphere.Distance(q, p) <= 3) && (refresh.session.CurrentFloor != refresh.floor.Id || DungeonAtmosphere.Distance(refresh.session.Player.State.Position, p) > 4) && !encounter.ExploredFloor.IsVisible(p);
        /// <summary>
        /// Besides being eligible, the cell must not be any creature's current position or spawn
        /// point.
        /// </summary>
        internal bool IsUnoccupiedCell(GridPosition p) => IsEligibleCell(p) && !creatures.Any(c => c.Position == p || c.Spawn == p);
        /// <summary>
        /// Only untouched creatures renew: full HP, not yet renewed or rewarded, no generated loot,
        /// standing on their spawn and idle. A null Ai fails the idle test. The spawn cell itself
        /// must also pass IsEligibleCell.
        /// </summary>
        internal bool IsRenewable(CreatureSave c) => ForgottenKingdom.Species(c.Definition) && c.Hp == c.MaximumHp && !c.Renewed && !c.Rewarded && c.GeneratedLoot == null && c.Position == c.Spawn && c.Ai?.State == CreatureAwareness.Idle && IsEligibleCell(c.Position);
    }

    private sealed class NearbyContext
    {
        public GridPosition p;
        internal bool IsNear(GridPosition q) => DungeonAtmosphere.Distance(q, p) <= 3;
    }

    private sealed class PursuitContext
    {
        public Creature[] pursuers;
        public WorldSession session;
        public GridPosition current;
        public GridPosition next;
        /// <summary>
        /// A step leads away only if every pursuer's path distance strictly grows. A start cell
        /// that a pursuer cannot reach (negative distance) fails. An empty pursuer array passes,
        /// because All is true on no elements. Each call builds one path field per pursuer.
        /// </summary>
        internal bool LeadsAway(GridPosition from, GridPosition to)
        {
            return pursuers.All(c =>
            {
                var d = new GridPathField(session.Current.Map);
                d.Build(c.Position);
                return d.Distance(from) >= 0 && d.Distance(to) > d.Distance(from);
            });
        }
        /// <summary>
        /// A sinkhole matches when it is on the player's current floor and at either end of the
        /// step.
        /// </summary>
        internal bool IsSinkholeOnStep(Sinkhole h) => h.Floor == session.CurrentFloor && (h.Position == current || h.Position == next);
        internal bool IsInteractionOnStep(WorldInteraction i) => i.Floor == session.CurrentFloor && (i.Position == current || i.Position == next);
    }

    private sealed class PursuitStepContext
    {
        public GridPosition from;
        public GridPosition to;
        public PursuitContext pursuit;
        /// <summary>
        /// This is the single-creature form of LeadsAway, with the same strict-increase and
        /// reachability rules.
        /// </summary>
        internal bool MovesAway(Creature c)
        {
            var d = new GridPathField(pursuit.session.Current.Map);
            d.Build(c.Position);
            return d.Distance(from) >= 0 && d.Distance(to) > d.Distance(from);
        }
    }

    private sealed class FloorRangeContext
    {
        public int firstFloor;
        public int lastFloor;
        public Func<KeyValuePair<int, CombatEncounter>, bool> isInRange;
        /// <summary>
        /// Both ends are inclusive.
        /// </summary>
        internal bool IsInRange(KeyValuePair<int, CombatEncounter> f) => f.Key >= firstFloor && f.Key <= lastFloor;
    }

    private sealed class StationPlacementContext
    {
        public int floor;
        public SeededRandom random;
        public DungeonMap map;
        internal bool IsHealingStationOnFloor(HealingStation s) => s.Floor == floor;
        internal bool IsGeneratedFloor(GeneratedFloor f) => f.Floor == floor;
        internal bool IsInteractionOnFloor(WorldInteraction i) => i.Floor == floor;
        internal bool IsArrivingOnFloor(WorldInteraction i) => i.DestinationFloor == floor;
        internal bool IsInteractionHere(WorldInteraction i) => i.Floor == floor;
        internal bool IsSinkholeOnFloor(Sinkhole h) => h.Floor == floor;
        internal bool IsLadderUp(WorldInteraction i) => i.Floor == floor && i.DestinationFloor == floor - 1;
        /// <summary>
        /// Every call draws from the shared random, so the tie-break values depend on the order in
        /// which stations are projected.
        /// </summary>
        internal (HealingStation, int) WithTieBreak(HealingStation s) => (s, random.NextInclusive(0, int.MaxValue - 1));
        internal int ExitCount((HealingStation, int) s) => StationPlacement.Exits(map, s.Item1.Access.Position);
    }

    private sealed class StationAccessContext
    {
        public GridPosition access;
        internal bool IsBesideAccess(GridPosition h) => DungeonAtmosphere.Distance(h, access) <= 1;
    }

    private sealed class StationIdContext
    {
        public string id;
        public Func<HealingStation, bool> matchesId;
        internal bool HasId(HealingStation s) => s.Id == id;
    }

    private sealed class ExplorationContext
    {
        public FloorExploration exploration;
        /// <summary>
        /// Only floor 33 takes a fresh snapshot of the exploration. Other floors pass through
        /// unchanged.
        /// </summary>
        internal FloorSave WithKingdomExploration(FloorSave f) => f.Id == 33 ? f with { Exploration = exploration.Snapshot() } : f;
    }

    private sealed class LadderPlacementContext
    {
        public WorldSession session;
        public List<LadderPair> pairs;
        /// <summary>
        /// Occupied cells combine interactions on the floor, the arrival cells of interactions
        /// leading to it, each creature's position and spawn, and ground item positions. The
        /// null-forgiving Arrival access throws if an interaction leading to the floor has no
        /// arrival.
        /// </summary>
        internal HashSet<GridPosition> OccupiedCells(KeyValuePair<int, CombatEncounter> f) => session.interactions.Where(i => i.Floor == f.Key).Select(i => i.Position).Concat(session.interactions.Where(i => i.DestinationFloor == f.Key).Select(i => i.Arrival!.Value.Position)).Concat(f.Value.Creatures.SelectMany(c => (IEnumerable<GridPosition>)[c.Position, c.SpawnPosition])).Concat(f.Value.Capture().Ground.Select(g => g.Position)).ToHashSet();
        /// <summary>
        /// Reachability starts from the first upward link on the floor, and the floor's sinkhole
        /// cells are passed in. First throws when the floor has no upward link.
        /// </summary>
        internal HashSet<GridPosition> ReachableCells(int floor) => EscapeConnectivity.Reachable(session.floors[floor].Map, session.interactions.First(i => i.Floor == floor && i.DestinationFloor < floor).Position, session.Atmosphere.Sinkholes.Where(h => h.Floor == floor).Select(h => h.Position).ToArray());
        /// <summary>
        /// The facing is the first enum value whose neighbouring cell is walkable.
        /// </summary>
        internal PlayerState ArrivalState(int f, GridPosition p) => new PlayerState(p, Enum.GetValues<CardinalDirection>().First(d =>
        {
            var step = CardinalDirections.Step(d);
            return session.floors[f].Map.IsWalkable(new GridPosition(p.X + step.X, p.Y + step.Y));
        }));
    }

    private sealed class LadderSiteContext
    {
        public Dictionary<int, HashSet<GridPosition>> reserved;
        public LadderPlacementContext placement;
        internal GridPosition? FindSite(int floor)
        {
            var map = placement.session.floors[floor].Map; var entry = placement.session.Depth.Floors.Single(f => f.Floor == floor);
            var reachable = placement.ReachableCells(floor);
            // The seed mixes the floor seed with the pair count, so each successive pair draws a
            // different stream: with no pairs yet the mask is the floor seed XOR 26537, and after
            // one pair it is the seed XOR 53074.
            var random = new SeededRandom(placement.session.Depth.Floors.Single(f => f.Floor == floor).Seed ^ (uint)((placement.pairs.Count + 1) * 26_537));
            // Candidates exclude reserved cells and cells within 3 of a sinkhole. They are first
            // ordered by distance to the up ladder, then to the down ladder, or to the up ladder
            // again when there is none.
            var candidates = reachable.Where(p => !reserved[floor].Contains(p) && !placement.session.Atmosphere.Sinkholes.Any(h => h.Floor == floor && DungeonAtmosphere.Distance(h.Position, p) <= 3)).OrderBy(p => DungeonAtmosphere.Distance(p, entry.Up)).ThenBy(p => DungeonAtmosphere.Distance(p, entry.Down ?? entry.Up)).ToList();
            var distances = placement.session.interactions.Where(i => i.Floor == floor).Select(i =>
            {
                var field = new GridPathField(map);
                field.Build(i.Position);
                return field;
            }).ToArray();
            // Cells farthest from their nearest interaction come first. The stable sort keeps the
            // ladder-distance order among ties. Distances is non-empty here because ReachableCells
            // already required an upward link on this floor.
            candidates = candidates.OrderByDescending(p => distances.Min(d => d.Distance(p))).ToList();
            // One of the top eight candidates is picked at random; with 3 candidates the index is
            // 0 to 2. With no candidates the result is null.
            return candidates.Count == 0 ? null : candidates[random.NextInclusive(0, Math.Min(7, candidates.Count - 1))];
        }
    }

    private sealed class FloorLinkContext
    {
        public int floor;
        internal bool IsSinkholeOnFloor(Sinkhole h) => h.Floor == floor;
        internal bool IsUpwardLink(WorldInteraction i) => i.Floor == floor && i.DestinationFloor < floor;
    }

    private sealed class LadderSiteSearch
    {
        public int floor;
        public DungeonMap map;
        public GridPathField[] distances;
        public LadderSiteContext site;
        internal bool IsGeneratedFloor(GeneratedFloor f) => f.Floor == floor;
        /// <summary>
        /// This repeats FindSite's filter: not reserved and not within 3 of a sinkhole on this
        /// floor.
        /// </summary>
        internal bool IsCandidate(GridPosition p) => !site.reserved[floor].Contains(p) && !site.placement.session.Atmosphere.Sinkholes.Any(h => h.Floor == floor && DungeonAtmosphere.Distance(h.Position, p) <= 3);
        internal GridPathField DistancesFrom(WorldInteraction i)
        {
            var d = new GridPathField(map);
            d.Build(i.Position);
            return d;
        }
        /// <summary>
        /// Min takes the shortest path distance to any interaction on the floor.
        /// </summary>
        internal int NearestInteractionDistance(GridPosition p) => distances.Min(d => d.Distance(p));
    }

    private sealed class SinkholeProximityContext
    {
        public GridPosition p;
        public WorldSession.LadderSiteSearch search;
        /// <summary>
        /// The distance here is computed directly as the Manhattan sum of the coordinate
        /// differences, and the limit of 3 is inclusive.
        /// </summary>
        internal bool IsNearSinkhole(Sinkhole h) => h.Floor == search.floor && Math.Abs(h.Position.X - p.X) + Math.Abs(h.Position.Y - p.Y) <= 3;
    }

    private struct RestorationCapture
    {
        public RestorationSave restoration;
    }
}
