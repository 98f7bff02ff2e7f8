/*
 * Serializable item snapshot with a BigInteger quantity, optional durability, and an armor
 * durability version omitted when null.
 */
using System.Numerics;
using System.Text.Json.Serialization;

namespace DungeonsOfDespair.GameLogic;

public sealed record ItemSave(string Id,string Definition,BigInteger Quantity,int? Durability)
{
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    public int? ArmorDurabilityVersion {get;init;}
}
