namespace DungeonsOfDespair.GameLogic;

/// <summary>
/// Walks the player to a known square one command at a time, over discovered floor only and
/// around known sinkholes.
/// </summary>
public sealed class AutoWalk
{
    private readonly WorldSession world;
    private int floor;
    public AutoWalk(WorldSession world) => this.world = world ?? throw new ArgumentNullException(nameof(world));
    public bool Active { get; private set; }
    public string Message { get; private set; } = "";
    /// <summary>
    /// Includes the start square, so Count-1 is the number of steps; empty when there is no route.
    /// </summary>
    public IReadOnlyList<GridPosition> Route { get; private set; } = Array.Empty<GridPosition>();
    public GridPosition Destination { get; private set; }
    /// <summary>
    /// A preview only plans the route; the walk starts stopped.
    /// </summary>
    public bool Plan(GridPosition destination, bool preview = false)
    {
        Active = false; Destination = destination; floor = world.CurrentFloor;
        var encounter = world.Current; var explored = encounter.ExploredFloor;
        var known = new DungeonMap(Enumerable.Range(0, encounter.Map.Height).Select(y => new string(Enumerable.Range(0, encounter.Map.Width)
            .Select(x => explored.LayoutTileAt(new(x, y)) == DiscoveredTile.Floor ? '.' : '#').ToArray())).ToArray());
        Route = LadderAccessibility.Route(known, world.Player.State.Position, destination, world.KnownAutoWalkHazards());
        if (Route.Count == 0) { Message = "No known safe route to that square."; return false; }
        if (Route.Count == 1) { Message = "Destination reached."; return false; }
        Message = ""; Active = !preview; return true;
    }
    /// <summary>
    /// Turns toward the next square of the route or steps onto it, and returns the command made,
    /// or null when the walk stopped instead.
    /// </summary>
    public MovementCommand? Advance()
    {
        if (!Active) return null;
        var at = world.Player.State.Position; var index = Route.ToList().IndexOf(at);
        if (world.CurrentFloor != floor || index < 0 || !world.Player.IsAlive) { Cancel("Auto-Walk stopped: you left the route."); return null; }
        if (at == Destination) { Active = false; Message = "Destination reached."; return null; }
        var next = Route[index + 1]; var facing = world.Player.State.Facing;
        var wanted = Enum.GetValues<CardinalDirection>().First(d => CardinalDirections.Step(d) == new GridPosition(next.X - at.X, next.Y - at.Y));
        var command = wanted == facing ? MovementCommand.MoveForward : CardinalDirections.TurnLeft(facing) == wanted ? MovementCommand.TurnLeft : MovementCommand.TurnRight;
        if (!world.Move(command)) { Cancel("The way is blocked by stone or a living creature."); return null; }
        if (world.CurrentFloor != floor) { Active = false; Message = world.LastFallMessage ?? "Auto-Walk stopped."; }
        else if (world.Player.State.Position == Destination) { Active = false; Message = "Destination reached."; }
        return command;
    }
    /// <summary>
    /// Stops the walk but keeps the planned route.
    /// </summary>
    public void Cancel(string message = "Auto-Walk cancelled.") { Active = false; Message = message; }
}
