/*
 * Holds the small state objects and predicates that WorldSession's LINQ queries use to place
 * connection endpoints, rescue arrival tiles, depth links and map markers. Placement ranks the
 * tiles of a distance map from a floor's up position, breaking ties by smaller Y and then smaller
 * X. Each pick is added to a per-floor reserved dictionary, so later picks on the same floor avoid
 * it. Candidates are also kept away from creatures and sinkholes by fixed distances. An arrival
 * facing is the first CardinalDirection whose neighbouring tile is walkable.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DungeonsOfDespair.GameLogic;

public sealed partial class WorldSession
{
    private sealed partial class ConnectionPlacementContext
    {
        /// <summary>
        /// Session that every lookup in this context reads from.
        /// </summary>
        public WorldSession copy;
        /// <summary>
        /// Tiles already taken on each floor. FarthestEndpoint adds its pick here and IsUnreserved
        /// reads it, so both must share this dictionary. Indexing a floor with no entry throws.
        /// </summary>
        public Dictionary<int, HashSet<GridPosition>> reserved;
        /// <summary>
        /// For one floor, collects interaction tiles on it, arrival tiles of interactions leading
        /// to it, and each creature's current and spawn tile. Arrival!.Value throws if an
        /// interaction targeting this floor has no arrival. Unlike
        /// DepthConnectionContext.OccupiedCells, ground loot and station access tiles are left out.
        /// </summary>
        internal HashSet<GridPosition> OccupiedCells(KeyValuePair<int, CombatEncounter> f) => copy.interactions.Where(i => i.Floor == f.Key).Select(i => i.Position).Concat(copy.interactions.Where(i => i.DestinationFloor == f.Key).Select(i => i.Arrival!.Value.Position)).Concat(f.Value.Creatures.SelectMany(c => new[] { c.Position, c.SpawnPosition })).ToHashSet();
        /// <summary>
        /// Ranks the floor's tiles by distance from its up position, farthest first, and takes the
        /// first tile that is unreserved and more than 3 from every creature, living or dead. For
        /// example, two tiles at distance 9, (4,2) and (1,5), resolve to (4,2). Single throws
        /// unless exactly one depth entry matches the floor, and First throws when no tile
        /// qualifies.
        /// </summary>
        internal PlayerState FarthestEndpoint(int floor)
        {
            ConnectionEndpointContext a = new ConnectionEndpointContext { placement = this, floor = floor };
            a.map = copy.floors[a.floor].Map;
            GridPosition up = copy.Depth.Floors.Single(f => f.Floor == a.floor).Up;
            a.p = DungeonGenerator.Distances(a.map, up).OrderByDescending(p => p.Value).ThenBy(p => p.Key.Y).ThenBy(p => p.Key.X).First(p => !reserved[a.floor].Contains(p.Key) && !copy.floors[a.floor].Creatures.Any(c => DungeonAtmosphere.Distance(c.Position, p.Key) <= 3)).Key;
            // The chosen tile is added to reserved so later picks on this floor, such as sinkholes
            // filtered by IsUnreserved, cannot land on the player.
            reserved[a.floor].Add(a.p);
            // Facing is the first direction in enum declaration order whose neighbouring tile is
            // walkable. A tile with no walkable neighbour makes First throw.
            return new PlayerState(a.p, Enum.GetValues<CardinalDirection>().First(d => { GridPosition s = CardinalDirections.Step(d); return a.map.IsWalkable(new GridPosition(a.p.X + s.X, a.p.Y + s.Y)); }));
        }
        internal bool IsUnreserved(Sinkhole h) => !reserved[h.Floor].Contains(h.Position);
    }

    /// <summary>
    /// Carries the floor, map and chosen tile of one endpoint search, with named predicates that
    /// match FarthestEndpoint's inline filters.
    /// </summary>
    private sealed class ConnectionEndpointContext
    {
        public int floor;

        public DungeonMap map;
        public GridPosition p;

        public ConnectionPlacementContext placement;

        internal bool IsGeneratedFloor(GeneratedFloor f) => f.Floor == floor;
        /// <summary>
        /// Same test as FarthestEndpoint's filter. A creature at distance 3 excludes the tile, and
        /// one at 4 does not.
        /// </summary>
        internal bool IsCandidate(KeyValuePair<GridPosition, int> p) => !placement.reserved[floor].Contains(p.Key) && !placement.copy.floors[floor].Creatures.Any(c => DungeonAtmosphere.Distance(c.Position, p.Key) <= 3);
        /// <summary>
        /// Reads map and p, so both must be set first.
        /// </summary>
        internal bool IsWalkableToward(CardinalDirection d) { GridPosition s = CardinalDirections.Step(d); return map.IsWalkable(new GridPosition(p.X + s.X, p.Y + s.Y)); }
    }

    private sealed class ResidenceExplorationContext
    {
        public FloorExploration exploration;

        /// <summary>
        /// Only the save whose Id is 34 gets its rows from IvoryResidence and its exploration from
        /// a fresh snapshot. Every other save is returned unchanged. exploration must be set before
        /// this runs.
        /// </summary>
        internal FloorSave WithResidenceRows(FloorSave f) => f.Id == 34 ? f with
        {
            Rows = IvoryResidence.Rows(),
            Exploration = exploration.Snapshot()
        } : f;
    }

    /// <summary>
    /// Rescue placement state: the pair id that HasId matches, the session, the step limit used
    /// when nearby is requested, and the floor whose link to the floor above is sought.
    /// </summary>
    private sealed class RescuePlacementContext
    {
        public string id;

        public WorldSession session;

        public int maximumSteps;

        public int upper;

        internal bool HasId(LadderPair p) => p.Id == id;
        /// <summary>
        /// Sinkholes on the floor and living creatures block routes. Dead creatures do not block
        /// them, though FindEndpoint still reserves their tiles.
        /// </summary>
        internal HashSet<GridPosition> RouteBlockers(int floor) => session.Atmosphere.Sinkholes.Where(h => h.Floor == floor).Select(h => h.Position).Concat(session.floors[floor].Creatures.Where(c => c.IsAlive).Select(c => c.Position)).ToHashSet();
        /// <summary>
        /// Returns null when no tile qualifies.
        /// </summary>
        internal GridPosition? FindEndpoint(int floor, GridPosition anchor, bool nearby)
        {
            CombatEncounter encounter = session.floors[floor];
            // Tiles a rescue endpoint may not take: interaction and arrival tiles, every
            // creature's current and spawn tile, ground loot, and station access tiles. On the
            // current floor the player's tile is added as well.
            HashSet<GridPosition> reserved = session.interactions.Where(i => i.Floor == floor).Select(i => i.Position).Concat(session.interactions.Where(i => i.DestinationFloor == floor).Select(i => i.Arrival!.Value.Position)).Concat(encounter.Creatures.SelectMany(c => new[] { c.Position, c.SpawnPosition })).Concat(encounter.GroundLoot.Keys).Concat(session.dungeonFeatures.Stations.Where(s => s.Floor == floor).Select(s => s.Access.Position)).ToHashSet();
            if (floor == session.CurrentFloor) reserved.Add(session.Player.State.Position);
            // The floor's link to floor - 1 is the flood-fill start. First throws if the floor has
            // none.
            WorldInteraction downstairs = session.interactions.First(i => i.Floor == floor && i.DestinationFloor == floor - 1);
            // Only tiles reachable from that link without crossing a sinkhole are considered.
            HashSet<GridPosition> reachable = EscapeConnectivity.Reachable(encounter.Map, downstairs.Position, session.Atmosphere.Sinkholes.Where(h => h.Floor == floor).Select(h => h.Position));
            // A candidate must be unreserved, more than 3 from any sinkhole on the floor, more
            // than 1 from any living creature, and have a non-empty route from anchor. With
            // nearby, Count - 1 is the step count, so a 5-tile route is 4 steps and fails a
            // maximumSteps of 3. The shortest route wins. Among equals, the tile ahead of the
            // player on the current floor comes first, then smaller Y, then smaller X.
            return reachable.Where(p => !reserved.Contains(p) && !session.Atmosphere.Sinkholes.Any(h => h.Floor == floor && DungeonAtmosphere.Distance(h.Position, p) <= 3) && !encounter.Creatures.Any(c => c.IsAlive && DungeonAtmosphere.Distance(c.Position, p) <= 1)).Select(p => new { p, path = LadderAccessibility.Route(encounter.Map, anchor, p, RouteBlockers(floor)) }).Where(p => p.path.Count > 0 && (!nearby || p.path.Count - 1 <= maximumSteps)).OrderBy(p => p.path.Count).ThenBy(p => floor == session.CurrentFloor && p.p == new GridPosition(session.Player.State.Position.X + CardinalDirections.Step(session.Player.State.Facing).X, session.Player.State.Position.Y + CardinalDirections.Step(session.Player.State.Facing).Y) ? 0 : 1).ThenBy(p => p.p.Y).ThenBy(p => p.p.X).Select(p => (GridPosition?)p.p).FirstOrDefault();
        }
        /// <summary>
        /// Matches the interaction on floor upper that leads to upper - 1.
        /// </summary>
        internal bool IsUpperFloorUpwardLink(WorldInteraction i) => i.Floor == upper && i.DestinationFloor == upper - 1;
        /// <summary>
        /// Uses the same facing rule as FarthestEndpoint: the first walkable neighbour in enum
        /// order, or a throw if there is none.
        /// </summary>
        internal PlayerState ArrivalState(int floor, GridPosition p) => new PlayerState(p, Enum.GetValues<CardinalDirection>().First(d => { GridPosition s = CardinalDirections.Step(d); return session.floors[floor].Map.IsWalkable(new GridPosition(p.X + s.X, p.Y + s.Y)); }));
    }

    private sealed class SinkholeFloorContext
    {
        public int floor;

        internal bool IsSinkholeOnFloor(Sinkhole h) => h.Floor == floor;
    }

    /// <summary>
    /// Splits one FindEndpoint-style search into named predicates. reserved, encounter, anchor and
    /// rescue must be filled before IsCandidate, WithRoute or IsWithinReach is used.
    /// </summary>
    private sealed class RescueEndpointSearch
    {
        public int floor;

        public HashSet<GridPosition> reserved;

        public CombatEncounter encounter;
        public GridPosition anchor;
        public bool nearby;

        public RescuePlacementContext rescue;

        internal bool IsInteractionOnFloor(WorldInteraction i) => i.Floor == floor;
        internal bool IsArrivingOnFloor(WorldInteraction i) => i.DestinationFloor == floor;
        internal bool IsHealingStationOnFloor(HealingStation s) => s.Floor == floor;
        internal bool IsUpwardLink(WorldInteraction i) => i.Floor == floor && i.DestinationFloor == floor - 1;
        internal bool IsSinkholeOnFloor(Sinkhole h) => h.Floor == floor;
        internal bool IsCandidate(GridPosition p) => !reserved.Contains(p) && !rescue.session.Atmosphere.Sinkholes.Any(h => h.Floor == floor && DungeonAtmosphere.Distance(h.Position, p) <= 3) && !encounter.Creatures.Any(c => c.IsAlive && DungeonAtmosphere.Distance(c.Position, p) <= 1);
        internal (GridPosition p, IReadOnlyList<GridPosition> path) WithRoute(GridPosition p) => (p, LadderAccessibility.Route(encounter.Map, anchor, p, rescue.RouteBlockers(floor)));
        /// <summary>
        /// An empty route always fails. The step limit (Count - 1 against maximumSteps) applies
        /// only when nearby is true.
        /// </summary>
        internal bool IsWithinReach((GridPosition p, IReadOnlyList<GridPosition> path) p) => p.path.Count > 0 && (!nearby || p.path.Count - 1 <= rescue.maximumSteps);
        /// <summary>
        /// Sort key: 0 for the tile one step in the player's facing direction on the current floor,
        /// 1 otherwise, so ascending order puts that tile first.
        /// </summary>
        internal int AheadRank((GridPosition p, IReadOnlyList<GridPosition> path) p) => floor == rescue.session.CurrentFloor && p.p == new GridPosition(rescue.session.Player.State.Position.X + CardinalDirections.Step(rescue.session.Player.State.Facing).X, rescue.session.Player.State.Position.Y + CardinalDirections.Step(rescue.session.Player.State.Facing).Y) ? 0 : 1;
    }

    /// <summary>
    /// Predicates for a single candidate tile p, using the floor of its owning search.
    /// </summary>
    private sealed class RescueCandidateContext
    {
        public GridPosition p;

        public RescueEndpointSearch search;

        internal bool IsNearSinkhole(Sinkhole h) => h.Floor == search.floor && DungeonAtmosphere.Distance(h.Position, p) <= 3;
        internal bool IsBesideLivingCreature(Creature c) => c.IsAlive && DungeonAtmosphere.Distance(c.Position, p) <= 1;
    }

    private sealed class SinkholeCreatureContext
    {
        public WorldSession copy;

        /// <summary>
        /// A sinkhole is clear only when no creature on its floor stands or spawns on its tile. The
        /// floor index comes from the sinkhole itself.
        /// </summary>
        internal bool IsClearOfCreatures(Sinkhole h) => !copy.floors[h.Floor].Creatures.Any(c => c.Position == h.Position || c.SpawnPosition == h.Position);
    }

    /// <summary>
    /// State for linking a base floor's down position to another floor: per-floor reserved tiles,
    /// plus the endpoint that WithNewDown writes into the base floor's descriptor.
    /// </summary>
    private sealed class DepthConnectionContext
    {
        public WorldSession session;

        public int baseFloor;

        public Dictionary<int, HashSet<GridPosition>> reserved;
        public GridPosition endpoint;

        /// <summary>
        /// Same cells as ConnectionPlacementContext.OccupiedCells, plus ground loot tiles and
        /// station access tiles on the floor.
        /// </summary>
        internal HashSet<GridPosition> OccupiedCells(KeyValuePair<int, CombatEncounter> f) => session.interactions.Where(i => i.Floor == f.Key).Select(i => i.Position).Concat(session.interactions.Where(i => i.DestinationFloor == f.Key).Select(i => i.Arrival!.Value.Position)).Concat(f.Value.Creatures.SelectMany(c => new[] { c.Position, c.SpawnPosition })).Concat(f.Value.GroundLoot.Keys).Concat(session.dungeonFeatures.Stations.Where(s => s.Floor == f.Key).Select(s => s.Access.Position)).ToHashSet();
        internal bool IsBaseFloor(GeneratedFloor f) => f.Floor == baseFloor;
        /// <summary>
        /// p.Value is the distance from the up position and must exceed 3. Creature proximity rules
        /// tiles out only when baseFloor is 15 or more; below that, tiles near creatures stay
        /// eligible. A sinkhole within 3 on the base floor always excludes the tile.
        /// </summary>
        internal bool IsExitCandidate(KeyValuePair<GridPosition, int> p) => p.Value > 3 && (baseFloor < 15 || !session.floors[baseFloor].Creatures.Any(c => DungeonAtmosphere.Distance(c.Position, p.Key) <= 3)) && !reserved[baseFloor].Contains(p.Key) && !session.Atmosphere.Sinkholes.Any(h => h.Floor == baseFloor && DungeonAtmosphere.Distance(h.Position, p.Key) <= 3);
        /// <summary>
        /// Replaces Down with endpoint only on the base floor's descriptor, so endpoint must be set
        /// first.
        /// </summary>
        internal GeneratedFloor WithNewDown(GeneratedFloor f) => f.Floor == baseFloor ? f with { Down = endpoint } : f;
        /// <summary>
        /// The creature rule is keyed on baseFloor rather than floor, so the threshold of 15
        /// follows the base floor whichever floor is searched.
        /// </summary>
        internal GridPosition FarthestConnection(int floor)
        {
            GridPosition up = session.Depth.Floors.Single(f => f.Floor == floor).Up;
            Dictionary<GridPosition, int> distance = DungeonGenerator.Distances(session.floors[floor].Map, up);
            // Same rules as IsExitCandidate without the minimum distance from the up ladder. The
            // farthest tile wins, with ties broken by smaller Y and then smaller X. First throws if
            // no tile passes.
            return distance.Where(p => (baseFloor < 15 || !session.floors[floor].Creatures.Any(c => DungeonAtmosphere.Distance(c.Position, p.Key) <= 3)) && !reserved[floor].Contains(p.Key) && !session.Atmosphere.Sinkholes.Any(h => h.Floor == floor && DungeonAtmosphere.Distance(h.Position, p.Key) <= 3)).OrderByDescending(p => p.Value).ThenBy(p => p.Key.Y).ThenBy(p => p.Key.X).First().Key;
        }
        internal PlayerState ArrivalState(int floor, GridPosition p) => new PlayerState(p, Enum.GetValues<CardinalDirection>().First(d => { GridPosition s = CardinalDirections.Step(d); return session.floors[floor].Map.IsWalkable(new GridPosition(p.X + s.X, p.Y + s.Y)); }));
        /// <summary>
        /// Reads reserved by the sinkhole's own floor. A floor with no entry throws.
        /// </summary>
        internal bool IsUnreserved(Sinkhole h) => !reserved[h.Floor].Contains(h.Position);
    }

    /// <summary>
    /// Per-candidate predicates behind IsExitCandidate. Sinkholes are matched against baseFloor.
    /// </summary>
    private sealed class ExitCandidateContext
    {
        public KeyValuePair<GridPosition, int> p;

        public DepthConnectionContext connection;

        internal bool IsNearCreature(Creature c) => DungeonAtmosphere.Distance(c.Position, p.Key) <= 3;
        internal bool IsNearSinkhole(Sinkhole h) => h.Floor == connection.baseFloor && DungeonAtmosphere.Distance(h.Position, p.Key) <= 3;
    }

    private sealed class ConnectionFloorContext
    {
        public int floor;

        public DepthConnectionContext connection;

        internal bool IsGeneratedFloor(GeneratedFloor f) => f.Floor == floor;
        /// <summary>
        /// Same filter as FarthestConnection for this floor, including the baseFloor threshold of
        /// 15.
        /// </summary>
        internal bool IsConnectionCandidate(KeyValuePair<GridPosition, int> p) => (connection.baseFloor < 15 || !connection.session.floors[floor].Creatures.Any(c => DungeonAtmosphere.Distance(c.Position, p.Key) <= 3)) && !connection.reserved[floor].Contains(p.Key) && !connection.session.Atmosphere.Sinkholes.Any(h => h.Floor == floor && DungeonAtmosphere.Distance(h.Position, p.Key) <= 3);
    }

    private sealed class ConnectionCandidateContext
    {
        public KeyValuePair<GridPosition, int> p;

        public ConnectionFloorContext floorContext;

        internal bool IsNearCreature(Creature c) => DungeonAtmosphere.Distance(c.Position, p.Key) <= 3;
        internal bool IsNearSinkhole(Sinkhole h) => h.Floor == floorContext.floor && DungeonAtmosphere.Distance(h.Position, p.Key) <= 3;
    }

    private sealed class MapMarkerContext
    {
        public CombatEncounter encounter;

        public WorldSession session;

        public int floor;

        public bool revealed;

        /// <summary>
        /// A living creature shows when visible. Outside a trial, it also shows while creature
        /// sight has turns left on this floor and it stands on known floor layout. Because
        /// &amp;&amp; binds tighter than ||, the trial and sight checks apply only to the second
        /// branch.
        /// </summary>
        internal bool IsCreatureShown(Creature c) => c.IsAlive && (encounter.ExploredFloor.IsVisible(c.Position) || !session.Player.TrialActive && session.Player.CreatureSight is { Turns: > 0 } s && s.Floor == floor && encounter.ExploredFloor.LayoutTileAt(c.Position) == DiscoveredTile.Floor);
        /// <summary>
        /// A hazard shows once its tile is anything but Unknown.
        /// </summary>
        internal bool IsHazardKnown(HazardLocation h) => h.Floor == floor && encounter.ExploredFloor.TileAt(h.Position) != DiscoveredTile.Unknown;
        /// <summary>
        /// A memory shows only if undefeated and on known floor layout, and only while no creature
        /// on this floor with the same id is detected. A detected creature therefore replaces its
        /// memory marker.
        /// </summary>
        internal bool IsRememberedShown(RememberedCreature m) => m.Floor == floor && !m.Defeated && encounter.ExploredFloor.LayoutTileAt(m.Position) == DiscoveredTile.Floor && !encounter.Creatures.Any(c => c.IdOnFloor(floor) == m.Id && session.DetectsCreature(c));
        /// <summary>
        /// With revealed, every elevator on the floor shows. Otherwise the floor must be in the
        /// discovered set.
        /// </summary>
        internal bool IsElevatorShown(ElevatorStation s) => s.Floor == floor && (revealed || session.elevators.Discovered.Contains(floor));
        internal bool IsHazardOnFloor(HazardLocation p) => p.Floor == floor;
        /// <summary>
        /// With revealed, every station on the floor shows. Otherwise its id must be pending or
        /// confirmed.
        /// </summary>
        internal bool IsStationShown(HealingStation s) => s.Floor == floor && (revealed || session.dungeonFeatures.PendingStations.Contains(s.Id) || session.dungeonFeatures.ConfirmedStations.Contains(s.Id));
        /// <summary>
        /// DestinationFloor!.Value throws for an interaction without a destination, so only
        /// interactions that have one may be passed.
        /// </summary>
        internal LadderLocation ToLadderLocation(WorldInteraction i) => new LadderLocation(floor, i.Position, i.DestinationFloor!.Value);
        internal bool IsLadderOnFloor(LadderLocation l) => l.Floor == floor;
    }

    private sealed class RememberedCreatureContext
    {
        public RememberedCreature m;

        public MapMarkerContext markers;

        internal bool IsDetectedSameCreature(Creature c) => c.IdOnFloor(markers.floor) == m.Id && markers.session.DetectsCreature(c);
    }

    private sealed class TravelSiteContext
    {
        public int floor;

        public Func<WorldInteraction, bool> isTravelSite;

        /// <summary>
        /// An interaction on the floor counts as a travel site when it has a destination floor or
        /// its id begins with "elevator-".
        /// </summary>
        internal bool IsTravelSite(WorldInteraction s) => s.Floor == floor && (s.DestinationFloor.HasValue || s.Id.StartsWith("elevator-"));
    }

    private sealed class SpeciesEligibilityContext
    {
        public int floor;

        internal bool IsEligible(string id) => DepthDifficulty.Eligible(id, floor);
    }

    private sealed class LadderClearanceContext
    {
        public GeneratedDungeon dungeon;
        public GeneratedFloor descriptor;

        public Dictionary<GridPosition, int> distances;

        /// <summary>
        /// A tile is clear when Steps to the up position exceeds 3 and, if the floor has a down
        /// position, Steps to it also exceeds 3. A count of 3 fails and 4 passes. With no down
        /// position, only the up check applies.
        /// </summary>
        internal bool IsClearOfLadders(GridPosition t) => Steps(t, dungeon.Up) > 3 && (descriptor.Down is not GridPosition g || Steps(t, g) > 3);
        /// <summary>
        /// The indexer throws if t has no entry in distances.
        /// </summary>
        internal int DistanceOf(GridPosition t) => distances[t];
    }

    private sealed class SelectedSpeciesContext
    {
        public string selected;

        /// <summary>
        /// Each predicate in this class performs the same comparison of the creature's definition
        /// id with selected.
        /// </summary>
        internal bool IsSelected(Creature c) => c.Definition.Id == selected;
        internal bool IsSelectedSpecies(Creature c) => c.Definition.Id == selected;
        internal bool HasSelectedId(Creature c) => c.Definition.Id == selected;
        internal bool MatchesSelection(Creature c) => c.Definition.Id == selected;
        internal bool OfSelectedSpecies(Creature c) => c.Definition.Id == selected;
        internal bool SharesSelectedId(Creature c) => c.Definition.Id == selected;
    }
}
