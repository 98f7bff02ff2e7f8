/*
 * Defines slot and permit records plus a check deciding whether one save may replace another by
 * its adventurer's character id.
 */
namespace DungeonsOfDespair.GameLogic.Persistence;

/// <summary>Complete strict profile/slot listing; not a fallback or repair result.</summary>
public sealed record SlotInfo(
    int Slot,
    string Status,
    SessionSave? Save,
    bool HasBackup,
    string Detail)
{
    /// <summary>
    /// Defaults to "empty" unless set at initialization.
    /// </summary>
    public string Token { get; init; } = "empty";
}

/// <summary>Response-private saving-side authorization envelope.</summary>
public sealed record SavePermit(string ExpectedDestination, bool LegacyConfirmed = false);

/// <summary>Conservative identity preflight for replacing a slot.</summary>
public static class SaveIdentityPolicy
{
    public static void Validate(SessionSave source, SessionSave destination,
        bool legacyConfirmed)
    {
        Guid? sourceId = source.Adventurer?.CharacterId;
        Guid? destinationId = destination.Adventurer?.CharacterId;
        // Equal ids on both sides pass; a missing adventurer counts as no id.
        if (sourceId is Guid a && destinationId is Guid b && a == b) return;
        // One id set means they differ or one side lacks one; both block.
        if (sourceId is not null || destinationId is not null)
            throw new InvalidOperationException("Different or incompatible character identities. Replacement is blocked; choose an empty slot.");
        // With no id on either side, only caller confirmation allows replacement.
        if (!legacyConfirmed)
            throw new InvalidOperationException("Both characters are legacy/unidentified. Their relationship cannot be verified; explicit legacy replacement confirmation is required.");
    }
}
