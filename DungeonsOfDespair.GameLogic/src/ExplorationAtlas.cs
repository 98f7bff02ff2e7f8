/*
 * Keeps per-floor fog-of-war state bound to that floor's map instance. Update recomputes the
 * visible set within a radius of 4 by line of sight and adds those tiles to a discovered set that
 * only grows until cleared. RevealLayout can additionally expose the map's layout, and
 * Snapshot/Restore carry discovery, observer and reveal state through saves.
 */
using System.Text.Json.Serialization;

namespace DungeonsOfDespair.GameLogic;

/// <summary>
/// LayoutRevealed is left out of serialized output when false.
/// </summary>
public sealed record ExplorationSnapshot(int Floor, int Width, int Height, PlayerState Observer, IReadOnlyList<GridPosition> Discovered, IReadOnlyList<GridPosition> Visible) { [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool LayoutRevealed { get; init; } }

public sealed class ExplorationAtlas
{
    public FloorExploration ForFloor(int floor, DungeonMap map)
    {
        if (floor < 1) throw new ArgumentOutOfRangeException(nameof(floor));
        // Asking for a known floor with a different map object throws, so tiles stay tied to one
        // map.
        if (floors.TryGetValue(floor, out FloorExploration? existing)) { if (!ReferenceEquals(existing.Map, map)) throw new ArgumentException("A floor must retain its map instance."); return existing; }
        FloorExploration exploration = new(floor, map);
        floors.Add(floor, exploration);
        return exploration;
    }
    private readonly Dictionary<int, FloorExploration> floors = [];
}

public sealed class FloorExploration
{
    public const int VisibilityRadius = 4;
    internal DungeonMap Map { get; }
    public int Floor { get; }
    public bool LayoutRevealed { get; private set; }
    internal void RevealLayout()
    {
        LayoutRevealed = true;
        // Reads Observer's position, so Update or Restore must have set the observer first; it
        // adds every position keyed in the distance map from there.
        discovered.UnionWith(DungeonGenerator.Distances(Map, Observer.Position).Keys);
    }
    /// <summary>
    /// A revealed layout answers any in-bounds tile from the map; out-of-bounds or unrevealed
    /// queries fall back to discovered tiles.
    /// </summary>
    public DiscoveredTile LayoutTileAt(GridPosition tile) => LayoutRevealed && tile.X >= 0 && tile.Y >= 0 && tile.X < Width && tile.Y < Height ? Map.IsWalkable(tile) ? DiscoveredTile.Floor : DiscoveredTile.Wall : TileAt(tile);
    public int Width => Map.Width;
    public int Height => Map.Height;
    public PlayerState Observer { get; private set; }
    private readonly HashSet<GridPosition> discovered = [];
    private readonly HashSet<GridPosition> visible = [];
    internal FloorExploration(int floor, DungeonMap map)
    {
        Floor = floor;
        Map = map;
    }
    internal void ClearDiscovery()
    {
        discovered.Clear();
        visible.Clear();
    }
    internal void Restore(ExplorationSnapshot snapshot)
    {
        ClearDiscovery();
        Observer = snapshot.Observer;
        LayoutRevealed = snapshot.LayoutRevealed;
        discovered.UnionWith(snapshot.Discovered);
        visible.UnionWith(snapshot.Visible);
        // Restoring a revealed floor recomputes the layout tiles from the current map rather than
        // relying only on saved positions.
        if (LayoutRevealed) RevealLayout();
    }
    public bool IsVisible(GridPosition tile) => visible.Contains(tile);
    public DiscoveredTile TileAt(GridPosition tile) => !discovered.Contains(tile) ? DiscoveredTile.Unknown : Map.IsWalkable(tile) ? DiscoveredTile.Floor : DiscoveredTile.Wall;
    /// <summary>
    /// Row-major sorting gives snapshots a stable order independent of set iteration.
    /// </summary>
    public ExplorationSnapshot Snapshot() => new(Floor, Width, Height, Observer, [.. discovered.OrderBy(p => p.Y).ThenBy(p => p.X)], [.. visible.OrderBy(p => p.Y).ThenBy(p => p.X)]) { LayoutRevealed = LayoutRevealed };
    public void Update(PlayerState observer)
    {
        if (!Map.IsWalkable(observer.Position) || !Enum.IsDefined(observer.Facing)) throw new ArgumentException("Observer must occupy a walkable tile with a cardinal facing.");
        Observer = observer;
        // Visibility is replaced on each update, while discovery accumulates.
        visible.Clear();
        for (int y = Math.Max(0, observer.Position.Y - VisibilityRadius); y <= Math.Min(Height - 1, observer.Position.Y + VisibilityRadius); y++)
            for (int x = Math.Max(0, observer.Position.X - VisibilityRadius); x <= Math.Min(Width - 1, observer.Position.X + VisibilityRadius); x++)
            {
                GridPosition tile = new(x, y);
                if (!GridVisibility.HasLineOfSight(Map, observer.Position, tile, VisibilityRadius)) continue;
                visible.Add(tile);
                discovered.Add(tile);
            }
    }
}

public static class GridVisibility
{
    /// <summary>Corner-strict Bresenham-style grid line; walls are visible but block beyond themselves.</summary>
    public static bool HasLineOfSight(DungeonMap map, GridPosition from, GridPosition to, int radius)
    {
        if (radius < 0) throw new ArgumentOutOfRangeException(nameof(radius));
        // A non-walkable origin or an out-of-bounds target is never visible.
        if (!map.IsWalkable(from) || to.X < 0 || to.Y < 0 || to.X >= map.Width || to.Y >= map.Height) return false;
        long dx = Math.Abs((long)to.X - from.X), dy = Math.Abs((long)to.Y - from.Y);
        // Euclidean cutoff: with radius 4, an offset of (4,0) passes but (3,3) fails since 18 >
        // 16.
        if (dx * dx + dy * dy > (long)radius * radius) return false;
        int sx = Math.Sign(to.X - from.X), sy = Math.Sign(to.Y - from.Y);
        int x = from.X, y = from.Y;
        long e2 = 0, e3 = 0;
        while (x != to.X || y != to.Y)
        {
            // The sign tells whether the line leaves through the next column or row; from (0,0) to
            // (2,1) the steps visit (1,0), (1,1), (2,1).
            long cross = (1 + 2 * e2) * dy - (1 + 2 * e3) * dx;
            if (cross == 0)
            {
                // When the line crosses exactly through a corner, both orthogonal neighbours must
                // be walkable to step diagonally.
                if (!map.IsWalkable(new(x + sx, y)) || !map.IsWalkable(new(x, y + sy))) return false;
                x += sx; y += sy; e2++; e3++;
            }
            else if (cross < 0) { x += sx; e2++; }
            else { y += sy; e3++; }
            // The target is reported before its walkability is checked, so a wall at the end is
            // itself visible.
            if (x == to.X && y == to.Y) return true;
            // Any wall before the target blocks sight.
            if (!map.IsWalkable(new(x, y))) return false;
        }
        return true;
    }
}
