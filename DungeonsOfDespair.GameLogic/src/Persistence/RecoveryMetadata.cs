/*
 * Reads save files from recovery slots and reduces each one to a RecoveryFile summary holding its
 * size, SHA-256 hex digest, optional character id, save time and whether it uses the DODSAVE2
 * container. Read hashes the whole file and can check that digest against the one embedded in an
 * archive filename. It then calls Payload to unwrap and verify the inner JSON before parsing it.
 * The listed parse and I/O failures come back as a RecoveryFile with Issue set instead of being
 * thrown.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DungeonsOfDespair.GameLogic.Persistence;

public sealed record RecoveryFile(
    string Name,
    int Slot,
    long Bytes,
    string Sha256,
    Guid? CharacterId,
    DateTimeOffset SavedUtc,
    bool Modern,
    string? Issue = null);

public sealed record StoragePlan(
    RecoveryFile[] Remove,
    RecoveryFile[] Preserve,
    int Characters,
    int Slots,
    long TotalBytes,
    DateTimeOffset? LastCleanupUtc)
{
    /// <summary>
    /// Counts only files in Remove, so files of 1,000 and 2,500 bytes there give 3,500 whatever
    /// Preserve holds.
    /// </summary>
    public long ReclaimableBytes => Remove.Sum(f => f.Bytes);
}

public sealed record CleanupResult(int Files, long Bytes, string Package);

public static class RecoveryMetadata
{
    /// <summary>Strict provenance; hashing/decoding do not trust the filename alone.</summary>
    public static readonly Regex ArchiveName = new("^slot-([1-5])\\.recovery-([A-Fa-f0-9]{64})\\.bak$", RegexOptions.CultureInvariant);

    public static RecoveryFile Read(string path, int slot, bool requireArchiveHash = true)
    {
        FileInfo info = new(path);
        string digest = "";
        try
        {
            // The 64 MiB cap is read from FileInfo before the whole file is loaded into memory.
            // For a missing file, Length throws FileNotFoundException, which the IOException
            // filter below catches.
            if (info.Length > 64 * 1024 * 1024) throw new InvalidDataException("Oversized file");
            byte[] data = File.ReadAllBytes(path);
            digest = Convert.ToHexString(SHA256.HashData(data));
            // Group 2 is the 64-hex-digit part of the name. It is compared case-insensitively
            // because ToHexString yields uppercase. With requireArchiveHash false, any filename
            // passes.
            if (requireArchiveHash && (!ArchiveName.IsMatch(info.Name) || !string.Equals(ArchiveName.Match(info.Name).Groups[2].Value, digest, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Archive filename/hash mismatch");
            bool modern = data.AsSpan().StartsWith("DODSAVE2"u8);
            byte[] payload = Payload(data);
            using JsonDocument document = JsonDocument.Parse(payload, new JsonDocumentOptions { MaxDepth = 32 });
            var root = document.RootElement;
            Guid? character = null;
            if (root.TryGetProperty("Adventurer", out var adventurer) && adventurer.ValueKind == JsonValueKind.Object &&
                adventurer.TryGetProperty("CharacterId", out var id) && id.ValueKind == JsonValueKind.String && Guid.TryParse(id.GetString(), out var guid))
                character = guid;
            // A missing or non-Guid CharacterId only leaves the id null. A missing SavedUtc throws
            // KeyNotFoundException, and a non-string or badly formatted one throws
            // InvalidOperationException or FormatException, all caught below.
            return new(info.Name, slot, data.Length, digest, character, root.GetProperty("SavedUtc").GetDateTimeOffset(), modern);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or InvalidOperationException or ArgumentException or KeyNotFoundException or FormatException)
        {
            // Failures still report the on-disk length, or 0 when the file is missing. The digest
            // stays empty if reading stopped before hashing. SavedUtc is default, and Issue holds
            // only the exception type name.
            return new(info.Name, slot, info.Exists ? info.Length : 0, digest, null, default, false, ex.GetType().Name);
        }
    }

    /// <summary>
    /// The save JSON inside a DODSAVE2 container or the older envelope, with its checksum checked;
    /// any fault throws InvalidDataException (or what decompression and JSON parsing throw).
    /// </summary>
    internal static byte[] Payload(byte[] data)
    {
        byte[] payload;
        // The container holds an 8-byte magic, then the expanded length at offset 8 and the gzip
        // length at offset 12, then the SHA-256 of the decompressed JSON at offset 16, with the
        // gzip data starting at 48.
        if (data.AsSpan().StartsWith("DODSAVE2"u8))
        {
            if (data.Length < 48) throw new InvalidDataException("Truncated container");
            int expandedLength = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(8));
            int payloadLength = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(12));
            // The declared gzip length must fill the rest of the file exactly, so a 1,048-byte
            // file needs payloadLength 1,000.
            if (expandedLength is <= 0 or > 128 * 1024 * 1024 || payloadLength != data.Length - 48)
                throw new InvalidDataException("Invalid lengths");
            using MemoryStream compressed = new(data, 48, payloadLength);
            using GZipStream compression = new(compressed, CompressionMode.Decompress);
            payload = new byte[expandedLength];
            // A short stream makes ReadExactly throw EndOfStreamException. The ReadByte check
            // after it rejects any output beyond the declared length.
            compression.ReadExactly(payload);
            if (compression.ReadByte() != -1 || !SHA256.HashData(payload).AsSpan().SequenceEqual(data.AsSpan(16, 32)))
                throw new InvalidDataException("Checksum mismatch");
        }
        else
        {
            SaveEnvelope envelope = JsonSerializer.Deserialize<SaveEnvelope>(data) ?? throw new InvalidDataException("Missing envelope");
            payload = Encoding.UTF8.GetBytes(envelope.Payload);
            // The legacy hex comparison is ordinal, so the envelope's Sha256 matches only in
            // uppercase.
            if (envelope.FormatVersion != 1 || payload.Length > 128 * 1024 * 1024 || Convert.ToHexString(SHA256.HashData(payload)) != envelope.Sha256)
                throw new InvalidDataException("Legacy checksum mismatch");
        }
        return payload;
    }
}
