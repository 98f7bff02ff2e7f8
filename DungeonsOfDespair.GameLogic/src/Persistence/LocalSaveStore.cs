/*
 * Keeps five numbered save slots as files in one directory, each with a primary .json, a .bak
 * backup, a .tmp staging file, a .lock file and SHA-256-named recovery archives. Saves are written
 * to the staging file, flushed, read back and compared, then committed with File.Replace or
 * File.Move, and the committed bytes are checked once more. Reads go through a small in-memory
 * cache that is reused only when the file's bytes still match exactly. The gate monitor serialises
 * file work inside the process, while lock files opened with FileShare.None keep other handles
 * out. Maintenance trims recovery archives past RecoveryGenerations, and Cleanup deletes planned
 * files only after a rollback package covers them.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DungeonsOfDespair.GameLogic.Persistence;

/// <summary>
/// The directory is resolved to an absolute path once, and catalog is passed to every encode,
/// decode and fingerprint call.
/// </summary>
public sealed class LocalSaveStore(string directory, LootCatalog catalog)
{
    /// <summary>
    /// Kept absolute so that Cleanup's containment test compares full paths.
    /// </summary>
    public string DirectoryPath { get; } = Path.GetFullPath(directory);
    /// <summary>
    /// The number of newest eligible recovery archives per slot that maintenance keeps.
    /// </summary>
    public const int RecoveryGenerations = 5;
    private readonly object gate = new();
    /// <summary>
    /// Maps a file path to the exact bytes last read or committed and the payload built from them;
    /// the payload is reused only when the file on disk still has those exact bytes.
    /// </summary>
    private readonly Dictionary<string, (byte[] Primary, byte[] Snapshot)> verified = new();
    /// <summary>
    /// Insertion order used for oldest-first eviction; Invalidate keeps it in step with verified.
    /// </summary>
    private readonly Queue<string> cacheOrder = new();
    /// <summary>
    /// Sum of Primary plus Snapshot lengths over all cached entries.
    /// </summary>
    private long cacheBytes;
    /// <summary>
    /// The caller must have invalidated path first, because Dictionary.Add throws on an existing
    /// key. Limits are 10 entries and 32 MiB in total, and a single entry larger than 32 MiB is not
    /// cached. For example, with 9 entries holding 30 MiB and a 4 MiB addition, 30+4 &gt; 32, so
    /// the oldest entries are dropped until the new one fits.
    /// </summary>
    private void Cache(string path, byte[] bytes, SessionSave snapshot)
    {
        byte[] cached = SaveSnapshots.CachePayload(snapshot);
        long added = (long)bytes.Length + cached.Length;
        if (added > 32L * 1024 * 1024) return;
        while (cacheOrder.Count > 0 && (verified.Count >= 10 || cacheBytes + added > 32L * 1024 * 1024))
        {
            string oldest = cacheOrder.Dequeue();
            if (verified.Remove(oldest, out var oldEntry))
                cacheBytes -= (long)oldEntry.Primary.Length + oldEntry.Snapshot.Length;
        }
        verified.Add(path, (bytes, cached));
        cacheOrder.Enqueue(path);
        cacheBytes += added;
    }
    /// <summary>
    /// Queue has no keyed removal, so the queue is rebuilt without path. Otherwise a leftover key
    /// could later be dequeued and evict a fresher entry stored under the same path.
    /// </summary>
    private void Invalidate(string path)
    {
        if (verified.Remove(path, out var old)) cacheBytes -= (long)old.Primary.Length + old.Snapshot.Length;
        var survivors = cacheOrder.Where(key => key != path).ToArray();
        cacheOrder.Clear();
        foreach (string key in survivors) cacheOrder.Enqueue(key);
    }
    // Test seam after fsync and readback verification, immediately before the archive rotation and Replace.
    public Action? BeforeCommitForTesting { get; set; }
    /// <summary>
    /// Only slots 1 through 5 are valid, which matches the loops in PlanCore, Cleanup and Leases.
    /// For example, slot 3 with ".bak" gives slot-3.bak inside DirectoryPath.
    /// </summary>
    private string PathFor(int slot, string suffix = ".json")
    {
        if (slot is < 1 or > 5) throw new ArgumentOutOfRangeException(nameof(slot));
        return Path.Combine(DirectoryPath, $"slot-{slot}{suffix}");
    }

    /// <summary>
    /// FileShare.Delete lets other handles delete or rename the file during the read. The 64 MiB
    /// check runs before allocation and also keeps the int cast in range.
    /// </summary>
    private static byte[] ReadBytes(string path)
    {
        using var scope = SaveTimings.Measure("file-read", 1);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        if (stream.Length > 64L * 1024 * 1024) throw new SaveValidationException("Save exceeds the 64 MiB storage limit.");
        var bytes = new byte[(int)stream.Length];
        // If the file shrinks mid-read, ReadExactly throws EndOfStreamException, an IOException,
        // which TryRead reports as unreadable.
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// On any failure the cached entry is dropped before rethrowing, so a broken file is never
    /// served from the cache.
    /// </summary>
    private SessionSave Read(string path)
    {
        try
        {
            var bytes = ReadBytes(path);
            // The whole byte content must match, so any external edit to the file forces a full
            // decode.
            if (verified.TryGetValue(path, out var cached) && bytes.AsSpan().SequenceEqual(cached.Primary))
            {
                using var useScope = SaveTimings.Measure("verified-cache-clone", 0);
                return SaveSnapshots.CloneCachePayload(cached.Snapshot);
            }
            Invalidate(path);
            var snapshot = SaveSnapshots.Decode(bytes, catalog);
            Cache(path, bytes, snapshot); return snapshot;
        }
        catch
        {
            Invalidate(path);
            throw;
        }
    }

    /// <summary>
    /// Only I/O, access and validation failures become false; any other exception still propagates.
    /// error is empty on success.
    /// </summary>
    private bool TryRead(string path, out SessionSave save, out string error)
    {
        try { save = Read(path); error = ""; return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SaveValidationException)
        { save = null!; error = ex.Message; return false; }
    }

    /// <summary>
    /// The backup is always probed first so that BackupReadable is reported even when the primary
    /// loads. The result is Valid, Recovery available, Invalid or Empty. Token is the same
    /// fingerprint that SaveCore later compares with permit.ExpectedDestination.
    /// </summary>
    public SlotInfo Inspect(int slot)
    {
        lock (gate)
        {
            using var scope = SaveTimings.Measure("slot-inspect", 2);
            string backupPath = PathFor(slot, ".bak");
            string primaryPath = PathFor(slot, ".json");
            bool backupReadable = TryRead(backupPath, out var backup, out string _);
            if (TryRead(primaryPath, out var primary, out string error))
                return new SlotInfo(slot, "Valid", primary, backupReadable, "Ready to load")
                       { Token = WorldSession.SnapshotFingerprint(primary, catalog) };
            if (backupReadable)
                return new SlotInfo(slot, "Recovery available", backup, true,
                    "Primary unavailable: " + error + " Load backup explicitly; primary will remain untouched.");
            // The slot counts as Invalid if either file exists but neither could be read. In that
            // case the message shown is the primary's read error.
            bool exists = File.Exists(primaryPath) || File.Exists(backupPath);
            return new SlotInfo(slot, exists ? "Invalid" : "Empty", null, false,
                exists ? error : "No saved character");
        }
    }

    /// <summary>
    /// Unlike Inspect, read failures throw. With backup set to true, only the .bak file is read,
    /// and the primary is left as it is.
    /// </summary>
    public SessionSave Load(int slot, bool backup = false)
    {
        lock (gate)
        {
            return Read(PathFor(slot, backup ? ".bak" : ".json"));
        }
    }

    /// <summary>
    /// The commit runs under the gate and releases the slot lock file before maintenance takes all
    /// five leases. Maintenance errors are swallowed, so a save that was committed is never
    /// reported as failed.
    /// </summary>
    public void Save(int slot, SessionSave snapshot, bool overwriteConfirmed = false, bool allowInvalidOverwrite = true,
        SavePermit? permit = null)
    {
        string? archive = SaveCore(slot, snapshot, overwriteConfirmed, allowInvalidOverwrite, permit);
        MaintainAfterSave(slot, snapshot, archive);
    }

    /// <summary>
    /// Checks run in order: overwrite confirmation, the permit's destination token, the identity
    /// policy, the invalid-primary guard, and then staleness. Only after all of them pass is any
    /// file written. Returns the recovery archive path, or null if none was made.
    /// </summary>
    private string? SaveCore(int slot, SessionSave snapshot, bool overwriteConfirmed, bool allowInvalidOverwrite,
        SavePermit? permit)
    {
        lock (gate)
        {
            string? archive = null;
            using var scope = SaveTimings.Measure("store-save", 0);
            // Encoding happens before any disk access, so an encoding failure leaves the slot
            // untouched.
            byte[] expected = SaveSnapshots.Encode(snapshot, catalog);
            Directory.CreateDirectory(DirectoryPath);
            // This handle is held until the method returns; a second opener of the same slot lock
            // gets an IOException.
            using var lockFile = new FileStream(PathFor(slot, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            string path = PathFor(slot, ".json");
            string backup = PathFor(slot, ".bak");
            string tmp = PathFor(slot, ".tmp");
            bool exists = File.Exists(path) || File.Exists(backup);
            if (exists && !overwriteConfirmed) throw new InvalidOperationException("Confirm before overwriting this slot.");
            bool readable = TryRead(path, out var current, out string _);
            // Tokens are the primary's fingerprint, "invalid" or "empty". For example, a slot
            // reviewed while empty that another writer fills in the meantime now yields a
            // fingerprint that is not "empty", so the save stops before writing.
            if (permit is not null && permit.ExpectedDestination !=
                (readable ? WorldSession.SnapshotFingerprint(current, catalog) : exists ? "invalid" : "empty"))
                throw new InvalidOperationException("Destination changed since it was reviewed or loaded. Nothing was replaced; review the slot again.");
            // The identity policy is applied only when a permit was given and the current primary
            // decodes.
            if (readable && permit is not null) SaveIdentityPolicy.Validate(snapshot, current, permit.LegacyConfirmed);
            if (File.Exists(path) && !readable && !allowInvalidOverwrite)
                throw new InvalidOperationException("Primary save is invalid or unsupported. Autosave stopped; use F5 to inspect it and explicitly choose a slot.");
            // A snapshot with an equal timestamp is still allowed; only a strictly newer save on
            // disk blocks the write.
            if (readable && current.SavedUtc > snapshot.SavedUtc)
                throw new InvalidOperationException("A newer save already exists. This stale snapshot was not written.");
            // The finally block below removes the staging file on every path. Any failure before
            // File.Replace leaves the primary and backup as they were.
            try
            {
                // WriteThrough plus Flush(true) push the bytes to the device before they are read
                // back.
                using (var out_ = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                using (SaveTimings.Measure("write-flush", 1))
                { out_.Write(expected); out_.Flush(true); }
                // Reading back catches truncated or altered staging data before the primary is
                // touched.
                using (SaveTimings.Measure("temporary-integrity", 1))
                    if (!ReadBytes(tmp).AsSpan().SequenceEqual(expected)) throw new IOException("Temporary save verification failed; primary was not replaced.");
                BeforeCommitForTesting?.Invoke();
                if (File.Exists(path))
                {
                    // The current .bak is about to be overwritten by Replace, so it is first
                    // copied to an archive named by its SHA-256. Identical backups therefore share
                    // one archive file, and an existing one is reused.
                    if (readable && File.Exists(backup))
                    {
                        using var generation = SaveTimings.Measure("archive-rotation", 0);
                        byte[] oldBytes = ReadBytes(backup);
                        string oldHash = Convert.ToHexString(SHA256.HashData(oldBytes));
                        string recovery = Path.Combine(DirectoryPath, $"slot-{slot}.recovery-{oldHash}.bak");
                        if (!File.Exists(recovery))
                        {
                            // The archive is staged, verified and then moved into place, so a
                            // half-written archive never carries the final name.
                            string recordTmp = recovery + ".tmp";
                            try
                            {
                                using (var record = new FileStream(recordTmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                                { record.Write(oldBytes); record.Flush(true); }
                                if (!ReadBytes(recordTmp).SequenceEqual(oldBytes)) throw new IOException("Recovery archive verification failed; primary was not replaced.");
                                File.Move(recordTmp, recovery);
                            }
                            finally { if (File.Exists(recordTmp)) File.Delete(recordTmp); }
                        }
                        // This check runs even for a pre-existing archive, because a matching name
                        // alone does not prove matching content.
                        if (!ReadBytes(recovery).SequenceEqual(oldBytes)) throw new IOException("Recovery archive verification failed; primary was not replaced.");
                        archive = recovery;
                    }
                    // When the primary is readable it becomes the new .bak. When it is unreadable,
                    // the null backup name discards it and the older .bak stays as it is.
                    using (SaveTimings.Measure("transactional-replace", 2))
                        File.Replace(tmp, path, readable ? backup : null);
                }
                else File.Move(tmp, path);
                // The committed file is compared with the encoded bytes through their hashes, and
                // a mismatch throws even though the file was already replaced.
                byte[] committed = ReadBytes(path);
                if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(committed), SHA256.HashData(expected)))
                    throw new IOException("Committed save verification failed. Success was not reported.");
                // Invalidate must come first because Cache uses Dictionary.Add.
                Invalidate(path);
                Cache(path, committed, snapshot);
                RegisterArchive(slot, archive);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
            return archive;
        }
    }

    /// <summary>Explicitly deletes every primary/backup/temporary file in the selected slot.</summary>
    public void Delete(int slot, bool confirmed)
    {
        // Confirmation is checked before taking any lock.
        if (!confirmed) throw new InvalidOperationException("Confirm deletion of this character and its recovery backup.");
        lock (gate)
        {
            Directory.CreateDirectory(DirectoryPath);
            using var lockFile = new FileStream(PathFor(slot, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // Recovery archives, the retention index and the .lock file are not removed here. The
            // directory is created first, so a missing file does not make File.Delete throw.
            foreach (string suffix in new[] { ".json", ".bak", ".tmp" })
            {
                string path = PathFor(slot, suffix);
                File.Delete(path);
                Invalidate(path);
            }
        }
    }

    // ---- BACKUP/SAVE MAINTENANCE ----
    private string IndexPath(int slot) => PathFor(slot, ".retention.json");
    /// <summary>
    /// Holds the time of the last maintenance that deleted files, serialized as JSON.
    /// </summary>
    private string StampPath => Path.Combine(DirectoryPath, "maintenance.json");
    /// <summary>
    /// The first readable file among the primary and then the backup becomes the anchor, even when
    /// it is not modern. The result is true only if that same file's bytes start with the DODSAVE2
    /// marker.
    /// </summary>
    private bool VerifiedModern(int slot, out SessionSave? snapshot)
    {
        snapshot = null;
        foreach (string suffix in new[] { ".json", ".bak" })
        {
            string path = PathFor(slot, suffix);
            if (TryRead(path, out var save, out _))
            {
                snapshot = save;
                return ReadBytes(path).AsSpan().StartsWith("DODSAVE2"u8);
            }
        }
        return false;
    }
    /// <summary>
    /// Callers hold the gate and Leases. Files that fail the eligibility checks are only ever
    /// preserved. Older archives are marked for removal only when at least one of the newest kept
    /// generations actually decodes. For example, with 7 eligible archives where one of the first 5
    /// is readable, the last 2 are removed.
    /// </summary>
    private StoragePlan PlanCore()
    {
        var remove = new List<RecoveryFile>(); var preserve = new List<RecoveryFile>();
        var ids = new HashSet<Guid>(); int slots = 0;
        // Recovery archives belong to the slot identified by their leading filename.
        string[] archives = Directory.GetFiles(DirectoryPath, "slot-*.recovery-*.bak");
        for (int slot = 1; slot <= 5; slot++)
        {
            bool modern = VerifiedModern(slot, out var anchor);
            if (anchor is not null)
            {
                slots++;
                if (anchor.Adventurer?.CharacterId is { } id) ids.Add(id);
            }
            var ring = archives.Where(p => Path.GetFileName(p).StartsWith($"slot-{slot}.", StringComparison.Ordinal))
                .Select(p => RecoveryMetadata.Read(p, slot, true)).ToArray();
            // An archive is eligible only if it has no metadata issue, the slot is modern, it has
            // the anchor's character id and it is not newer than the anchor.
            var ordered = ring.Where(f => f.Issue == null && modern && anchor?.Adventurer?.CharacterId is { } owner &&
                                          f.CharacterId == owner && f.SavedUtc <= anchor.SavedUtc)
                .OrderByDescending(f => f.SavedUtc).ThenBy(f => f.Name, StringComparer.Ordinal).ToArray();
            var superseded = ordered.Take(RecoveryGenerations).Any(IsReadable)
                ? ordered.Skip(RecoveryGenerations).ToArray()
                : Array.Empty<RecoveryFile>();
            remove.AddRange(superseded);
            // Everything else in the ring is preserved, including archives of other characters and
            // archives with issues.
            preserve.AddRange(ring.Except(superseded));
            // Only the slot's own staging file and recovery staging names are considered. Such a
            // file is removed only if it is older than one day, the slot is modern, and it either
            // has a metadata issue or belongs to the anchor's character and is not newer.
            foreach (string path in Directory.GetFiles(DirectoryPath, $"slot-{slot}*.tmp"))
            {
                string name = Path.GetFileName(path);
                if (name != $"slot-{slot}.tmp" && !System.Text.RegularExpressions.Regex.IsMatch(name, @"^slot-[1-5]\.recovery-[A-Fa-f0-9]{64}\.bak\.tmp$"))
                    continue; // unrecognized temp names are left untouched
                var f = RecoveryMetadata.Read(path, slot, false);
                bool stale = File.GetLastWriteTimeUtc(path) < DateTime.UtcNow.AddDays(-1) && modern && anchor != null &&
                             (f.Issue != null ||
                              (f.CharacterId is { } owner && owner == anchor.Adventurer?.CharacterId && f.SavedUtc <= anchor.SavedUtc));
                if (stale) remove.Add(f); else preserve.Add(f);
            }
        }
        // The stamp stays null when the file is missing or does not parse.
        DateTimeOffset? stamp = null;
        try { stamp = JsonSerializer.Deserialize<DateTimeOffset>(File.ReadAllText(StampPath)); }
        catch (Exception ex) when (ex is IOException or JsonException) { }
        // Counts distinct character ids across anchored slots and sums the sizes of all top-level
        // files in the directory.
        return new StoragePlan(remove.ToArray(), preserve.ToArray(), ids.Count, slots,
            Directory.GetFiles(DirectoryPath).Sum(p => new FileInfo(p).Length), stamp);
    }
    /// <summary>
    /// Leases lock every slot while the plan is built, so the plan reflects one consistent state,
    /// and it throws if any slot is busy elsewhere.
    /// </summary>
    public StoragePlan PreviewMaintenance()
    {
        lock (gate)
        {
            Directory.CreateDirectory(DirectoryPath);
            using var leases = new Leases(DirectoryPath);
            return PlanCore();
        }
    }
    public CleanupResult Cleanup(StoragePlan reviewed, string packagePath, bool useVerifiedExistingPackage = false)
    {
        string full = Path.GetFullPath(packagePath);
        // The trailing separator keeps sibling folders from matching, and the comparison ignores
        // case. For example, with storage at /data/saves, a package in /data/saves-rollback is
        // accepted, but one in /data/saves/pkg is rejected.
        if (full.StartsWith(DirectoryPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Rollback package must be outside save storage.");
        lock (gate)
        {
            Directory.CreateDirectory(DirectoryPath);
            using var leases = new Leases(DirectoryPath);
            var current = PlanCore();
            // Compares name and hash pairs sorted by name, so a difference only in listing order
            // still passes. Any other change since the preview aborts before anything is deleted.
            if (!current.Remove.Select(f => (f.Name, f.Sha256)).OrderBy(x => x.Name).SequenceEqual(
                    reviewed.Remove.Select(f => (f.Name, f.Sha256)).OrderBy(x => x.Name)))
                throw new IOException("Storage changed since preview; review again.");
            var paths = current.Remove.Select(f => Path.Combine(DirectoryPath, f.Name)).ToList();
            // Existing retention indexes and the stamp are packaged as well, because they are
            // rewritten below.
            foreach (string path in Enumerable.Range(1, 5).Select(IndexPath).Append(StampPath))
                if (File.Exists(path)) paths.Add(path);
            if (!useVerifiedExistingPackage) RollbackPackage.CreateAndVerify(packagePath, DirectoryPath, paths);
            else
            {
                // Each path must appear exactly once in the existing package, with the same size
                // and SHA-256. Duplicate entries make SingleOrDefault throw.
                var existingEntries = RollbackPackage.Verify(packagePath);
                foreach (string path in paths)
                {
                    string key = Path.GetFullPath(path);
                    var witness = existingEntries.SingleOrDefault(e => string.Equals(e.OriginalPath, key, StringComparison.OrdinalIgnoreCase));
                    string expectedHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
                    if (witness is null || witness.Bytes != new FileInfo(path).Length || witness.Sha256 != expectedHash)
                        throw new IOException("Existing rollback does not cover current cleanup files.");
                }
            }
            // Each file is hashed again right before deletion. A throw partway through leaves the
            // earlier deletions done, but all of them are covered by the package.
            foreach (var file in current.Remove)
            {
                string path = Path.Combine(DirectoryPath, file.Name);
                if (Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))) != file.Sha256)
                    throw new IOException("File changed after backup; cleanup stopped.");
                File.Delete(path); Invalidate(path);
            }
            // Each index is rebuilt from the preserved, issue-free archives owned by the slot's
            // current character, keeping the newest RecoveryGenerations of them.
            for (int slot = 1; slot <= 5; slot++)
            {
                VerifiedModern(slot, out var anchor);
                var indexed = current.Preserve.Where(f => f.Slot == slot && f.Issue == null &&
                    anchor?.Adventurer?.CharacterId is { } owner && f.CharacterId == owner &&
                    RecoveryMetadata.ArchiveName.IsMatch(f.Name))
                    .OrderByDescending(f => f.SavedUtc).Take(RecoveryGenerations).Select(f => f.Name).ToArray();
                WriteIndex(slot, indexed);
            }
            AtomicText(StampPath, JsonSerializer.Serialize(DateTimeOffset.UtcNow));
            return new CleanupResult(current.Remove.Length, current.ReclaimableBytes, Path.GetFullPath(packagePath));
        }
    }

    /// <summary>
    /// The text is written to a .writing file and then moved over the target, so readers see either
    /// the old or the new whole file.
    /// </summary>
    private static void AtomicText(string path, string text)
    {
        string tmp = path + ".writing";
        try { File.WriteAllText(tmp, text); File.Move(tmp, path, true); }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }

    private void WriteIndex(int slot, IEnumerable<string> names) =>
        AtomicText(IndexPath(slot), JsonSerializer.Serialize(names.Distinct().ToArray()));

    /// <summary>
    /// Drops malformed names and other slots' names from the index, then adds the new archive. A
    /// failure leaves the old index, and MaintainAfterSave rewrites it anyway.
    /// </summary>
    private void RegisterArchive(int slot, string? archive)
    {
        if (archive is null) return;
        try
        {
            string[] current = [];
            try { current = JsonSerializer.Deserialize<string[]>(File.ReadAllText(IndexPath(slot))) ?? []; }
            catch (Exception ex) when (ex is IOException or JsonException) { }
            WriteIndex(slot, current.Where(n => n != null && RecoveryMetadata.ArchiveName.IsMatch(n) &&
                                                n.StartsWith($"slot-{slot}.", StringComparison.Ordinal)).Append(Path.GetFileName(archive)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { }
    }

    /// <summary>
    /// Runs only when a save produced an archive. The index is filtered to names that still exist.
    /// If the slot has no modern anchor with a character id, only the filtered index is written.
    /// Otherwise, for example, 5 kept archives plus a new one give 6 candidates, so the oldest is
    /// deleted and the stamp is updated.
    /// </summary>
    private void MaintainAfterSave(int slot, SessionSave saved, string? archive)
    {
        if (archive is null) return;
        try
        {
            lock (gate)
            {
                using var leases = new Leases(DirectoryPath);
                var current = new List<string>();
                try { current.AddRange(JsonSerializer.Deserialize<string[]>(File.ReadAllText(IndexPath(slot))) ?? []); }
                catch (Exception ex) when (ex is IOException or JsonException) { }
                current.Add(Path.GetFileName(archive));
                current = current.Where(n => n != null && RecoveryMetadata.ArchiveName.IsMatch(n) &&
                                             n.StartsWith($"slot-{slot}.", StringComparison.Ordinal)).Distinct()
                    .Where(n => File.Exists(Path.Combine(DirectoryPath, n))).ToList();
                var metadata = current.Select(n => RecoveryMetadata.Read(Path.Combine(DirectoryPath, n), slot, true)).ToArray();
                if (!VerifiedModern(slot, out var anchor) || anchor?.Adventurer?.CharacterId is not { } id)
                { WriteIndex(slot, current); return; }
                var candidates = metadata
                    .Where(f => f.Issue == null && f.CharacterId == id && f.SavedUtc <= anchor.SavedUtc)
                    .OrderByDescending(f => f.SavedUtc).ThenBy(f => f.Name, StringComparer.Ordinal).ToArray();
                if (candidates.Length > RecoveryGenerations)
                {
                    foreach (var old in candidates.Skip(RecoveryGenerations))
                    {
                        File.Delete(Path.Combine(DirectoryPath, old.Name)); Invalidate(Path.Combine(DirectoryPath, old.Name));
                        current.Remove(old.Name);
                    }
                    AtomicText(StampPath, JsonSerializer.Serialize(DateTimeOffset.UtcNow));
                }
                // The index ends up with only the kept candidates; names that belong to other
                // characters are dropped from it.
                WriteIndex(slot, candidates.Take(RecoveryGenerations).Select(f => f.Name));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or SaveValidationException)
        { }
    }

    /// <summary>
    /// Decodes the archive as a full save, which also caches it under its path.
    /// </summary>
    private bool IsReadable(RecoveryFile f)
    {
        return TryRead(Path.Combine(DirectoryPath, f.Name), out _, out _);
    }

    /// <summary>
    /// Exclusive handles on all five slot lock files. If opening any of them fails, the ones
    /// already opened are released before rethrowing.
    /// </summary>
    private sealed class Leases : IDisposable
    {
        private readonly List<FileStream> streams = new();

        public Leases(string directory)
        {
            try
            {
                for (int slot = 1; slot <= 5; slot++)
                    streams.Add(new FileStream(Path.Combine(directory, $"slot-{slot}.lock"), FileMode.OpenOrCreate,
                        FileAccess.ReadWrite, FileShare.None));
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            foreach (var stream in streams) stream.Dispose();
        }
    }
}
