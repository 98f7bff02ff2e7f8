namespace DungeonsOfDespair.GameLogic;

/// <summary>
/// An immutable grid of '.' (walkable) and '#' (wall) rows; X is the column, Y the row.
/// </summary>
public sealed class DungeonMap
{
    private readonly string[] rows;
    public DungeonMap(IReadOnlyList<string> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        if (rows.Count == 0 || rows[0].Length == 0) throw new ArgumentException("A map needs at least one row and column.", nameof(rows));
        if (rows.Any(r => r is null || r.Length != rows[0].Length || r.Any(c => c is not ('.' or '#')))) throw new ArgumentException("Map rows must be equal-length strings of '.' and '#'.", nameof(rows));
        this.rows = rows.ToArray();
    }
    public int Width => rows[0].Length;
    public int Height => rows.Length;
    /// <summary>
    /// False outside the map, so neighbour probes at the border need no bounds check.
    /// </summary>
    public bool IsWalkable(GridPosition position) => position.X >= 0 && position.Y >= 0 && position.X < Width && position.Y < Height && rows[position.Y][position.X] == '.';
    /// <summary>
    /// One orthogonal step between two walkable squares; walls block attacks.
    /// </summary>
    public bool CanTraverse(GridPosition from, GridPosition to) => IsWalkable(from) && IsWalkable(to) && Math.Abs(from.X - to.X) + Math.Abs(from.Y - to.Y) == 1;
}
