using System.Text.Json.Serialization;

namespace DungeonsOfDespair.GameLogic;

/// <summary>
/// A versioned, content-addressed snapshot of one play session.
/// </summary>
/// <remarks>
/// The payload is an opaque JSON string rather than a nested object so that signing and
/// comparing never depend on JSON's key order or whitespace.
/// </remarks>
public sealed record SaveEnvelope(int FormatVersion, string Sha256, string Payload);

/// <summary>Every byte of campaign state needed to continue play on another machine.</summary>
public sealed record SessionSave(
    int SchemaVersion,
    string ContentVersion,
    DateTimeOffset SavedUtc,
    int CurrentFloor,
    long TransitionRevision,
    long ShopSequence,
    PlayerSave Player,
    FloorSave[] Floors)
{
    /// <summary>Accumulated real time across all sessions.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlaytimeSave? Playtime { get; init; }

    /// <summary>
    /// Omitted from the JSON when null, so a save that never set a hall display name carries no key
    /// for it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? HallDisplayName { get; init; }

    /// <summary>
    /// Null means the save has no royal section, and the key is left out of the written JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RoyalSave? Royal { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PrisonSave? Prison { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FinalDefeat? LastHostileDefeat { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HeatherSave? Heather { get; init; }

    /// <summary>
    /// Nullable with no ignore condition, so an unset value is written as an explicit null rather
    /// than dropped.
    /// </summary>
    public bool? AutosaveEnabled { get; init; }

    /// <summary>
    /// Always serialized because it has no ignore condition; an uninitialized array is written as
    /// null.
    /// </summary>
    public RememberedCreature[] CreatureMemory { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AfflictionsSave? Afflictions { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RestorationSave? Restoration { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ResidenceSave? Residence { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CreatureSightSave? CreatureSight { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SanctuarySave? Sanctuary { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ElevatorSave? Elevators { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RingSave? Rings { get; init; }

    /// <summary>
    /// The sections from here on have no ignore condition and are always written; a missing section
    /// becomes an explicit null.
    /// </summary>
    public GroundKnowledgeSave GroundKnowledge { get; init; }

    public DepthSave Depth { get; init; }

    public AtmosphereSave Atmosphere { get; init; }

    public CreatureAiRules AiRules { get; init; }

    public HazardKnowledgeSave HazardKnowledge { get; init; }

    public MagicSave Magic { get; init; }

    public DungeonFeaturesSave DungeonFeatures { get; init; }

    public AdventurerSave Adventurer { get; init; }
}
