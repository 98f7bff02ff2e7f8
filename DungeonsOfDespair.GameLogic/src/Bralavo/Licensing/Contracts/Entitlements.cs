/*
 * Defines licensing data types: two enums that classify a license and its entitlement, an
 * entitlement record, a wrapper that pairs an entitlement with a signature, and a purchase
 * fulfillment result.
 */
using System;

namespace Bralavo.Licensing.Contracts
{
    /// <summary>
    /// Members take implicit values from 0 in declaration order, so Personal is the default and
    /// reordering members renumbers the later ones.
    /// </summary>
    public enum LicenseKind
    {
        Personal,
        Lab,
        Organization,
        Gift,
        Trial,
        Standard
    }

    /// <summary>
    /// Perpetual is 0 and so the default; inserting a member shifts every later value.
    /// </summary>
    public enum EntitlementType
    {
        Perpetual,
        Subscription,
        Timed,
        VersionBound,
        Revoked,
        Adventure
    }

    /// <summary>
    /// A positional record compared by value; Environment is the only optional parameter and falls
    /// back to Production when omitted.
    /// </summary>
    public sealed record Entitlement(
        Guid LicenseId,
        string LicenseReference,
        string ProductId,
        int MajorVersion,
        EntitlementType EntitlementType,
        LicenseKind LicenseKind,
        string CustomerDisplayName,
        DateTimeOffset IssuedUtc,
        DateTimeOffset? ExpiresUtc,
        Guid DeviceId,
        Guid ActivationId,
        string DeviceRegistrationId,
        DateTimeOffset? RefreshAfterUtc,
        DateTimeOffset? RevocationCheckAfterUtc,
        bool Revoked,
        string Environment = "Production");

    /// <summary>
    /// Carries the entitlement alongside its signature, key identifier and algorithm name.
    /// </summary>
    public sealed record SignedEntitlement(
        int FormatVersion,
        string KeyId,
        string SignatureAlgorithm,
        Entitlement Entitlement,
        string Signature);

    public sealed record PurchaseFulfillmentResponse(
        Guid FulfillmentId,
        PurchaseFulfillmentStatus Status,
        Guid CustomerId,
        Guid LicenseId,
        string LicenseReference,
        string LicenseKey,
        DateTimeOffset CreatedUtc,
        DateTimeOffset CompletedUtc,
        bool ExistingFulfillment);
}
