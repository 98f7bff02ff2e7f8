/*
 * Turns a direction into its one-square grid offset and rotates it a quarter turn; AutoWalk
 * compares each Step offset with the gap to its next square.
 */
namespace DungeonsOfDespair.GameLogic;

public static class CardinalDirections
{
    /// <summary>
    /// North is up the rows (Y - 1), as in GridPathField.Steps.
    /// </summary>
    public static GridPosition Step(CardinalDirection direction) => direction switch
    {
        CardinalDirection.North => new(0, -1),
        CardinalDirection.East => new(1, 0),
        CardinalDirection.South => new(0, 1),
        CardinalDirection.West => new(-1, 0),
        _ => throw new ArgumentOutOfRangeException(nameof(direction)),
    };
    /// <summary>
    /// Adding 3 modulo 4 steps back one value and wraps the first to the last; adding 3 rather than
    /// subtracting 1 keeps the operand non-negative, so % never yields -1.
    /// </summary>
    public static CardinalDirection TurnLeft(CardinalDirection direction) => (CardinalDirection)(((int)direction + 3) % 4);
    public static CardinalDirection TurnRight(CardinalDirection direction) => (CardinalDirection)(((int)direction + 1) % 4);
}
