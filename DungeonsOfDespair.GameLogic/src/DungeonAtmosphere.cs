/*
 * Builds per-floor atmosphere from a seed and map data: one sinkhole on each of floors 2 to 4,
 * lamp placements with their conditions, and wall signs. Sinkholes and signs both avoid tiles that
 * Reserved marks as near a cross-floor site. The output depends only on the inputs, so the same
 * seed and maps give the same result.
 */
namespace DungeonsOfDespair.GameLogic;

/// <summary>Wall sign placed deterministically on a dungeon floor.</summary>
public sealed record DungeonSign(GridPosition Position, CardinalDirection Wall, string Text);

public static class DungeonAtmosphere
{
    /// <summary>
    /// Manhattan distance: for example, (1,2) to (4,0) is 3 + 2 = 5.
    /// </summary>
    public static int Distance(GridPosition a, GridPosition b) => Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y);

    /// <summary>Sites leading to another floor keep tiles within three steps of their origin and arrival clear.</summary>
    public static bool Reserved(int floor, GridPosition tile, IReadOnlyList<WorldInteraction> sites) => sites.Any(s => s.DestinationFloor is not null &&
        (s.Floor == floor && Distance(tile, s.Position) <= 3 ||
         s.DestinationFloor == floor && s.Arrival.HasValue && Distance(tile, s.Arrival.Value.Position) <= 3));

    public static AtmosphereSave Generate(uint seed, IReadOnlyDictionary<int, DungeonMap> maps,
        IReadOnlyList<WorldInteraction> sites)
    {
        var holes = new List<Sinkhole>();
        foreach (var floor in new[] { 2, 3, 4 })
        {
            // Mixing the seed with a floor-dependent value gives each floor its own random
            // sequence from one seed.
            var rng = new SeededRandom(seed ^ unchecked((uint)(floor * 29075)));
            // Floors 2, 3 and 4 must be present in maps, or the indexer throws.
            var map = maps[floor];
            var candidates = new List<GridPosition>();
            // Only interior tiles are candidates, because the border rows and columns are skipped.
            for (var y = 1; y < map.Height - 1; y++)
            for (var x = 1; x < map.Width - 1; x++)
                if (map.IsWalkable(new(x, y)) && !Reserved(floor, new(x, y), sites)) candidates.Add(new(x, y));
            // A floor with no candidates gets no sinkhole. The tile is drawn before the
            // destination, so swapping the draws changes results. The destination range is floor+1
            // to min(5, floor+3): floor 2 gives 3..5, and floor 4 gives only 5.
            if (candidates.Count > 0)
                holes.Add(new(floor, candidates[rng.NextInclusive(0, candidates.Count - 1)], rng.NextInclusive(floor + 1, Math.Min(5, floor + 3))));
        }
        return new(1, [.. holes]);
    }

    public static IReadOnlyList<DungeonLamp> Lamps(DungeonMap map, int floor)
    {
        var positions = new List<GridPosition>();
        // Floor 2 uses fixed coordinates without checking walkability.
        if (floor == 2)
            positions.AddRange([new(2,2),new(8,2),new(3,5),new(7,5),new(2,8),new(6,8),new(10,8)]);
        else
        {
            // Samples every sixth tile from (1,1), keeping walkable tiles and stopping at 24.
            for (var y = 1; y < map.Height - 1; y += 6)
            for (var x = 1; x < map.Width - 1; x += 6)
                if (map.IsWalkable(new(x, y)) && positions.Count < 24) positions.Add(new(x, y));
        }
        // Only floors 3 to 5 reach these patterns, because lower floors are Working and floors 6
        // and up use the hash rule.
        LampCondition[] pattern = floor == 3
            ? [LampCondition.Working, LampCondition.Dim, LampCondition.Working, LampCondition.Flickering, LampCondition.Working, LampCondition.Hanging, LampCondition.Working, LampCondition.Broken]
            : floor == 4 ? [LampCondition.Working, LampCondition.Dim, LampCondition.Flickering, LampCondition.Working, LampCondition.Hanging, LampCondition.Broken]
            : [LampCondition.Working, LampCondition.Dim, LampCondition.Flickering, LampCondition.Hanging, LampCondition.Broken];
        return positions.Select((p, i) =>
        {
            if (floor is 33 or 34 or 66 or 67 or (>= 68 and <= 72))
                return new DungeonLamp(p, LampCondition.Working);
            // On floor 6 and up, a lamp is Broken when its tile hash mod 100 falls below the
            // profile's percent. Otherwise index 0 gives Flickering, 3 gives Hanging and 12 gives
            // Flickering. On floor 4, index 7 gives pattern[1], which is Dim.
            return new DungeonLamp(p, floor <= 2 ? LampCondition.Working :
                floor >= 6 ? EnvironmentalProfile.TileHash(floor, p) % 100 < EnvironmentalProfile.ForFloor(floor).FailedLampPercent ? LampCondition.Broken :
                    i % 4 == 0 ? LampCondition.Flickering : i % 3 == 0 ? LampCondition.Hanging : LampCondition.Dim : pattern[i % pattern.Length]);
        }).ToArray();
    }

    public static IReadOnlyList<DungeonSign> Signs(DungeonMap map, int floor,
        IReadOnlyList<WorldInteraction> sites)
    {
        if (floor < 2 || floor is 33 or 34 or 66 or 67) return [];
        string[] lines = ["WATCH YOUR STEP","KEEP A LIGHT WITH YOU","THE LOWER HALLS ARE NOT EMPTY"];
        var signs = new List<DungeonSign>();
        // The two-tile margin keeps each neighbour probed below inside the map.
        for (var y = 2; y < map.Height - 2; y++)
        for (var x = 2; x < map.Width - 2; x++)
        {
            var p = new GridPosition(x, y);
            // Signs stay at least 8 steps apart.
            if (!map.IsWalkable(p) || Reserved(floor, p, sites) || signs.Any(s => Distance(s.Position, p) < 8)) continue;
            // The first blocked neighbour in enum order becomes the wall. A tile with no blocked
            // neighbour gets no sign.
            foreach (var wall in Enum.GetValues<CardinalDirection>())
            {
                var direction = CardinalDirections.Step(wall);
                if (map.IsWalkable(new(x + direction.X, y + direction.Y))) continue;
                // Text rotates by floor: floor 3 gives lines[1] and then lines[2], and floor 4
                // gives lines[2] and then lines[0].
                signs.Add(new(p, wall, lines[(signs.Count + floor - 2) % lines.Length]));
                break;
            }
            // Scanning stops at one sign on floor 2 and two signs elsewhere. Fewer are returned if
            // the map runs out of spots.
            if (signs.Count == (floor == 2 ? 1 : 2)) return signs;
        }
        return signs;
    }
}
