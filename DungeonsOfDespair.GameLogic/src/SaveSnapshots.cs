using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DungeonsOfDespair.GameLogic;

/// <summary>
/// Turns a world into a <see cref="SessionSave"/> and back, checks saves, and reads and writes the
/// save file format that RecoveryMetadata also reads.
/// </summary>
public static class SaveSnapshots
{
    /// <summary>
    /// PascalCase names, as RecoveryMetadata reads SavedUtc and Adventurer.CharacterId
    /// case-sensitively; depth is capped at the 32 levels it parses.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { MaxDepth = 32, Converters = { new ExplorationStorageConverter(), new BigIntegerConverter() } };

    /// <summary>
    /// A trusted capture is an in-memory copy that its caller checks itself; any other capture is
    /// validated before it is returned.
    /// </summary>
    public static SessionSave Capture(WorldSession world, LootCatalog catalog, bool trusted = false)
    {
        var p = world.Player; var a = p.Attributes; var floors = world.Floors; var sanctuary = world.Sanctuary; var prison = world.Prison;
        // Schema follows the content the world holds: 14 elevators, 15 Levels 26-32, 16 sanctuary,
        // 17 bazaar, 18 Levels 35+, 19 prismatic sanctuary, 20 Levels 68-82, 21 Levels 83-98, 22
        // prison. The validators tie these numbers to the sections present.
        int schema = prison is not null ? 22
            : sanctuary?.Prismatic is not null ? floors.Count >= 98 ? 21 : floors.Count >= 82 ? 20 : 19
            : sanctuary is not null ? floors.ContainsKey(35) ? 18 : floors.ContainsKey(34) ? 17 : 16
            : world.Elevators is not null ? floors.Count >= 32 ? 15 : 14 : 13;
        var save = new SessionSave(schema, Online.GameUpdateService.Installed.ToString(), DateTimeOffset.UtcNow, world.CurrentFloor,
            world.TransitionRevision, world.Economy?.Sequence ?? 0,
            new PlayerSave([a.Strength, a.Wisdom, a.Luck, a.Agility, a.Magica, a.Vitality], p.CharacterLevel, p.Experience, p.CurrentHitpoints,
                p.State, p.Inventory.Stacks.Select(Item).ToArray(), p.Equipment.PrimaryId, p.Equipment.BackupId, p.Equipment.BodyId)
            { IntroductionPending = p.IntroductionPending },
            floors.OrderBy(f => f.Key).Select(f => f.Value.Capture()).ToArray())
        {
            Playtime = world.Playtime,
            HallDisplayName = world.HallDisplayName,
            Royal = world.Royal,
            Prison = prison,
            LastHostileDefeat = world.LastHostileDefeat,
            Heather = world.Heather,
            AutosaveEnabled = p.AutosaveEnabled,
            CreatureMemory = world.RememberedCreatures.ToArray(),
            Afflictions = p.CaptureAfflictions(),
            Restoration = world.Restoration,
            Residence = world.Residence,
            CreatureSight = p.CreatureSight,
            Sanctuary = sanctuary,
            Elevators = world.Elevators,
            Rings = new RingSave(1, p.RingSlots.ToArray()!) { EvasionMoves = p.EvasionMoves, RegenerationMoves = p.RegenerationMoves },
            GroundKnowledge = world.GroundKnowledge,
            Depth = world.Depth,
            Atmosphere = world.Atmosphere,
            AiRules = world.AiRules,
            HazardKnowledge = world.HazardKnowledge,
            Magic = p.CaptureMagic(),
            DungeonFeatures = world.DungeonFeatures,
            Adventurer = p.Adventurer
        };
        if (!trusted) Validate(save, catalog);
        return save;
    }

    public static WorldSession Restore(SessionSave save, LootCatalog catalog) => WorldSession.RestoreSnapshot(save, catalog);

    /// <summary>
    /// Restores a save and brings an older one up to the current game systems, in the order a new
    /// character receives them. Each flag allows one upgrade; every upgrade leaves a save that
    /// already has it unchanged.
    /// </summary>
    public static WorldSession RestoreForPlay(SessionSave save, LootCatalog catalog, bool atmosphere, bool ai, bool mapKnowledge,
        bool deepFloors, bool magic, bool features, bool adventurer, bool progression)
    {
        var world = Restore(save, catalog);
        if (atmosphere) world.EnableAtmosphere();
        if (mapKnowledge && world.Depth is not null) world.EnableMapKnowledge();
        if (ai && world.Atmosphere is not null) world.EnableAi();
        if (deepFloors && world.Depth is not null) { world.EnableDeepFloors(catalog); if (ai && world.Atmosphere is not null) world.EnableAi(); }
        if (magic) world.Player.EnableMagic();
        if (features && world.Depth is not null) world.EnableDungeonFeatures();
        // A save from before identities gets an unknown one: no id and no starting scroll.
        if (adventurer && world.Player.Adventurer is null) { world.Player.InitializeAdventurer(); world.ReportLegacyIdentity(); }
        if (progression && world.Player.MagicRules is not null) world.Player.EnableMagicProgression();
        return world;
    }

    /// <summary>
    /// Runs the game's save rules and then a trial restore, so a save that passes can be loaded.
    /// Every failure is a SaveValidationException.
    /// </summary>
    public static void Validate(SessionSave save, LootCatalog catalog)
    {
        try
        {
            if (save.SchemaVersion is < 1 or > 22) throw new SaveValidationException("Unsupported save version.");
            if (!save.Floors.Any(f => f.Id == save.CurrentFloor)) throw new SaveValidationException("The current floor is missing.");
            ElevatorValidation.Validate(save);
            SanctuaryValidation.Validate(save);
            DeepNetherHeather.Validate(save);
            WarriorsPrison.Validate(save);
            RoyalSanctuary.Validate(save);
            WorldSession.RestoreSnapshot(save, catalog);
        }
        catch (Exception ex) when (ex is not SaveValidationException)
        {
            throw new SaveValidationException("Save cannot be restored: " + ex.Message);
        }
    }

    /// <summary>Equipment keeps its instance id and durability; other stacks are keyed by definition.</summary>
    public static ItemSave Item(LootStack stack) => stack.Equipment is { } e
        ? new(e.InstanceId, e.Definition.Id, BigInteger.One, e.Durability)
        : new(stack.Definition.Id, stack.Definition.Id, stack.Quantity, null);

    public static LootStack RestoreItem(ItemSave item, LootCatalog catalog)
    {
        if (EquipmentCatalog.Definitions.TryGetValue(item.Definition, out var equipment))
            return new EquipmentInstance(item.Id, equipment, item.Durability).AsLoot();
        return catalog.Definitions.TryGetValue(item.Definition, out var definition)
            ? new LootStack(definition, item.Quantity)
            : throw new SaveValidationException($"Unknown item '{item.Definition}'.");
    }

    /// <summary>The undifficulted definition of a saved species.</summary>
    public static CreatureDefinition CreatureDefinition(string species) =>
        CreatureDefinitions.Definitions.TryGetValue(species, out var definition) ? definition
            : throw new SaveValidationException($"Unknown creature species '{species}'.");

    /// <summary>Upper-case SHA-256 of the save's JSON: 64 hex digits, never "empty" or "invalid".</summary>
    public static string Fingerprint(SessionSave save) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(save, Json)));

    /// <summary>
    /// DODSAVE2 container: 8-byte magic, expanded length at 8, gzip length at 12, SHA-256 of the
    /// JSON at 16-47, gzip data from 48. Only valid saves are encoded.
    /// </summary>
    public static byte[] Encode(SessionSave save, LootCatalog catalog)
    {
        Validate(save, catalog);
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(save, Json);
        using var output = new MemoryStream();
        output.Write(new byte[48]);
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal, true)) gzip.Write(payload);
        byte[] data = output.ToArray();
        "DODSAVE2"u8.CopyTo(data);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(8), payload.Length);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(12), data.Length - 48);
        SHA256.HashData(payload, data.AsSpan(16, 32));
        return data;
    }

    /// <summary>Reads a DODSAVE2 container or the older JSON envelope and validates the save.</summary>
    public static SessionSave Decode(byte[] data, LootCatalog catalog)
    {
        try
        {
            byte[] payload = Persistence.RecoveryMetadata.Payload(data);
            var save = JsonSerializer.Deserialize<SessionSave>(payload, Json) ?? throw new SaveValidationException("Empty save.");
            Validate(save, catalog);
            return save;
        }
        catch (Exception ex) when (ex is not SaveValidationException)
        {
            throw new SaveValidationException("Save is damaged or unreadable: " + ex.Message);
        }
    }

    /// <summary>The verified cache holds the JSON; every read from it is a fresh deep copy.</summary>
    public static byte[] CachePayload(SessionSave save) => JsonSerializer.SerializeToUtf8Bytes(save, Json);

    public static SessionSave CloneCachePayload(byte[] payload) => JsonSerializer.Deserialize<SessionSave>(payload, Json)!;

    /// <summary>Quantities and coin totals are whole numbers of any size, written as JSON numbers.</summary>
    private sealed class BigIntegerConverter : JsonConverter<BigInteger>
    {
        public override BigInteger Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            reader.TokenType == JsonTokenType.Number ? BigInteger.Parse(Encoding.UTF8.GetString(reader.ValueSpan), System.Globalization.CultureInfo.InvariantCulture)
                : throw new JsonException("Expected a whole number.");

        public override void Write(Utf8JsonWriter writer, BigInteger value, JsonSerializerOptions options) =>
            writer.WriteRawValue(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
