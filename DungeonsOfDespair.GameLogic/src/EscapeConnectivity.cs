/*
 * Places sinkholes floor by floor so that each hazard sits on a walkable, unreserved tile and
 * every other walkable tile stays reachable from the floor's arrival point. Generate draws
 * candidate tiles from a generator seeded per floor. It asks IsSafe to check each candidate
 * together with the hazards already accepted on that floor. IsSafe in turn uses Reachable, a
 * breadth-first flood fill that treats hazard tiles as walls.
 */
namespace DungeonsOfDespair.GameLogic;

/// <summary>Deterministic hazard placement that preserves ordinary travel and reserved-tile access.</summary>
public static class EscapeConnectivity
{
    /// <summary>
    /// Breadth-first fill over GridPathField.Steps in which a tile joins when it is walkable, is
    /// not a hazard and has not been seen, with seen.Add doubling as the visited check; a start
    /// that is unwalkable or a hazard yields an empty set.
    /// </summary>
    public static HashSet<GridPosition> Reachable(DungeonMap map, GridPosition start, IEnumerable<GridPosition> hazards)
    {
        var blocked = hazards.ToHashSet();
        var seen = new HashSet<GridPosition>();
        if (!map.IsWalkable(start) || blocked.Contains(start)) return seen;
        var queue = new Queue<GridPosition>();
        seen.Add(start);
        queue.Enqueue(start);
        while (queue.TryDequeue(out var position))
        foreach (var step in GridPathField.Steps)
        {
            var next = new GridPosition(position.X + step.X, position.Y + step.Y);
            if (map.IsWalkable(next) && !blocked.Contains(next) && seen.Add(next)) queue.Enqueue(next);
        }
        return seen;
    }
    public static bool IsSafe(DungeonMap map, int floor, IReadOnlyList<WorldInteraction> sites, IEnumerable<Sinkhole> hazards)
    {
        var tiles = hazards.Where(h => h.Floor == floor).Select(h => h.Position).ToHashSet();
        // The arrival is the first site on this floor whose destination is shallower; without one,
        // the floor counts as safe only if it has no hazards.
        var arrival = sites.FirstOrDefault(s => s.Floor == floor && s.DestinationFloor < floor);
        if (arrival is null) return tiles.Count == 0;
        foreach (var tile in tiles) if (!map.IsWalkable(tile) || DungeonAtmosphere.Reserved(floor, tile, sites)) return false;
        var seen = Reachable(map, arrival.Position, tiles);
        // Every walkable non-hazard tile, border included, must lie in the fill, so a hazard that
        // cuts off any pocket fails the check.
        for (var y = 0; y < map.Height; y++) for (var x = 0; x < map.Width; x++)
        {
            var p = new GridPosition(x, y);
            if (map.IsWalkable(p) && !tiles.Contains(p) && !seen.Contains(p)) return false;
        }
        return true;
    }
    public static AtmosphereSave Generate(uint seed, IReadOnlyDictionary<int, DungeonMap> maps, IReadOnlyList<WorldInteraction> sites, int firstFloor = 2, int perFloor = 1)
    {
        var hazards = new List<Sinkhole>();
        // Floors run from firstFloor to one below the deepest key, capped at 99: with keys up to 5
        // and firstFloor 2, the floors are 2, 3 and 4, and the deepest floor gets none.
        foreach (var floor in Enumerable.Range(firstFloor, Math.Max(0, Math.Min(99, maps.Keys.Max()) - firstFloor)))
        {
            var map = maps[floor];
            var culverts = new List<GridPosition>();
            // Candidates skip the outer ring of the map and reserved tiles.
            for (var y = 1; y < map.Height - 1; y++) for (var x = 1; x < map.Width - 1; x++)
                if (map.IsWalkable(new(x, y)) && !DungeonAtmosphere.Reserved(floor, new(x, y), sites)) culverts.Add(new(x, y));
            var random = new SeededRandom(seed ^ (uint)(floor * 29075));
            while (culverts.Count > 0)
            {
                var picked = random.NextInclusive(0, culverts.Count - 1);
                var position = culverts[picked];
                culverts.RemoveAt(picked);
                // Drops land one to three floors deeper, clamped to the deepest map and to 99: on
                // floor 4 with maps up to 5, the only destination is 5.
                var hazard = new Sinkhole(floor, position, random.NextInclusive(floor + 1, Math.Min(99, Math.Min(maps.Keys.Max(), floor + 3))));
                // A rejected candidate has already been removed, so the loop ends when the floor
                // is full or the candidates run out.
                if (!IsSafe(map, floor, sites, hazards.Where(h => h.Floor == floor).Append(hazard))) continue;
                hazards.Add(hazard);
                if (hazards.Count(h => h.Floor == floor) >= perFloor) break;
            }
        }

        return new AtmosphereSave(2, hazards.ToArray());
    }
}
