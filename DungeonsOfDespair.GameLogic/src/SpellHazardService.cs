/*
 * Records that carry spell-cast outcomes and the saved state of magic movement and hazard
 * knowledge. That state is pending and confirmed hazard and ladder locations, each tied to a floor
 * and grid position.
 */
using System.Text.Json.Serialization;

namespace DungeonsOfDespair.GameLogic;

public sealed record CastResult(
    bool Success,
    string Message,
    IReadOnlyList<string> Messages)
{
    /// <summary>
    /// Init-only and outside the constructor, so it stays false unless a caller sets it.
    /// </summary>
    public bool Transported { get; init; }
}

public sealed record MagicMovementSave(int StepsPerMagicPoint, int Steps);

public sealed record HazardLocation(int Floor, GridPosition Position);

public sealed record LadderLocation(int Floor, GridPosition Position, int DestinationFloor);

public sealed record HazardKnowledgeSave(
    int Version,
    HazardLocation[] Pending,
    HazardLocation[] Confirmed)
{
    public LadderLocation[] PendingLadders { get; init; }

    public LadderLocation[] ConfirmedLadders { get; init; }
}
