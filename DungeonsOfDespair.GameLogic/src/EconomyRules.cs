/*
 * Holds a validated purchase-price table and integer rates, and uses them to price healing,
 * station magic, repairs and resale. The constructor fills in default prices when no table is
 * supplied, checks every entry and the rates, and then freezes a copy, so later calls read
 * immutable state. Repair and resale look up an item's id in that table first and fall back to the
 * item definition's own value.
 */
using System.Collections.ObjectModel;
using System.Numerics;

namespace DungeonsOfDespair.GameLogic;

/// <summary>Authored lead-equivalent services-catalog economy rules.</summary>
public sealed class EconomyRules
{
    public EconomyRules(IReadOnlyDictionary<string, BigInteger>? prices = null, int leadPerHitpoint = 1, int partialHealHitpoints = 5, int salvageLead = 1, CarryingRules? carrying = null, EquipmentMaintenanceRules? maintenance = null)
    {
        // Maintenance rules are validated before the price table, so invalid maintenance rules
        // throw first.
        Maintenance = maintenance ?? EquipmentMaintenanceRules.Default;
        Maintenance.Validate();
        Dictionary<string, BigInteger> defaults = new()
        {
            ["ring_strength"] = RingCatalog.Definitions["ring_strength"].PurchasePrice,
            ["wooden_club"] = 8,
            ["rusty_dagger"] = 10,
            ["iron_dagger"] = 24,
            ["short_sword"] = 35,
            ["iron_sword"] = 55,
            ["cloth_armor"] = 8,
            ["leather_armor"] = 20,
            ["iron_armor"] = 40,
            ["jade_dagger"] = 2400,
            ["jade_sword"] = 4000,
            ["jade_warhammer"] = 6000,
            ["jade_armor"] = 7500,
            ["titanium_sword"] = 900,
            ["titanium_battle_axe"] = 1200,
            ["titanium_armor"] = 1500,
            ["long_sword"] = 100,
            ["battle_axe"] = 140,
            ["war_hammer"] = 180,
            ["steel_sword"] = 220,
            ["chainmail_armor"] = 120,
            ["steel_armor"] = 240,
            ["scroll_complete_healing"] = ConsumableCatalog.Definitions["scroll_complete_healing"].PurchasePrice,
        };
        // Adds catalog prices for consumables, skipping the two named books and any restoration
        // item whose MinimumFloor is not 1; ids already in the initializer are overwritten with
        // the catalog price.
        foreach (var consumable in ConsumableCatalog.Definitions.Values.Where(c => c.Item.Id is not "book_super_illuminate" and not "book_creature_call" && (!SurvivalSupplies.IsRestoration(c.Effect) || c.Item.MinimumFloor == 1))) defaults[consumable.Item.Id] = consumable.PurchasePrice;
        // These three assignments run after the loop, so their fixed prices override any catalog
        // price for the same ids.
        defaults["scroll_ascension"] = 10;
        defaults["potion_cure_poison"] = 30;
        defaults["potion_cure_disease"] = 50;
        // A supplied table replaces the defaults entirely instead of being merged with them.
        var table = prices ?? defaults;
        // Each key must name an equipment or consumable catalog entry and must not be "fists";
        // equipment must be OrdinaryAcquisition, the only ring allowed is ring_strength, and every
        // price must be at least 1.
        if (leadPerHitpoint < 1 || partialHealHitpoints < 1 || salvageLead < 0 || table.Any(p => !(p.Key != "fists" && (!EquipmentCatalog.Definitions.TryGetValue(p.Key, out var item) || item.OrdinaryAcquisition) && (!RingCatalog.Definitions.ContainsKey(p.Key) || p.Key == "ring_strength") && (EquipmentCatalog.Definitions.ContainsKey(p.Key) || ConsumableCatalog.Definitions.ContainsKey(p.Key))) || p.Value < 1)) throw new ArgumentException("Invalid economy balance.");
        // Copying the table means later changes to the caller's dictionary cannot alter these
        // prices.
        PurchasePrices = new ReadOnlyDictionary<string, BigInteger>(new Dictionary<string, BigInteger>(table));
        LeadPerHitpoint = leadPerHitpoint;
        PartialHealHitpoints = partialHealHitpoints;
        SalvageLead = salvageLead;
        Carrying = carrying ?? CarryingRules.SurfaceEconomy;
    }

    public CarryingRules Carrying { get; }
    public IReadOnlyDictionary<string, BigInteger> PurchasePrices { get; }
    public int LeadPerHitpoint { get; }
    public int PartialHealHitpoints { get; }
    public int SalvageLead { get; }
    public EquipmentMaintenanceRules Maintenance { get; }
    public BigInteger FullHealingPrice(int missingHp, int characterLevel, int depthMultiplier = 1)
    {
        if (missingHp < 0 || characterLevel < 1 || depthMultiplier < 1) throw new ArgumentOutOfRangeException();
        // This computes ceil(missingHp × rate × depth × (level + 9) / 10). For example, 7 missing
        // HP at rate 1, depth 1 and level 2 gives 7·11 = 77, then (77 + 9) / 10 = 8, and 0 missing
        // HP costs 0.
        return (
        (BigInteger)missingHp * LeadPerHitpoint * depthMultiplier * ((BigInteger)characterLevel + 9) + 9) / 10;
    }
    public BigInteger StationMagicUnitPrice(int depthMultiplier) => (BigInteger)LeadPerHitpoint * depthMultiplier * 3;
    /// <summary>
    /// The base price comes from the price table when the id is listed; otherwise the definition's
    /// ValueLead is used.
    /// </summary>
    public BigInteger RepairPrice(EquipmentInstance item) => Maintenance.Price(item, PurchasePrices.TryGetValue(item.Definition.Id, out var p) ? p : item.Definition.ValueLead);
    /// <summary>
    /// Only the two named valuables resell, for half their unit value rounded down and floored at
    /// 0; everything else returns 0.
    /// </summary>
    public BigInteger GemResale(LootDefinition item) => item.Category == ItemCategory.Valuable && item.Id is "small_gemstone" or "uncut_crystal" ? BigInteger.Max(0, item.UnitValueLead / 2) : 0;

    public BigInteger Resale(EquipmentInstance item)
    {
        if (!item.Definition.Resalable) return 0;
        if (item.Definition.Kind == EquipmentKind.Ring)
        {
            // Of the rings, only ring_strength with a listed price resells, at price ×
            // ResalePercent / 100 with the division truncated.
            return item.Definition.Id == "ring_strength" && PurchasePrices.TryGetValue(item.Definition.Id, out var purchase)
                ? purchase * RingCatalog.Definitions[item.Definition.Id].ResalePercent / 100
                : 0;
        }
        // An unlisted item resells from ValueLead only if it is OrdinaryAcquisition, and is
        // otherwise worth 0.
        if (!PurchasePrices.TryGetValue(item.Definition.Id, out var value)) { if (!item.Definition.OrdinaryAcquisition) return 0; value = item.Definition.ValueLead; }
        // A broken item gets SalvageLead, capped at half its value.
        if (item.IsBroken) return BigInteger.Min(SalvageLead, value / 2);
        // Half the value is scaled by the remaining durability; for example, value 40 at
        // durability 30 of 60 gives 40·30 / 120 = 10, with the division truncated.
        return value * item.Durability / (2 * item.Definition.MaximumDurability);
    }
}
