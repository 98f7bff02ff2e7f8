/*
 * Holds the licensing contract types: an exact API version check, validated product IDs and major
 * versions, random license references, and self-checking product license keys. A key is a
 * four-letter prefix, fourteen random symbols and a two-symbol SHA-256 checksum, shown as five
 * hyphenated groups of four. Parsing strips separators, uppercases, then checks prefix, length,
 * alphabet and checksum before re-formatting into the same canonical form. ActivationRequest holds
 * plain strings and numbers and applies none of these checks itself.
 */
namespace Bralavo.Licensing.Contracts;

public static class LicensingCompatibility
{
    public const string ApiVersion = "3.0";

    /// <summary>
    /// Ordinal equality, so only exactly "3.0" passes; "3.00", " 3.0" and null return false.
    /// </summary>
    public static bool IsSupported(string apiVersion) => string.Equals(apiVersion, ApiVersion, StringComparison.Ordinal);
}

public readonly record struct ProductId(string Value)
{
    public static ProductId Parse(string value)
        => TryParse(value, out var parsed) ? parsed : throw new FormatException("Product ID must be 2-64 ASCII letters, digits, periods, underscores, or hyphens.");

    public static bool TryParse(string value, out ProductId result)
    {
        result = default;
        if (string.IsNullOrWhiteSpace(value) || value.Length is < 2 or > 64 || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '.' and not '_' and not '-')) return false;
        result = new ProductId(value);
        return true;
    }

    public override string ToString() => Value;
}

public readonly record struct ProductMajorVersion(int Value)
{
    public static ProductMajorVersion Create(int value)
    {
        if (value <= 0) throw new ArgumentOutOfRangeException(nameof(value));
        return new ProductMajorVersion(value);
    }

    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

public readonly record struct LicenseReference(string Value)
{
    public static LicenseReference Create()
    {
        // Five random bytes become ten uppercase hex digits, so every reference is fourteen
        // characters, matching the length TryParse requires.
        Span<byte> bytes = stackalloc byte[5];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        return new LicenseReference("LIC-" + Convert.ToHexString(bytes));
    }

    public static bool TryParse(string value, out LicenseReference result)
    {
        result = default;
        // Lowercase hex is rejected because Convert.ToHexString only produces uppercase.
        if (value is not { Length: 14 } || !value.StartsWith("LIC-", StringComparison.Ordinal) || value.AsSpan(4).ContainsAnyExcept("0123456789ABCDEF")) return false;
        result = new LicenseReference(value);
        return true;
    }

    public override string ToString() => Value;
}

public readonly record struct ProductLicenseKey(string Value)
{
    public const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    public static ProductLicenseKey Create(string prefix)
    {
        ValidatePrefix(prefix);
        Span<byte> bytes = stackalloc byte[14];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        Span<char> body = stackalloc char[14];
        // The alphabet has 32 symbols and 256 is a multiple of 32, so each symbol is equally
        // likely.
        for (var i = 0; i < body.Length; i++) body[i] = Alphabet[bytes[i] % Alphabet.Length];
        var payload = new string(body);
        // Prefix 4 + payload 14 + checksum 2 gives the 20 characters Format splits into groups.
        return new ProductLicenseKey(Format(prefix, payload + Checksum(prefix, payload)));
    }

    public static bool TryParse(string input, string prefix, out ProductLicenseKey key)
    {
        key = default;
        ValidatePrefix(prefix);
        if (string.IsNullOrWhiteSpace(input)) return false;
        // Drops hyphens and spaces and uppercases, so "abcd-…" in lowercase still parses.
        var compact = new string(input.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        if (!compact.StartsWith(prefix, StringComparison.Ordinal) || compact.Length != prefix.Length + 16) return false;
        var payload = compact.Substring(prefix.Length, 14);
        var checksum = compact.Substring(prefix.Length + 14, 2);
        if (payload.Any(x => !Alphabet.Contains(x))) return false;
        // FixedTimeEquals compares both two-byte arrays without stopping at the first difference.
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(checksum), System.Text.Encoding.ASCII.GetBytes(Checksum(prefix, payload)))) return false;
        key = new ProductLicenseKey(Format(prefix, compact[prefix.Length..]));
        return true;
    }

    /// <summary>
    /// Returns the 20-character key without hyphens and throws instead of returning false on bad
    /// input.
    /// </summary>
    public static string Normalize(string input, string prefix) => TryParse(input, prefix, out var key) ? key.Value.Replace("-", "", StringComparison.Ordinal) : throw new FormatException("Malformed license key.");

    private static void ValidatePrefix(string prefix)
    {
        if (prefix.Length != 4 || prefix.Any(c => c is < 'A' or > 'Z')) throw new ArgumentException("Key prefix must contain four uppercase ASCII letters.", nameof(prefix));
    }

    private static string Checksum(string prefix, string body)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(prefix + body));
        // Each checksum symbol is one of the first two hash bytes mod 32, so one random mistyped
        // key passes with odds of about 1 in 1024.
        return string.Concat(Alphabet[hash[0] % Alphabet.Length], Alphabet[hash[1] % Alphabet.Length]);
    }

    private static string Format(string prefix, string suffix)
    {
        var data = prefix + suffix;
        // Expects at least 20 characters; prefix "ABCD" gives "ABCD-xxxx-xxxx-xxxx-xxxx".
        return $"{data[..4]}-{data[4..8]}-{data[8..12]}-{data[12..16]}-{data[16..20]}";
    }

    public override string ToString() => Value;
}

public sealed record ActivationRequest(string LicenseKey, string ProductId, int MajorVersion, Guid DeviceId, string ApplicationVersion, string? CustomerEmail = null);
