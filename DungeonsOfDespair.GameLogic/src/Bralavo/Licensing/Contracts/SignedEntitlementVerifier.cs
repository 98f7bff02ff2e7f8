/*
 * Turns a signed entitlement document into a license state. Verify first rejects an unknown format
 * version, algorithm or key id. It then checks an ECDSA P-256/SHA-256 signature over the bytes
 * SerializePayload builds. Only a valid signature leads on to comparing environment, product,
 * major version, device, revocation and expiry, in that order, and the first mismatch decides the
 * result.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bralavo.Licensing.Contracts;

public static class SignedEntitlementVerifier
{
    public const int CurrentFormatVersion = 2;
    public const string SignatureAlgorithm = "ECDSA_P256_SHA256";

    /// <summary>
    /// Signer and verifier must produce identical bytes, so these options fix Web (camelCase)
    /// naming, write every property including nulls, and emit no whitespace.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        WriteIndented = false
    };

    /// <summary>
    /// The signature covers only these four fields; the Signature string is left out because it
    /// cannot be part of what it signs.
    /// </summary>
    private sealed record Payload(int FormatVersion, string KeyId, string SignatureAlgorithm, Entitlement Entitlement);

    public static byte[] SerializePayload(SignedEntitlement document)
        => JsonSerializer.SerializeToUtf8Bytes(new Payload(
            document.FormatVersion,
            document.KeyId,
            document.SignatureAlgorithm,
            document.Entitlement), Json);

    public static LicenseState Verify(
        SignedEntitlement document,
        IReadOnlyDictionary<string, byte[]> keys,
        string expectedProduct,
        int expectedMajor,
        Guid deviceId,
        DateTimeOffset now,
        string expectedEnvironment = "Production")
    {
        if (document.FormatVersion != CurrentFormatVersion ||
            document.SignatureAlgorithm != SignatureAlgorithm ||
            !keys.TryGetValue(document.KeyId, out var publicKey))
            return LicenseState.InvalidSignature;

        byte[] signature;
        try { signature = Convert.FromBase64String(document.Signature); }
        catch (FormatException) { return LicenseState.InvalidSignature; }

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out var bytesRead);
            // Trailing bytes after the key structure are rejected, so the stored key must be
            // exactly one SubjectPublicKeyInfo.
            if (bytesRead != publicKey.Length ||
                !ecdsa.VerifyData(SerializePayload(document), signature, HashAlgorithmName.SHA256))
                return LicenseState.InvalidSignature;
        }
        catch (CryptographicException) { return LicenseState.InvalidSignature; }
        finally { CryptographicOperations.ZeroMemory(signature); }

        var e = document.Entitlement;
        if (!string.Equals(e.Environment, expectedEnvironment, StringComparison.Ordinal)) return LicenseState.InvalidLicense;
        if (!string.Equals(e.ProductId, expectedProduct, StringComparison.Ordinal)) return LicenseState.WrongProduct;
        if (e.MajorVersion != expectedMajor) return LicenseState.WrongMajorVersion;
        if (e.DeviceId != deviceId) return LicenseState.ActivationRequired;
        if (e.Revoked) return LicenseState.Revoked;
        // An expiry equal to now already counts as expired, and a null expiry never expires.
        if (e.ExpiresUtc is { } exp && exp <= now) return LicenseState.Expired;
        return LicenseState.Active;
    }
}
