using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace DungeonsOfDespair.GameLogic.Persistence;

/// <summary>
/// A zip of the files a cleanup removes or rewrites, with a manifest of where each came from, so
/// the cleanup can be undone by hand.
/// </summary>
public static class RollbackPackage
{
    private const string Manifest = "manifest.json";

    /// <summary>Writes a new package (never over an existing one) and reads it back before returning.</summary>
    public static void CreateAndVerify(string packagePath, string saveDir, IReadOnlyCollection<string> files)
    {
        var entries = new List<RollbackEntry>();
        using (var zip = ZipFile.Open(packagePath, ZipArchiveMode.Create))
        {
            foreach (string file in files)
            {
                byte[] bytes = File.ReadAllBytes(file);
                string entry = "files/" + Path.GetRelativePath(saveDir, file).Replace('\\', '/');
                using (var stream = zip.CreateEntry(entry).Open()) stream.Write(bytes);
                entries.Add(new(Path.GetFullPath(file), entry, bytes.Length, Convert.ToHexString(SHA256.HashData(bytes))));
            }
            using var manifest = zip.CreateEntry(Manifest).Open();
            JsonSerializer.Serialize(manifest, entries);
        }
        if (!Verify(packagePath).SequenceEqual(entries)) throw new IOException("Rollback package verification failed; nothing was removed.");
    }

    /// <summary>Every entry in the manifest must be present with its recorded length and SHA-256.</summary>
    public static IEnumerable<RollbackEntry> Verify(string packagePath)
    {
        using var zip = ZipFile.OpenRead(packagePath);
        RollbackEntry[] entries;
        using (var manifest = (zip.GetEntry(Manifest) ?? throw new IOException("Rollback package has no manifest.")).Open())
            entries = JsonSerializer.Deserialize<RollbackEntry[]>(manifest) ?? throw new IOException("Rollback package manifest is empty.");
        foreach (var entry in entries)
        {
            using var stream = (zip.GetEntry(entry.Entry) ?? throw new IOException("Rollback package is missing " + entry.Entry + ".")).Open();
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            if (copy.Length != entry.Bytes || Convert.ToHexString(SHA256.HashData(copy.ToArray())) != entry.Sha256)
                throw new IOException("Rollback package entry " + entry.Entry + " is damaged.");
        }
        return entries;
    }
}
