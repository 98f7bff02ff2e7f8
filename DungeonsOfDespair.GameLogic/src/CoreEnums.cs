namespace DungeonsOfDespair.GameLogic;

/// <summary>
/// Forward/Backward/StepLeft/StepRight name the same commands as MoveForward/MoveBackward/TurnLeft/TurnRight:
/// A and D turn in place, they do not strafe.
/// </summary>
public enum MovementCommand
{
    MoveForward, MoveBackward, TurnLeft, TurnRight,
    Forward = MoveForward, Backward = MoveBackward, StepLeft = TurnLeft, StepRight = TurnRight,
}

/// <summary>
/// The later names are the renderer's words for the same conditions.
/// </summary>
public enum LampCondition
{
    Working, Dim, Flickering, Hanging, Broken,
    Normal = Working, Sputtering = Dim, Fallen = Hanging, Dead = Broken, Unlit = Broken,
}

/// <summary>
/// The names are sent to the online hall, so they are part of the wire format.
/// </summary>
public enum RoyalRepayment { Pending, Returned, Forgiven, AlreadySettled, NoDebt }
