/*
 * Applies one movement command to a player's position and facing on a dungeon map. Apply checks
 * the map, the current square and the facing, handles turns itself and hands moves to Move. A
 * blocked step returns the state unchanged.
 */
namespace DungeonsOfDespair.GameLogic;

public readonly record struct PlayerState(GridPosition Position, CardinalDirection Facing);

public static class GridMovement
{
    public static PlayerState Apply(DungeonMap map, PlayerState state, MovementCommand command)
    {
        ArgumentNullException.ThrowIfNull(map);
        // Rejecting states already off the floor means Move only has to check the target square.
        if (!map.IsWalkable(state.Position)) throw new ArgumentException("Player must occupy a walkable square.", nameof(state));
        if (!Enum.IsDefined(state.Facing)) throw new ArgumentOutOfRangeException(nameof(state));
        return command switch
        {
            MovementCommand.TurnLeft => state with { Facing = CardinalDirections.TurnLeft(state.Facing) },
            MovementCommand.TurnRight => state with { Facing = CardinalDirections.TurnRight(state.Facing) },
            MovementCommand.MoveForward or MovementCommand.MoveBackward => Move(map, state, command),
            _ => throw new ArgumentOutOfRangeException(nameof(command))
        };
    }
    /// <summary>
    /// Moving backward negates the facing's step without turning; for example, a step of (1,0) from
    /// (5,5) targets (4,5).
    /// </summary>
    private static PlayerState Move(DungeonMap map, PlayerState state, MovementCommand command)
    {
        var step = CardinalDirections.Step(state.Facing);
        var multiplier = command == MovementCommand.MoveForward ? 1 : -1;
        var target = new GridPosition(state.Position.X + step.X * multiplier, state.Position.Y + step.Y * multiplier);
        return map.IsWalkable(target) ? state with { Position = target } : state;
    }
}
