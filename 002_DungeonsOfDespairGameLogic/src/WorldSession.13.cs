using System;
using System.Collections.Generic;
using System.Linq;

namespace DungeonsOfDespair.GameLogic;

public sealed partial class WorldSession
{
    private sealed partial class ag
    {
        public WorldSession copy;
        public Dictionary<int, HashSet<GridPosition>> reserved;
        /// <summary>
        /// Collects every tile already taken on floor f: interaction tiles on the floor, the
        /// arrival tiles of interactions that lead to it, and each creature's current and spawn
        /// tile. Arrival! assumes every interaction with this destination has an arrival.
        /// </summary>
        internal HashSet<GridPosition> bob(KeyValuePair<int, CombatEncounter> f) => copy.interactions.Where(i => i.Floor == f.Key).Select(i => i.Position).Concat(copy.interactions.Where(i => i.DestinationFloor == f.Key).Select(i => i.Arrival!.Value.Position)).Concat(f.Value.Creatures.SelectMany(c => new[] { c.Position, c.SpawnPosition })).ToHashSet();
        internal PlayerState boc(int floor)
        {
            ai a = new ai { bog = this, floor = floor };
            a.map = copy.floors[a.floor].Map;
            GridPosition up = copy.Depth.Floors.Single(f => f.Floor == a.floor).Up;
            // The spawn is the walkable tile farthest from the up ladder, with ties broken by
            // smaller Y and then smaller X, so the same map always gives the same tile. A tile
            // already in reserved, or within distance 3 of any creature, is skipped. First throws
            // if every tile is excluded.
            a.p = DungeonGenerator.Distances(a.map, up).OrderByDescending(p => p.Value).ThenBy(p => p.Key.Y).ThenBy(p => p.Key.X).First(p => !reserved[a.floor].Contains(p.Key) && !copy.floors[a.floor].Creatures.Any(c => DungeonAtmosphere.Distance(c.Position, p.Key) <= 3)).Key;
            // The chosen tile is added to reserved so later picks on this floor, such as sinkholes
            // filtered by bod, cannot land on the player.
            reserved[a.floor].Add(a.p);
            // The player faces the first direction in enum order whose neighbouring tile is
            // walkable. First throws if the spawn tile has no walkable neighbour.
            return new PlayerState(a.p, Enum.GetValues<CardinalDirection>().First(d => { GridPosition s = CardinalDirections.Step(d); return a.map.IsWalkable(new GridPosition(a.p.X + s.X, a.p.Y + s.Y)); }));
        }
        internal bool bod(Sinkhole h) => !reserved[h.Floor].Contains(h.Position);
    }

    private sealed class ai
    {
        public int floor;

        public DungeonMap map;
        public GridPosition p;

        public ag bog;

        internal bool boh(GeneratedFloor f) => f.Floor == floor;
        internal bool boi(KeyValuePair<GridPosition, int> p) => !bog.reserved[floor].Contains(p.Key) && !bog.copy.floors[floor].Creatures.Any(c => DungeonAtmosphere.Distance(c.Position, p.Key) <= 3);
        internal bool boj(CardinalDirection d) { GridPosition s = CardinalDirections.Step(d); return map.IsWalkable(new GridPosition(p.X + s.X, p.Y + s.Y)); }
    }

    private sealed class au
    {
        public FloorExploration exploration;

        /// <summary>
        /// Only the save with Id 34 is rewritten, with fresh rows and a snapshot of the current
        /// exploration. Every other save is returned unchanged.
        /// </summary>
        internal FloorSave bpg(FloorSave f) => f.Id == 34 ? f with
        {
            Rows = IvoryResidence.Rows(),
            Exploration = exploration.Snapshot()
        } : f;
    }

    private sealed class av
    {
        public string id;

        public WorldSession bph;

        public int maximumSteps;

        public int upper;

        internal bool bpi(LadderPair p) => p.Id == id;
        /// <summary>
        /// Blocking tiles for routing are sinkholes and living creatures only; dead creatures do
        /// not block.
        /// </summary>
        internal HashSet<GridPosition> bpj(int floor) => bph.Atmosphere.Sinkholes.Where(h => h.Floor == floor).Select(h => h.Position).Concat(bph.floors[floor].Creatures.Where(c => c.IsAlive).Select(c => c.Position)).ToHashSet();
        internal GridPosition? bpk(int floor, GridPosition anchor, bool nearby)
        {
            CombatEncounter encounter = bph.floors[floor];
            HashSet<GridPosition> reserved = bph.interactions.Where(i => i.Floor == floor).Select(i => i.Position).Concat(bph.interactions.Where(i => i.DestinationFloor == floor).Select(i => i.Arrival!.Value.Position)).Concat(encounter.Creatures.SelectMany(c => new[] { c.Position, c.SpawnPosition })).Concat(encounter.GroundLoot.Keys).Concat(bph.dungeonFeatures.Stations.Where(s => s.Floor == floor).Select(s => s.Access.Position)).ToHashSet();
            // The player's own tile is reserved only on the floor the player is on.
            if (floor == bph.CurrentFloor) reserved.Add(bph.Player.State.Position);
            // First throws if the floor has no interaction leading one floor down.
            WorldInteraction downstairs = bph.interactions.First(i => i.Floor == floor && i.DestinationFloor == floor - 1);
            HashSet<GridPosition> reachable = EscapeConnectivity.Reachable(encounter.Map, downstairs.Position, bph.Atmosphere.Sinkholes.Where(h => h.Floor == floor).Select(h => h.Position));
            // Candidates must be reachable from the downstairs without crossing a sinkhole. They
            // must not be reserved, must be more than 3 from any sinkhole on the floor, and must
            // be more than 1 from any living creature. Each candidate also needs a non-empty route
            // from anchor around sinkholes and living creatures. When nearby is set, the route may
            // take at most maximumSteps steps; Count - 1 counts steps, so a 4-tile path is 3
            // steps. The shortest route wins. On the current floor, the tile straight ahead of the
            // player wins a tie. Smaller Y and then smaller X settle what is left. The result is
            // null when nothing qualifies.
            return reachable.Where(p => !reserved.Contains(p) && !bph.Atmosphere.Sinkholes.Any(h => h.Floor == floor && DungeonAtmosphere.Distance(h.Position, p) <= 3) && !encounter.Creatures.Any(c => c.IsAlive && DungeonAtmosphere.Distance(c.Position, p) <= 1)).Select(p => new { p, path = LadderAccessibility.Route(encounter.Map, anchor, p, bpj(floor)) }).Where(p => p.path.Count > 0 && (!nearby || p.path.Count - 1 <= maximumSteps)).OrderBy(p => p.path.Count).ThenBy(p => floor == bph.CurrentFloor && p.p == new GridPosition(bph.Player.State.Position.X + CardinalDirections.Step(bph.Player.State.Facing).X, bph.Player.State.Position.Y + CardinalDirections.Step(bph.Player.State.Facing).Y) ? 0 : 1).ThenBy(p => p.p.Y).ThenBy(p => p.p.X).Select(p => (GridPosition?)p.p).FirstOrDefault();
        }
        internal bool bpl(WorldInteraction i) => i.Floor == upper && i.DestinationFloor == upper - 1;
        internal PlayerState bpm(int floor, GridPosition p) => new PlayerState(p, Enum.GetValues<CardinalDirection>().First(d => { GridPosition s = CardinalDirections.Step(d); return bph.floors[floor].Map.IsWalkable(new GridPosition(p.X + s.X, p.Y + s.Y)); }));
    }

    private sealed class aw
    {
        public int floor;

        internal bool bpn(Sinkhole h) => h.Floor == floor;
    }

    private sealed class ax
    {
        public int floor;

        public HashSet<GridPosition> reserved;

        public CombatEncounter encounter;
        public GridPosition anchor;
        public bool nearby;

        public av bpo;

        internal bool bpp(WorldInteraction i) => i.Floor == floor;
        internal bool bpq(WorldInteraction i) => i.DestinationFloor == floor;
        internal bool bpr(HealingStation s) => s.Floor == floor;
        internal bool bps(WorldInteraction i) => i.Floor == floor && i.DestinationFloor == floor - 1;
        internal bool bpt(Sinkhole h) => h.Floor == floor;
        internal bool bpu(GridPosition p) => !reserved.Contains(p) && !bpo.bph.Atmosphere.Sinkholes.Any(h => h.Floor == floor && DungeonAtmosphere.Distance(h.Position, p) <= 3) && !encounter.Creatures.Any(c => c.IsAlive && DungeonAtmosphere.Distance(c.Position, p) <= 1);
        internal (GridPosition p, IReadOnlyList<GridPosition> path) bpv(GridPosition p) => (p, LadderAccessibility.Route(encounter.Map, anchor, p, bpo.bpj(floor)));
        internal bool bpw((GridPosition p, IReadOnlyList<GridPosition> path) p) => p.path.Count > 0 && (!nearby || p.path.Count - 1 <= bpo.maximumSteps);
        internal int bpx((GridPosition p, IReadOnlyList<GridPosition> path) p) => floor == bpo.bph.CurrentFloor && p.p == new GridPosition(bpo.bph.Player.State.Position.X + CardinalDirections.Step(bpo.bph.Player.State.Facing).X, bpo.bph.Player.State.Position.Y + CardinalDirections.Step(bpo.bph.Player.State.Facing).Y) ? 0 : 1;
    }

    private sealed class ay
    {
        public GridPosition p;

        public ax bpy;

        internal bool bpz(Sinkhole h) => h.Floor == bpy.floor && DungeonAtmosphere.Distance(h.Position, p) <= 3;
        internal bool bqa(Creature c) => c.IsAlive && DungeonAtmosphere.Distance(c.Position, p) <= 1;
    }

    private sealed class ba
    {
        public WorldSession copy;

        /// <summary>
        /// A sinkhole is kept only if no creature stands or spawns on its tile.
        /// </summary>
        internal bool bqd(Sinkhole h) => !copy.floors[h.Floor].Creatures.Any(c => c.Position == h.Position || c.SpawnPosition == h.Position);
    }

    private sealed class bc
    {
        public WorldSession bqf;

        public int baseFloor;

        public Dictionary<int, HashSet<GridPosition>> reserved;
        public GridPosition endpoint;

        internal HashSet<GridPosition> bqg(KeyValuePair<int, CombatEncounter> f) => bqf.interactions.Where(i => i.Floor == f.Key).Select(i => i.Position).Concat(bqf.interactions.Where(i => i.DestinationFloor == f.Key).Select(i => i.Arrival!.Value.Position)).Concat(f.Value.Creatures.SelectMany(c => new[] { c.Position, c.SpawnPosition })).Concat(f.Value.GroundLoot.Keys).Concat(bqf.dungeonFeatures.Stations.Where(s => s.Floor == f.Key).Select(s => s.Access.Position)).ToHashSet();
        internal bool bqh(GeneratedFloor f) => f.Floor == baseFloor;
        /// <summary>
        /// A tile qualifies for the exit only if it is more than 3 steps from the up ladder and not
        /// reserved, and it must be more than 3 from any sinkhole. Creature spacing is enforced
        /// only from floor 15 down; on floors below 15 that check is skipped.
        /// </summary>
        internal bool bqi(KeyValuePair<GridPosition, int> p) => p.Value > 3 && (baseFloor < 15 || !bqf.floors[baseFloor].Creatures.Any(c => DungeonAtmosphere.Distance(c.Position, p.Key) <= 3)) && !reserved[baseFloor].Contains(p.Key) && !bqf.Atmosphere.Sinkholes.Any(h => h.Floor == baseFloor && DungeonAtmosphere.Distance(h.Position, p.Key) <= 3);
        /// <summary>
        /// Only the descriptor of baseFloor gets the new Down endpoint; others pass through
        /// unchanged.
        /// </summary>
        internal GeneratedFloor bqj(GeneratedFloor f) => f.Floor == baseFloor ? f with { Down = endpoint } : f;
        internal GridPosition bqk(int floor)
        {
            GridPosition up = bqf.Depth.Floors.Single(f => f.Floor == floor).Up;
            Dictionary<GridPosition, int> distance = DungeonGenerator.Distances(bqf.floors[floor].Map, up);
            // Same rules as bqi without the minimum distance from the up ladder. The farthest tile
            // wins, with ties broken by smaller Y and then smaller X. First throws if no tile
            // passes.
            return distance.Where(p => (baseFloor < 15 || !bqf.floors[floor].Creatures.Any(c => DungeonAtmosphere.Distance(c.Position, p.Key) <= 3)) && !reserved[floor].Contains(p.Key) && !bqf.Atmosphere.Sinkholes.Any(h => h.Floor == floor && DungeonAtmosphere.Distance(h.Position, p.Key) <= 3)).OrderByDescending(p => p.Value).ThenBy(p => p.Key.Y).ThenBy(p => p.Key.X).First().Key;
        }
        internal PlayerState bql(int floor, GridPosition p) => new PlayerState(p, Enum.GetValues<CardinalDirection>().First(d => { GridPosition s = CardinalDirections.Step(d); return bqf.floors[floor].Map.IsWalkable(new GridPosition(p.X + s.X, p.Y + s.Y)); }));
        internal bool bqm(Sinkhole h) => !reserved[h.Floor].Contains(h.Position);
    }

    private sealed class be
    {
        public KeyValuePair<GridPosition, int> p;

        public bc bqq;

        internal bool bqr(Creature c) => DungeonAtmosphere.Distance(c.Position, p.Key) <= 3;
        internal bool bqs(Sinkhole h) => h.Floor == bqq.baseFloor && DungeonAtmosphere.Distance(h.Position, p.Key) <= 3;
    }

    private sealed class bf
    {
        public int floor;

        public bc bqt;

        internal bool bqu(GeneratedFloor f) => f.Floor == floor;
        internal bool bqv(KeyValuePair<GridPosition, int> p) => (bqt.baseFloor < 15 || !bqt.bqf.floors[floor].Creatures.Any(c => DungeonAtmosphere.Distance(c.Position, p.Key) <= 3)) && !bqt.reserved[floor].Contains(p.Key) && !bqt.bqf.Atmosphere.Sinkholes.Any(h => h.Floor == floor && DungeonAtmosphere.Distance(h.Position, p.Key) <= 3);
    }

    private sealed class bg
    {
        public KeyValuePair<GridPosition, int> p;

        public bf bqw;

        internal bool bqx(Creature c) => DungeonAtmosphere.Distance(c.Position, p.Key) <= 3;
        internal bool bqy(Sinkhole h) => h.Floor == bqw.floor && DungeonAtmosphere.Distance(h.Position, p.Key) <= 3;
    }

    private sealed class bi
    {
        public CombatEncounter encounter;

        public WorldSession brb;

        public int floor;

        public bool revealed;

        /// <summary>
        /// A living creature is shown if it is currently visible on the explored map. It is also
        /// shown if creature sight has turns left on this floor, no trial is active, and the
        /// creature stands on a known floor tile.
        /// </summary>
        internal bool brc(Creature c) => c.IsAlive && (encounter.ExploredFloor.IsVisible(c.Position) || !brb.Player.TrialActive && brb.Player.CreatureSight is { Turns: > 0 } s && s.Floor == floor && encounter.ExploredFloor.LayoutTileAt(c.Position) == DiscoveredTile.Floor);
        internal bool brd(HazardLocation h) => h.Floor == floor && encounter.ExploredFloor.TileAt(h.Position) != DiscoveredTile.Unknown;
        /// <summary>
        /// A remembered creature is drawn only while undefeated and on a known floor tile. It is
        /// dropped once a detected live creature with the same id replaces it, so it is never drawn
        /// twice.
        /// </summary>
        internal bool bre(RememberedCreature m) => m.Floor == floor && !m.Defeated && encounter.ExploredFloor.LayoutTileAt(m.Position) == DiscoveredTile.Floor && !encounter.Creatures.Any(c => c.IdOnFloor(floor) == m.Id && brb.DetectsCreature(c));
        /// <summary>
        /// Elevators appear when the floor is revealed or its elevator has been discovered.
        /// </summary>
        internal bool brf(ElevatorStation s) => s.Floor == floor && (revealed || brb.elevators.Discovered.Contains(floor));
        internal bool brg(HazardLocation p) => p.Floor == floor;
        /// <summary>
        /// Healing stations appear when revealed or when their id is pending or confirmed.
        /// </summary>
        internal bool brh(HealingStation s) => s.Floor == floor && (revealed || brb.dungeonFeatures.PendingStations.Contains(s.Id) || brb.dungeonFeatures.ConfirmedStations.Contains(s.Id));
        /// <summary>
        /// DestinationFloor! assumes the interaction was already filtered to ones with a
        /// destination.
        /// </summary>
        internal LadderLocation brj(WorldInteraction i) => new LadderLocation(floor, i.Position, i.DestinationFloor!.Value);
        internal bool brk(LadderLocation l) => l.Floor == floor;
    }

    private sealed class bj
    {
        public RememberedCreature m;

        public bi brl;

        internal bool brm(Creature c) => c.IdOnFloor(brl.floor) == m.Id && brl.brb.DetectsCreature(c);
    }

    private sealed class bk
    {
        public int floor;

        public Func<WorldInteraction, bool> brn;

        /// <summary>
        /// Counts as a ladder or elevator if it has a destination floor or its id starts with the
        /// elevator prefix.
        /// </summary>
        internal bool bro(WorldInteraction s) => s.Floor == floor && (s.DestinationFloor.HasValue || s.Id.StartsWith("elevator-"));
    }

    private sealed class bq
    {
        public int floor;

        internal bool bsa(string id) => DepthDifficulty.Eligible(id, floor);
    }

    private sealed class br
    {
        public GeneratedDungeon dungeon;
        public GeneratedFloor descriptor;

        public Dictionary<GridPosition, int> distances;

        /// <summary>
        /// Tiles within distance 3 of the up ladder, or of the down ladder when there is one, are
        /// excluded.
        /// </summary>
        internal bool bsb(GridPosition t) => WorldSession.Steps(t, dungeon.Up) > 3 && (descriptor.Down is not GridPosition g || WorldSession.Steps(t, g) > 3);
        internal int bsc(GridPosition t) => distances[t];
    }

    private sealed class bs
    {
        public string selected;

        internal bool bsd(Creature c) => c.Definition.Id == selected;
        internal bool bse(Creature c) => c.Definition.Id == selected;
        internal bool bsf(Creature c) => c.Definition.Id == selected;
        internal bool bsg(Creature c) => c.Definition.Id == selected;
        internal bool bsh(Creature c) => c.Definition.Id == selected;
        internal bool bsi(Creature c) => c.Definition.Id == selected;
    }
}
