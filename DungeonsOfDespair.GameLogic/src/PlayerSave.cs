/*
 * Serializable player snapshot: attributes, level, experience, hit points, pose, inventory and the
 * optional strings Primary, Backup and Armor; IntroductionPending is written only when true.
 */
using System.Text.Json.Serialization;

namespace DungeonsOfDespair.GameLogic;

public sealed record PlayerSave(
    int[] Attributes,
    int Level,
    long Experience,
    int Hitpoints,
    PlayerState Pose,
    ItemSave[] Inventory,
    string? Primary,
    string? Backup,
    string? Armor)
{
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]
    public bool IntroductionPending {get;init;}
}
