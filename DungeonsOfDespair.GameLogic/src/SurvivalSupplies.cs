/*
 * Defines the shop potions and classifies consumable effects. Potions yields five definitions
 * built through Potion. The mana flag selects the effect and the unit in the description. The
 * price sets both the loot value and the consumable price.
 */
namespace DungeonsOfDespair.GameLogic;

using System.Collections.Generic;

public static class SurvivalSupplies
{
    public static bool IsRestoration(ConsumableEffect effect) =>
        effect is ConsumableEffect.RestoreHealth or ConsumableEffect.RestoreMana;

    /// <summary>
    /// An item counts as a potion if its effect restores HP or MP, or cures an affliction.
    /// </summary>
    public static bool IsPotion(ConsumableDefinition item) =>
        IsRestoration(item.Effect) || AfflictionRules.IsCure(item.Effect);

    /// <summary>
    /// The greater potions pass 34 as their floor argument; the others pass 1.
    /// </summary>
    public static IEnumerable<ConsumableDefinition> Potions()
    {
        yield return Potion("potion_minor_healing", "Minor Healing Potion", 25, 8, false, 1);
        yield return Potion("potion_healing", "Healing Potion", 60, 18, false, 1);
        yield return Potion("potion_greater_healing", "Greater Healing Potion", 150, 40, false, 34);
        yield return Potion("potion_mana", "Mana Potion", 25, 15, true, 1);
        yield return Potion("potion_greater_mana", "Greater Mana Potion", 75, 40, true, 34);
    }

    private static ConsumableDefinition Potion(string id, string name, int amount, int price, bool mana, int floor)
    {
        var loot = new LootDefinition(
            id,
            name,
            ItemCategory.Consumable,
            100,
            price,
            LootRarity.Common,
            floor,
            99,
            null,
            InventorySection.Potions);

        // The amount appears in the description and is also the last constructor argument. For
        // example, the Greater Mana Potion reads "Restores up to 75 MP" and has a price of 40.
        return new ConsumableDefinition(
            loot,
            mana ? ConsumableEffect.RestoreMana : ConsumableEffect.RestoreHealth,
            price,
            $"Restores up to {amount} {(mana ? "MP" : "HP")}, capped at your effective maximum. Consumed only when needed; enemies act after use.",
            null,
            0,
            amount);
    }
}
