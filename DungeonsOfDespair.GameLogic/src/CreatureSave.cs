/*
 * Serializable snapshot of one creature: identity, definition, position, hit points, reward flag
 * and generated loot, plus optional init-only fields. Renewed and CombatLevel are left out of the
 * JSON when they are false or zero.
 */
using System.Text.Json.Serialization;

namespace DungeonsOfDespair.GameLogic;

public sealed record CreatureSave(
    string Id,
    string Definition,
    GridPosition Position,
    int MaximumHp,
    int Hp,
    bool Rewarded,
    ItemSave[] GeneratedLoot)
{
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]
    public bool Renewed {get;init;}

    public int Variant {get;init;}

    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]
    public int CombatLevel {get;init;}

    public GridPosition? Spawn {get;init;}

    public CreatureAiSave? Ai {get;init;}
}
