/*
 * Computes how many healing stations a floor targets from its area, and identifies corridor dead
 * ends by counting walkable neighbouring cells.
 */
namespace DungeonsOfDespair.GameLogic;

/// <summary>Generation-frozen floor station density.</summary>
public sealed record StationPlacementRules(int TilesPerStation = 1_600, int MaximumPerFloor = 3)
{
    public int Target(DungeonMap map)
    {
        // The density settings are range-checked on each call, not when the record is constructed.
        if (TilesPerStation is < 100 or > 16_384 || MaximumPerFloor is < 1 or > 3) throw new ArgumentException("Invalid station density.");
        // This takes the ceiling of area / TilesPerStation, clamped to 1..MaximumPerFloor; for
        // example, an 80×60 map gives ceil(4800 / 1600) = 3, and a 40×20 map gives 1.
        return Math.Clamp((map.Width * map.Height + TilesPerStation - 1) / TilesPerStation, 1, MaximumPerFloor);
    }
}

/// <summary>Corridor exit counting for station placement.</summary>
public static class StationPlacement
{
    /// <summary>
    /// Counts the walkable cells reached by each offset in GridPathField.Steps.
    /// </summary>
    public static int Exits(DungeonMap map, GridPosition p) => GridPathField.Steps.Count(s => map.IsWalkable(new GridPosition(p.X + s.X, p.Y + s.Y)));
    /// <summary>
    /// A dead end is a walkable cell with exactly one walkable neighbour.
    /// </summary>
    public static bool IsDeadEnd(DungeonMap map, GridPosition p) => map.IsWalkable(p) && Exits(map, p) == 1;
}

/// <summary>Proposed station additions with a report.</summary>
public sealed record StationUpgradeProposal(Guid Token, IReadOnlyList<HealingStation> Additions, IReadOnlyList<string> Report);
