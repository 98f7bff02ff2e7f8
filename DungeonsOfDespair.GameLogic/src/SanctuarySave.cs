namespace DungeonsOfDespair.GameLogic;

/// <summary>Durable Sanctuary exit state, including the challenge and exit gates.</summary>
public sealed record SanctuarySave(int Version, PlayerState[] Entrances, int ReturnIndex, PlayerState Arrival,
    GridPosition Knight, GridPosition ChallengeGate, GridPosition ExitGate, bool ChallengeLocked, bool ExitLocked)
{
    /// <summary>
    /// Additions that are not positional, so older constructor calls keep compiling.
    /// </summary>
    public PrismaticSave? Prismatic { get; set; }
    public bool TrialCompleted { get; init; }
    public bool BladePurchased { get; init; }
}
