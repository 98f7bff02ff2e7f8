/*
 * Works out which shop tabs to show for an economy: offered items are sorted into tabs by catalog,
 * and the service, selling and repair tabs appear when their actions are usable.
 */
namespace DungeonsOfDespair.GameLogic;

/// <summary>Groups a depth's visible stock by equipment kind rather than sorting every item into one list.</summary>
public static class MerchantTabs
{
    /// <summary>
    /// Consumables split on SurvivalSupplies.IsPotion, and any equipment kind other than weapon or
    /// body armor falls into Rings.
    /// </summary>
    public static string Category(string id) => ConsumableCatalog.Definitions.TryGetValue(id, out var item)
        ? SurvivalSupplies.IsPotion(item) ? "Potions / Cures" : "Books / Scrolls"
        : EquipmentCatalog.Definitions[id].Kind switch
    {
        EquipmentKind.Weapon => "Weapons",
        EquipmentKind.BodyArmor => "Armor",
        _ => "Rings"
    };

    public static IReadOnlyList<string> For(SurfaceEconomy economy)
    {
        var categories = economy.PurchasePrices.Keys.Where(economy.CanOffer).Select(Category).ToHashSet();
        if (economy.CanUse(EconomyAction.HealFull)) categories.Add("Services");
        if (economy.CanUse(EconomyAction.Sell) || economy.CanUse(EconomyAction.SellBook)) categories.Add("Sell");
        if (economy.CanUse(EconomyAction.Repair) || economy.CanUse(EconomyAction.Exchange)) categories.Add("Repairs / Exchange");
        // Filtering a fixed list keeps the tab order stable whatever order the set holds.
        return new[] { "Weapons", "Armor", "Rings", "Books / Scrolls", "Potions / Cures", "Services", "Sell",
            "Repairs / Exchange" }.Where(categories.Contains).ToArray();
    }
}
