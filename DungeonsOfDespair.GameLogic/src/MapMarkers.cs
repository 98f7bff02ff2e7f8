/*
 * Holds the tile positions a map view marks, in one list per kind: creatures and hazards are
 * required at construction, while the other lists are set afterwards and start as empty arrays
 * rather than null.
 */
namespace DungeonsOfDespair.GameLogic;

/// <summary>Creature, perilous tile, unresolved rumor, remembered creature, live contractor, and persistent feature positions.</summary>
public sealed record MapMarkers(IReadOnlyList<GridPosition> Creatures, IReadOnlyList<GridPosition> Hazards)
{
    public IReadOnlyList<GridPosition> Questions { get; set; } = Array.Empty<GridPosition>();
    public IReadOnlyList<GridPosition> RememberedCreatures { get; set; } = Array.Empty<GridPosition>();
    public IReadOnlyList<GridPosition> Contractors { get; set; } = Array.Empty<GridPosition>();
    public IReadOnlyList<GridPosition> Elevators { get; set; } = Array.Empty<GridPosition>();
    public IReadOnlyList<GridPosition> GroundLoot { get; set; } = Array.Empty<GridPosition>();
    public IReadOnlyList<GridPosition> Stations { get; set; } = Array.Empty<GridPosition>();
    public IReadOnlyList<LadderLocation> Ladders { get; set; } = Array.Empty<LadderLocation>();
}
