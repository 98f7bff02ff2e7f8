/*
 * Holds the game's licence constants and the process-wide current entitlement, and turns a signed
 * entitlement document into an AdventureEntitlement. Verify passes the signature, product,
 * version, device and time checks to SignedEntitlementVerifier. It then demotes an Active result
 * when the adventure-specific fields fail. UseVerified is the only place Current changes, and
 * Status reads Current to pick the player-facing message. Current starts as Unlicensed with no
 * document.
 */
using Bralavo.Licensing.Contracts;

namespace DungeonsOfDespair.GameLogic;

public static class AdventureLicense
{
    public const string ProductId = "DungeonsOfDespair";
    public const int MajorVersion = 1;
    public const int FreeFloorLimit = 10;
    public const int PriceUsdCents = 995;
    public static AdventureEntitlement Current { get; private set; } = new(LicenseState.Unlicensed, null);

    public static bool ActivationConfigured
        => DungeonsOfDespair.GameLogic.Licensing.AdventureActivationClient.ProductionOptions.IsConfigured;

    public static string BoundaryMessage =>
        "The free edition includes Levels 1–10, with no time limit. Unlock all 100 levels for $9.95 USD once. Your existing character and progress are preserved.";

    /// <summary>
    /// Full entitlements report either offline validity or licensed. Non-full ones are split by
    /// state: any state other than ServiceUnavailable, Unlicensed or NotActivated gets the
    /// invalid-or-expired message.
    /// </summary>
    public static string Status => Current.FullAdventure
        ? Current.State == LicenseState.ServiceUnavailable
            ? "License server unavailable; your verified full-game entitlement remains valid offline."
            : "Full Adventure licensed · Levels 1–100."
        : Current.State == LicenseState.ServiceUnavailable
            ? "License server unavailable. Free Levels 1–10 remain available offline."
            : Current.State is LicenseState.Unlicensed or LicenseState.NotActivated
                ? "Free Edition · Levels 1–10 · no time limit."
                : "Entitlement invalid or expired. Free Levels 1–10 remain available; saves are preserved.";

    internal static AdventureEntitlement Verify(SignedEntitlement doc,
        IReadOnlyDictionary<string, byte[]> keys, Guid device, DateTimeOffset now,
        bool unavailable = false, string environment = "Production")
    {
        try
        {
            var state = SignedEntitlementVerifier.Verify(doc, keys, ProductId, MajorVersion, device, now,
                environment);
            Entitlement? entitlement = doc.Entitlement;
            // Even an Active result is rejected when an identifier or the device is empty, the
            // licence is not a standard adventure licence, or it was issued more than five minutes
            // after now. The comparison is strict, so issued at 12:05 passes a 12:00 check and
            // 12:06 fails.
            if (state == LicenseState.Active &&
                (entitlement.LicenseId == Guid.Empty || entitlement.ActivationId == Guid.Empty ||
                 device == Guid.Empty || entitlement.LicenseKind != LicenseKind.Standard ||
                 entitlement.EntitlementType != EntitlementType.Adventure ||
                 entitlement.IssuedUtc > now.AddMinutes(5)))
                state = LicenseState.InvalidLicense;
            // An Active result while the service is unavailable becomes ServiceUnavailable but
            // keeps the document. Every non-Active state drops it.
            return new AdventureEntitlement(state == LicenseState.Active && unavailable
                ? LicenseState.ServiceUnavailable
                : state,
                state == LicenseState.Active ? doc : null);
        }
        catch (Exception exception) when (exception is ArgumentException or NullReferenceException
            or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException)
        {
            // Malformed input that surfaces as an argument, null-reference, cryptographic or JSON
            // exception becomes InvalidLicense. Other exception types propagate to the caller.
            return new AdventureEntitlement(LicenseState.InvalidLicense, null);
        }
    }

    /// <summary>
    /// Verify never sets Current, so callers must hand its result in here.
    /// </summary>
    internal static void UseVerified(AdventureEntitlement entitlement) => Current = entitlement;
}
