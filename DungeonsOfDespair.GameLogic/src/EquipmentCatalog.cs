/*
 * Defines equipment records and builds one read-only catalog keyed by Id from hard-coded items,
 * entries read from advanced-equipment.json and rings converted from RingCatalog. Every entry is
 * validated before the dictionary is built, so an invalid record from any source stops catalog
 * construction with an ArgumentException.
 */
namespace DungeonsOfDespair.GameLogic;

public sealed record EquipmentDefinition(
    string Id,
    string Name,
    EquipmentKind Kind,
    int MinimumDamage,
    int MaximumDamage,
    int Defense,
    int WeightGrams,
    int MaximumDurability,
    long ValueLead,
    LootRarity Rarity,
    int MinimumFloor,
    string? MagicalProperties = null,
    bool OrdinaryAcquisition = true,
    bool Indestructible = false,
    bool Resalable = true)
{
    /// <summary>
    /// Rejects blank Id or Name, undefined enum values, negative fields, inverted damage or damage
    /// above 100, and defense above 50. Weapons must have zero defense, armor and rings zero
    /// damage, and rings zero durability.
    /// </summary>
    public void Validate()
    {
        if(string.IsNullOrWhiteSpace(Id)||string.IsNullOrWhiteSpace(Name)||!Enum.IsDefined(Kind)||
            MinimumDamage<0||MaximumDamage<MinimumDamage||MaximumDamage>100||
            Defense is <0 or >50||WeightGrams<0||MaximumDurability<0||ValueLead<0||!Enum.IsDefined(Rarity)||MinimumFloor<1||
            Kind==EquipmentKind.Weapon&&Defense!=0||(Kind is EquipmentKind.BodyArmor or EquipmentKind.Ring)&&
            (MinimumDamage!=0||MaximumDamage!=0)||
            Kind==EquipmentKind.Ring&&MaximumDurability!=0)
            throw new ArgumentException("Invalid equipment definition.");
        // Only fists may weigh nothing, and non-ring items also need durability, so the zero
        // weight and durability of fists pass only because of this Id check.
        if(Id != "fists" && (WeightGrams == 0 || (Kind != EquipmentKind.Ring && MaximumDurability == 0)))
            throw new ArgumentException("Carried weapons need weight and durability.");
    }
}

public static class EquipmentCatalog
{
    public static EquipmentDefinition Fists { get; } = new(
        "fists",
        "Fists",
        EquipmentKind.Weapon,
        0,
        1,
        0,
        0,
        0,
        0,
        LootRarity.Common,
        1,
        OrdinaryAcquisition:true,
        Indestructible:false,
        Resalable:true);

    /// <summary>
    /// Fists is declared above, so its initializer has already run when Build puts it in the array.
    /// </summary>
    public static IReadOnlyDictionary<string,EquipmentDefinition> Definitions { get; } = Build();

    private static IReadOnlyDictionary<string,EquipmentDefinition> Build()
    {
        EquipmentDefinition[] builtin =
        [
            Fists,
            new("knights_eternal_blade", "Knight's Eternal Blade", EquipmentKind.Weapon, 55, 75, 0, 600, 1, 100000,
                LootRarity.Rare, 33, "Wizard Knight exclusive. Indestructible; no repair or resale.", false, true, false),
            new("wooden_club", "Wooden Club", EquipmentKind.Weapon, 1, 3, 0, 200, 25, 20, LootRarity.Common, 2),
            new("rusty_dagger", "Rusty Dagger", EquipmentKind.Weapon, 1, 3, 0, 140, 18, 30, LootRarity.Common, 2),
            new("iron_dagger", "Iron Dagger", EquipmentKind.Weapon, 2, 4, 0, 180, 45, 120, LootRarity.Uncommon, 3),
            new("short_sword", "Short Sword", EquipmentKind.Weapon, 2, 4, 0, 300, 65, 200, LootRarity.Uncommon, 3),
            new("iron_sword", "Iron Sword", EquipmentKind.Weapon, 3, 5, 0, 400, 75, 400, LootRarity.Rare, 4),
            new("cloth_armor", "Cloth Armor", EquipmentKind.BodyArmor, 0, 0, 1, 250, 60, 25, LootRarity.Common, 2),
            new("leather_armor", "Leather Armor", EquipmentKind.BodyArmor, 0, 0, 2, 400, 100, 150,
                LootRarity.Uncommon, 3),
            new("iron_armor", "Basic Iron Armor", EquipmentKind.BodyArmor, 0, 0, 3, 600, 180, 350, LootRarity.Rare, 4),
        ];
        var advanced=new List<EquipmentDefinition>();
        advanced.AddRange(builtin);
        advanced.AddRange(ConsumableCatalog.Read<EquipmentDefinition[]>("advanced-equipment.json"));
        // Rings become Rare entries with no value or durability; exclusive rings and
        // ring_regeneration are excluded from ordinary acquisition, and only exclusive rings lose
        // resale.
        advanced.AddRange(RingCatalog.Definitions.Values.Select(r=>new EquipmentDefinition(r.Id,r.Name,EquipmentKind.Ring,0,0,0,r.WeightGrams,0,0,LootRarity.Rare,r.MinimumLootFloor,r.Description,r.Id!="ring_regeneration"&&!SorcererRings.IsExclusive(r.Id),false,!SorcererRings.IsExclusive(r.Id))));
        builtin=advanced.ToArray();
        foreach (var d in builtin) d.Validate();
        // ToDictionary throws on a duplicate Id, so JSON or ring entries cannot reuse an Id
        // already in the catalog.
        return new System.Collections.ObjectModel.ReadOnlyDictionary<string,EquipmentDefinition>(builtin.ToDictionary(d=>d.Id));
    }
}
