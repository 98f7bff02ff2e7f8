using System;
using System.Numerics;

namespace DungeonsOfDespair.GameLogic;

/// <summary>One persisted dungeon completion.</summary>
public sealed record CompletionSave(Guid? CharacterId, DateTimeOffset CompletedUtc, int Level, BigInteger CoinValue,
    long RecordedFloorTurns, BigInteger Donations, BigInteger Forgiven)
{
    // Omitted from the saved file when absent.
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public HallStatistics? HallStatistics { get; init; }
}
