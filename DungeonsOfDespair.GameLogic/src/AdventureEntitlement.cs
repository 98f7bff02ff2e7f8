/*
 * Holds a license state and an optional verified entitlement, which alone decides full adventure
 * access.
 */
using Bralavo.Licensing.Contracts;
namespace DungeonsOfDespair.GameLogic;
public sealed class AdventureEntitlement
{
    private readonly SignedEntitlement? document;
    public LicenseState State { get; }
    /// <summary>
    /// No expiry means unlimited access; otherwise expiry is rechecked against the clock on each
    /// read.
    /// </summary>
    public bool FullAdventure => document is not null && (document.Entitlement.ExpiresUtc is not { } z || z > DateTimeOffset.UtcNow);
    internal AdventureEntitlement(LicenseState state, SignedEntitlement? verified=null){State=state;document=verified;}
}
