/*
 * Loads the smith repair balance from equipment-maintenance.json once, checks its ranges, and
 * prices a repair in proportion to the durability missing.
 */
using System.Numerics;

namespace DungeonsOfDespair.GameLogic;

/// <summary>Validated shared weapon and armor repair costs for village/surface smiths.</summary>
public sealed record EquipmentMaintenanceRules(int ArmorWearPerMitigatingHit, int WeaponRepairPercent, int ArmorRepairPercent)
{
    public static EquipmentMaintenanceRules Default { get; } = Load();
    private static EquipmentMaintenanceRules Load()
    {
        EquipmentMaintenanceRules rules = ConsumableCatalog.Read<EquipmentMaintenanceRules>("equipment-maintenance.json");
        rules.Validate();
        return rules;
    }
    public void Validate()
    {
        if (ArmorWearPerMitigatingHit is < 1 or > 100 || WeaponRepairPercent is < 1 or > 99 || ArmorRepairPercent is < 1 or > 99) throw new ArgumentException("Invalid equipment maintenance balance.");
    }
    public BigInteger Price(EquipmentInstance item, BigInteger replacementValue)
    {
        // Rechecked on every call so rules built directly through the constructor are covered too.
        Validate();
        // Rings, non-positive replacement values and full-durability items cost nothing.
        if (item.Definition.Kind == EquipmentKind.Ring || replacementValue <= 0 || item.Durability == item.Definition.MaximumDurability) return BigInteger.Zero;
        int percent = item.Definition.Kind == EquipmentKind.Weapon ? WeaponRepairPercent : ArmorRepairPercent;
        BigInteger divisor = 100 * (BigInteger)item.Definition.MaximumDurability;
        // Rounds upward: value 999, 20% weapon rate, max 50, durability 30 gives 399600/5000 =
        // 79.92, charged as 80.
        return (replacementValue * percent * (item.Definition.MaximumDurability - item.Durability) + divisor - 1) / divisor;
    }
}
