/*
 * Exercises LocalSaveStore and SaveSnapshots on a temporary folder. The tests cover a world round
 * trip, recovery from a damaged primary through its backup, deleting a slot, the free-edition move
 * of a deep save, the guards on each slot write, archive rotation, and decoding both file formats.
 * The Save helper keeps the coordinator's order: build a PreparedSessionSave, write it with a
 * SavePermit holding the token just read from Inspect, then acknowledge. A write is checked
 * against that token, the stored character, the save time and the overwrite flag, and any mismatch
 * throws InvalidOperationException. Load restores a slot for play with every boolean option set to
 * true.
 */
using DungeonsOfDespair.GameLogic;
using DungeonsOfDespair.GameLogic.Persistence;
using Xunit;

namespace DungeonsOfDespair.Tests;

public sealed class SaveTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("dod-saves-").FullName;
    /// <summary>
    /// Shared with TestWorld so that encoding and decoding use the same loot definitions.
    /// </summary>
    private static LootCatalog Catalog => TestWorld.Catalog;

    public void Dispose() => Directory.Delete(folder, true);

    // As SaveCoordinator.RunSave: inspect, capture, write with a permit for the reviewed token, acknowledge.
    private SessionSave Save(LocalSaveStore store, WorldSession world, int slot, bool overwrite, bool legacyConfirmed = false)
    {
        var prepared = new PreparedSessionSave(world, Catalog);
        // The permit carries the slot's token as read at this moment, so the helper never trips
        // the stale-permit guard tested further down.
        prepared.Write(store, slot, overwrite, false, new SavePermit(store.Inspect(slot).Token, legacyConfirmed));
        prepared.Acknowledge();
        return prepared.Snapshot;
    }

    private WorldSession Load(LocalSaveStore store, int slot, bool backup = false) =>
        SaveSnapshots.RestoreForPlay(store.Load(slot, backup), Catalog, true, true, true, true, true, true, true, true);

    /// <summary>
    /// Flattens the creatures of every floor, ordered by floor id, into (floor, species, position,
    /// HP) tuples so that two worlds compare by value.
    /// </summary>
    private static object[] Creatures(WorldSession w) =>
        w.Floors.OrderBy(f => f.Key).SelectMany(f => f.Value.Creatures.Select(c => (object)(f.Key, c.Definition.Id, c.Position, c.CurrentHitpoints))).ToArray();

    /// <summary>
    /// Inventory as (id, quantity, durability) tuples; durability is null for stacks that are not
    /// equipment.
    /// </summary>
    private static object[] Items(WorldSession w) =>
        w.Player.Inventory.Stacks.Select(s => (object)(s.Definition.Id, s.Quantity, s.Equipment?.Durability)).ToArray();

    // A small identified world: the surface and Level 2.
    private WorldSession SmallWorld(uint seed)
    {
        // One seed drives character creation and the session, while the loot generator gets its
        // own stream from seed + 1.
        var random = new SeededRandom(seed);
        var player = new CharacterCreation(random).Accept(TestDungeon.Spawn, null, true);
        var world = new WorldSession(player, random, new TableLootGenerator(Catalog, new SeededRandom(seed + 1), true), null, new EconomyRules(null));
        // InitializeAdventurer gives the character the identity that the slot guards compare,
        // which is why seeds 5 and 6 count as different characters below.
        world.Player.InitializeAdventurer(true);
        return world;
    }

    [Fact]
    public void SavedWorldLoadsBackOnTheSameFloorPositionInventoryAndCreatures()
    {
        var store = new LocalSaveStore(folder, Catalog);
        var world = TestWorld.Create();
        var saved = Save(store, world, 1, false);

        var loaded = Load(store, 1);

        Assert.Equal(world.CurrentFloor, loaded.CurrentFloor);
        Assert.Equal(world.Player.State, loaded.Player.State);
        Assert.Equal(world.Floors.Count, loaded.Floors.Count);
        Assert.Equal(Items(world), Items(loaded));
        Assert.Equal(Creatures(world), Creatures(loaded));
        // The coordinator binds this token and later compares it with the slot's.
        Assert.Equal(WorldSession.SnapshotFingerprint(saved, Catalog), store.Inspect(1).Token);
    }

    [Fact]
    public void DamagedSlotIsRefusedAndItsBackupLoads()
    {
        var store = new LocalSaveStore(folder, Catalog);
        var world = TestWorld.Create();
        Save(store, world, 1, false);
        // The second write, an overwrite, gives slot 1 a backup holding the first save.
        Save(store, world, 1, true, legacyConfirmed: true);
        string primary = Path.Combine(folder, "slot-1.json");
        byte[] bytes = File.ReadAllBytes(primary);
        // Flipping every bit of the middle byte damages the file without changing its length.
        bytes[bytes.Length / 2] ^= 0xFF;
        File.WriteAllBytes(primary, bytes);

        // Inspect reports the damage as recoverable instead of throwing, while loading the primary
        // throws SaveValidationException.
        Assert.Equal("Recovery available", store.Inspect(1).Status);
        Assert.Throws<SaveValidationException>(() => store.Load(1));
        Assert.Equal(world.Player.State, Load(store, 1, backup: true).Player.State);
    }

    [Fact]
    public void DeletedSlotListsAsEmpty()
    {
        var store = new LocalSaveStore(folder, Catalog);
        Save(store, SmallWorld(3), 2, false);

        store.Delete(2, true);

        var slot = store.Inspect(2);
        Assert.Equal("Empty", slot.Status);
        // An empty slot's token is the literal "empty", the same value the permits use when
        // writing into a fresh slot.
        Assert.Equal("empty", slot.Token);
    }

    [Fact]
    public void FreeEditionMovesADeepSaveToLevelTenAndKeepsTheOriginal()
    {
        var store = new LocalSaveStore(folder, Catalog);
        var snapshot = SaveSnapshots.Capture(TestWorld.Create(), Catalog);
        // Floor 12 lies beyond the free edition; the player is placed on the first open '.' cell
        // without a creature, scanning rows from top to bottom and each row from left to right.
        var floor = snapshot.Floors.Single(f => f.Id == 12);
        var creatures = floor.Creatures.Select(c => c.Position).ToHashSet();
        var spot = Enumerable.Range(0, floor.Rows.Length).SelectMany(y => Enumerable.Range(0, floor.Rows[y].Length).Select(x => new GridPosition(x, y)))
            .First(p => floor.Rows[p.Y][p.X] == '.' && !creatures.Contains(p));
        // Record copies change three things: the current floor, the player's pose facing north on
        // that cell, and floor 12 added to the visited elevators.
        var deep = snapshot with
        {
            CurrentFloor = 12,
            Player = snapshot.Player with { Pose = new PlayerState(spot, CardinalDirection.North) },
            Elevators = snapshot.Elevators! with { Visited = [.. snapshot.Elevators.Visited, 12] }
        };
        // Written directly through the store into empty slot 1, without overwrite.
        store.Save(1, deep, false, true, new SavePermit("empty"));

        var loaded = Load(store, 1);
        // ApplyEditionBoundary returns true when it moves the player; here it moves the player to
        // floor 10 and sets EditionRelocated.
        Assert.True(loaded.ApplyEditionBoundary());

        Assert.Equal(10, loaded.CurrentFloor);
        Assert.True(loaded.EditionRelocated);
        Save(store, loaded, 2, false);
        // Slot 1 still holds the floor 12 save and slot 2 the relocated one, so the move never
        // replaces the original file.
        Assert.Equal(12, store.Inspect(1).Save!.CurrentFloor);
        Assert.Equal(10, store.Inspect(2).Save!.CurrentFloor);
    }

    [Fact]
    public void SlotWritesAreBoundToTheReviewedTokenAndCharacter()
    {
        var store = new LocalSaveStore(folder, Catalog);
        var mine = SmallWorld(5);
        // The token of the slot while it is still empty, read before the first write and therefore
        // stale after it.
        string before = store.Inspect(1).Token;
        Save(store, mine, 1, false);
        var current = SaveSnapshots.Capture(mine, Catalog);

        // A permit reviewed before the last write is stale.
        var stale = Assert.Throws<InvalidOperationException>(() => store.Save(1, current, true, true, new SavePermit(before)));
        Assert.Contains("Destination changed", stale.Message);
        // Another identified character never replaces this one.
        var other = SaveSnapshots.Capture(SmallWorld(6), Catalog);
        Assert.Throws<InvalidOperationException>(() => store.Save(1, other, true, true, new SavePermit(store.Inspect(1).Token)));
        // A snapshot older than the save on disk is not written.
        var older = current with { SavedUtc = current.SavedUtc.AddDays(-1) };
        // A SavedUtc one day earlier makes the snapshot older than the file, and the store refuses
        // it even with a fresh permit and overwrite set.
        Assert.Contains("newer save", Assert.Throws<InvalidOperationException>(() => store.Save(1, older, true, true, new SavePermit(store.Inspect(1).Token))).Message);
        // Occupied slots need the overwrite confirmation.
        Assert.Throws<InvalidOperationException>(() => store.Save(1, current, false, true, new SavePermit(store.Inspect(1).Token)));
    }

    [Fact]
    public void UnidentifiedSavesReplaceEachOtherOnlyWithLegacyConfirmation()
    {
        var store = new LocalSaveStore(folder, Catalog);
        var world = SmallWorld(8);
        // Setting Adventurer to null gives a save with no character identity.
        var legacy = SaveSnapshots.Capture(world, Catalog) with { Adventurer = null! };
        store.Save(1, legacy, false, true, new SavePermit("empty"));
        // One second later, so the save-time guard passes.
        var next = legacy with { SavedUtc = legacy.SavedUtc.AddSeconds(1) };

        // Without the legacy flag as the permit's second argument, the replacement is refused;
        // with it the write succeeds and the newer SavedUtc is stored.
        Assert.Throws<InvalidOperationException>(() => store.Save(1, next, true, true, new SavePermit(store.Inspect(1).Token)));
        store.Save(1, next, true, true, new SavePermit(store.Inspect(1).Token, true));
        Assert.Equal(next.SavedUtc, store.Inspect(1).Save!.SavedUtc);
    }

    [Fact]
    public void RecoveryArchivesKeepTheFiveNewestGenerations()
    {
        var store = new LocalSaveStore(folder, Catalog);
        var world = SmallWorld(9);
        // The first write has no primary and the second no backup to archive; each later one archives one.
        for (int i = 0; i < 8; i++) Save(store, world, 1, i > 0);

        // By that count eight writes archive six generations, yet only RecoveryGenerations files
        // remain, so the oldest archive is pruned.
        var archives = Directory.GetFiles(folder, "slot-1.recovery-*.bak");
        Assert.Equal(LocalSaveStore.RecoveryGenerations, archives.Length);
        // Each archive's recovery metadata reads back with no issue.
        Assert.All(archives, a => Assert.Null(RecoveryMetadata.Read(a, 1).Issue));
        // The storage summary finds one character in one slot and nothing left to reclaim.
        var plan = store.PreviewMaintenance();
        Assert.Equal((1, 1, 0), (plan.Characters, plan.Slots, plan.Remove.Length));
    }

    [Fact]
    public void SaveFilesFromEveryFormatDecodeAndDamageIsAValidationError()
    {
        var save = SaveSnapshots.Capture(SmallWorld(10), Catalog);
        // The modern bytes come from Encode; the legacy file is built by hand as a version-1
        // SaveEnvelope holding the JSON payload and its uppercase hex SHA-256.
        byte[] modern = SaveSnapshots.Encode(save, Catalog);
        string payload = System.Text.Encoding.UTF8.GetString(SaveSnapshots.CachePayload(save));
        var envelope = new SaveEnvelope(1, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(payload))), payload);
        byte[] legacy = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(envelope);

        // Equal fingerprints show that both formats decode to the same save.
        Assert.Equal(SaveSnapshots.Fingerprint(save), SaveSnapshots.Fingerprint(SaveSnapshots.Decode(modern, Catalog)));
        Assert.Equal(SaveSnapshots.Fingerprint(save), SaveSnapshots.Fingerprint(SaveSnapshots.Decode(legacy, Catalog)));
        string file = Path.Combine(folder, "slot-1.json");
        File.WriteAllBytes(file, modern);
        // RecoveryMetadata reads the character id straight from a modern file that is named like a
        // slot primary.
        Assert.Equal(save.Adventurer.CharacterId, RecoveryMetadata.Read(file, 1, false).CharacterId);
        // Three damaged inputs, each expected to throw SaveValidationException: the first 60 bytes
        // of a modern file, an envelope whose hash does not match its payload, and bytes that are
        // not a save at all.
        Assert.Throws<SaveValidationException>(() => SaveSnapshots.Decode(modern[..60], Catalog));
        Assert.Throws<SaveValidationException>(() => SaveSnapshots.Decode(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(envelope with { Sha256 = new string('0', 64) }), Catalog));
        Assert.Throws<SaveValidationException>(() => SaveSnapshots.Decode("not a save"u8.ToArray(), Catalog));
    }
}
