/*
 * Holds one serializable snapshot of magic state: rules, current and maximum values, known spell
 * names and active effects, plus optional movement and creature-call parts.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DungeonsOfDespair.GameLogic;

public sealed record MagicSave(
    int Version,
    MagicRules Rules,
    int Current,
    int Maximum,
    string[] Known,
    ActiveSpell[] Effects)
{
    /// <summary>
    /// Null values are left out of written JSON, so a save without this part carries no key for it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MagicMovementSave? Movement { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CreatureCallSave? Call { get; init; }
}
