/*
 * Builds fixed dungeon fixtures, chooses where wall torches go on a floor, and finds tiles where
 * scroll travel may safely land. TorchPlacement and SafeArrivals both scan a DungeonMap and use
 * DungeonAtmosphere.Distance for spacing. SafeArrivals reads the WorldSession in several stages:
 * it checks that the floor allows arrivals, finds the tiles connected to the floor's descent,
 * filters out unsafe tiles, and then prefers tiles no interaction or station claims. The records
 * at the end hold saved state for creature sight, the final defeat, and the prison.
 */
namespace DungeonsOfDespair.GameLogic;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

public static class TestDungeon
{
    public const int Level = 2;

    /// <summary>
    /// A new PlayerState is built on each read; (3, 3) is an open tile in the third row string of
    /// CreateMap.
    /// </summary>
    public static PlayerState Spawn => new(new GridPosition(3, 3), CardinalDirection.North);

    public static DungeonMap CreateMap() => new(new[]
    {
        "############",
        "#....#.....#",
        "#....#.....#",
        "#....#.....#",
        "###.###.####",
        "#..........#",
        "#.###.####.#",
        "#...#....#.#",
        "#...#.##.#.#",
        "#...#....#.#",
        "#####.######",
        "############",
    });
}

public sealed record WallTorchPlacement(GridPosition Position, GridPosition Wall, CardinalDirection Facing);

public static class TorchPlacement
{
    public static IReadOnlyList<WallTorchPlacement> ForFloor(DungeonMap map, int floor)
    {
        // Floors below 16 and the four listed floors never get torches.
        if (floor < 16 || floor is 33 or 34 or 66 or 67)
            return Array.Empty<WallTorchPlacement>();

        var placed = new List<WallTorchPlacement>();
        // The cap depends on the floor: 16–17 gives 4, 18–32 gives 8, 35–38 gives 6, 39–42 gives
        // 4, and 43 or above gives 2.
        int limit = floor >= 43 ? 2 : floor >= 39 ? 4 : floor >= 35 ? 6 : floor <= 17 ? 4 : 8;

        // The scan skips a two-tile border and goes row by row, so the result is deterministic for
        // a given map and floor.
        for (int y = 2; y < map.Height - 2; y++)
        {
            for (int x = 2; x < map.Width - 2; x++)
            {
                var position = new GridPosition(x, y);
                // Only walkable tiles whose hash modulo 97 is at most 5 are candidates.
                if (!map.IsWalkable(position) || EnvironmentalProfile.TileHash(floor, position) % 97 > 5)
                    continue;
                // Each new torch must be at least 10 away from every torch already placed.
                if (placed.Any(t => DungeonAtmosphere.Distance(t.Position, position) < 10))
                    continue;

                // The torch faces the first direction, in enum order, whose neighbour is not
                // walkable; a tile with no such neighbour gets no torch.
                foreach (CardinalDirection facing in Enum.GetValues<CardinalDirection>())
                {
                    GridPosition step = CardinalDirections.Step(facing);
                    var wall = new GridPosition(x + step.X, y + step.Y);
                    if (map.IsWalkable(wall))
                        continue;
                    placed.Add(new WallTorchPlacement(position, wall, facing));
                    break;
                }

                // Torches are added one at a time, so the equality check stops the scan exactly at
                // the cap.
                if (placed.Count == limit)
                    return placed;
            }
        }

        return placed;
    }
}

public static class Transportation
{
    public const string Ascension = "scroll_ascension";
    public const string Descension = "scroll_descension";

    /// <summary>
    /// Valid destinations are floors 1 through 98, except floors 33, 66 and 67.
    /// </summary>
    public static bool AllowsDestination(int floor) =>
        floor >= 1 && floor <= 98 && floor is not (33 or 66 or 67);

    public static bool IsTransportation(SpellEffect effect) =>
        effect is SpellEffect.Ascend or SpellEffect.Descend;

    /// <summary>
    /// Throws for any spell that IsTransportation rejects.
    /// </summary>
    public static ConsumableEffect Direction(SpellEffect effect) => effect switch
    {
        SpellEffect.Ascend => ConsumableEffect.Ascend,
        SpellEffect.Descend => ConsumableEffect.Descend,
        _ => throw new ArgumentException("Not a transportation spell."),
    };

    public static bool IsTransportation(ConsumableEffect effect) =>
        effect is ConsumableEffect.Ascend or ConsumableEffect.Descend;

    /// <summary>
    /// Returns an empty list when the floor has no valid arrival tiles; otherwise it returns tiles
    /// ordered row by row.
    /// </summary>
    public static IReadOnlyList<GridPosition> SafeArrivals(WorldSession world, int floor)
    {
        if (world.ProgressionTravelBlock(floor) is not null
            || !AllowsDestination(floor)
            || !world.Floors.TryGetValue(floor, out CombatEncounter encounter))
            return Array.Empty<GridPosition>();

        GridPosition[] holes = world.Atmosphere?.Sinkholes
            .Where(h => h.Floor == floor)
            .Select(h => h.Position)
            .ToArray() ?? Array.Empty<GridPosition>();

        // Reachability starts from the first interaction on this floor that leads to a lower
        // floor; only floor 1 may lack one and start from the surface spawn instead.
        WorldInteraction descent = world.Interactions
            .FirstOrDefault(i => i.Floor == floor && i.DestinationFloor < floor);
        if (floor != 1 && descent is null)
            return Array.Empty<GridPosition>();

        HashSet<GridPosition> reachable = EscapeConnectivity.Reachable(
            encounter.Map, descent?.Position ?? SurfaceSettlement.Spawn.Position, holes);

        GridPosition[] creatures = encounter.Creatures
            .Where(c => c.IsAlive)
            .Select(c => c.Position)
            .ToArray();

        // A tile is dropped if a story element occupies it, if it lies inside or on the gate of an
        // existing residence on floor 34, or if it is within distance 1 of a living creature or a
        // sinkhole.
        GridPosition[] candidates = reachable
            .Where(p => !world.StoryOccupies(floor, p))
            .Where(p => !(floor == 34 && world.Residence is not null)
                || (!IvoryResidence.Inside(p) && p != IvoryResidence.Gate))
            .Where(p => !creatures.Any(c => DungeonAtmosphere.Distance(c, p) <= 1)
                && !holes.Any(h => DungeonAtmosphere.Distance(h, p) <= 1))
            .OrderBy(p => p.Y)
            .ThenBy(p => p.X)
            .ToArray();

        // Tiles where an interaction on this floor stands, or where an interaction from elsewhere
        // arrives, are reserved.
        IEnumerable<GridPosition> interactionTiles = world.Interactions
            .Where(i => i.Floor == floor)
            .Select(i => i.Position)
            .Concat(world.Interactions
                .Where(i => i.DestinationFloor == floor)
                .Select(i => i.Arrival.Value.Position));

        IEnumerable<GridPosition> stationTiles = world.DungeonFeatures?.Stations
            .Where(s => s.Floor == floor)
            .Select(s => s.Access.Position) ?? Array.Empty<GridPosition>();

        HashSet<GridPosition> reserved = interactionTiles.Concat(stationTiles).ToHashSet();

        // Unreserved tiles are preferred, but if every candidate is reserved the full candidate
        // list is returned rather than nothing.
        GridPosition[] free = candidates.Where(p => !reserved.Contains(p)).ToArray();
        return Array.AsReadOnly(free.Length != 0 ? free : candidates);
    }
}

public sealed record CreatureSightSave(int Floor, int Turns);

public sealed record FinalDefeat(int Floor, GridPosition Position);

public sealed record PrisonSave(
    PlayerState Entrance98,
    bool ChallengeComplete = false,
    bool PowersSuppressed = false,
    FinalDefeat? Return = null,
    bool Apologized = false,
    BigInteger Refunded = default,
    bool Escort = false,
    bool HatchUnlocked = false)
{
    public bool DebtDeferred { get; init; }
}
