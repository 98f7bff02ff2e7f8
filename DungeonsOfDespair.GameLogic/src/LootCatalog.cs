/*
 * Builds a validated, read-only loot catalog and rolls creature drops from it. FromJson
 * deserializes definitions and tables, merges in consumables that have an effect, and hands
 * everything to the constructor. The constructor validates every definition and table entry and
 * freezes the entries in read-only arrays. TableLootGenerator finds a creature's table, optionally
 * adds guaranteed drops, and mixes in cures relevant to the creature's afflictions. It filters
 * entries by floor and picks one by weighted roll, with luck raising uncommon and rare odds. With
 * depth scaling on, coin quantities are then multiplied by a floor-dependent percentage.
 */
using System.Collections.ObjectModel;
using System.Numerics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DungeonsOfDespair.GameLogic;

/// <summary>
/// An entry with a null ItemId still takes its share of the weighted roll but produces no stack, so
/// it works as a "no drop" outcome.
/// </summary>
public sealed record LootEntry(string ItemId, int Weight, int MinimumQuantity = 1, int MaximumQuantity = 1);
public sealed record LootTable(string CreatureId, IReadOnlyList<LootEntry> Entries,
    IReadOnlyList<LootEntry>? GuaranteedEntries = null);

public sealed class LootCatalog
{
    private sealed record Document(LootDefinition[] Definitions, LootTable[] Tables);
    public IReadOnlyDictionary<string, LootDefinition> Definitions { get; }
    public IReadOnlyDictionary<string, LootTable> Tables { get; }
    public LootCatalog(IEnumerable<LootDefinition> definitions, IEnumerable<LootTable> tables)
    {
        // ToDictionary throws on duplicate definition ids, and ordinal keys make ids
        // case-sensitive.
        var d = definitions.ToDictionary(x => x.Id, StringComparer.Ordinal);
        foreach (var definition in d.Values) ValidateDefinition(definition);
        var t = new Dictionary<string, LootTable>(StringComparer.Ordinal);
        foreach (var table in tables)
        {
            // A table must name a creature and have 1 to 100 entries. Guaranteed entries may not
            // have a null ItemId, although ordinary entries may.
            if (string.IsNullOrWhiteSpace(table.CreatureId) || table.Entries.Count == 0 ||
                table.Entries.Count > 100) throw new ArgumentException("Invalid loot table.");
            var guaranteed = table.GuaranteedEntries ?? Array.Empty<LootEntry>();
            if (guaranteed.Count > 100 || guaranteed.Any(e => e.ItemId is null))
                throw new ArgumentException("Invalid guaranteed entries.");
            // The weight and quantity rules apply to guaranteed entries too, and every non-null
            // item must be defined in this same catalog.
            foreach (var e in table.Entries.Concat(guaranteed))
                if (e.Weight is < 1 or > 10000 || e.MinimumQuantity < 1 || e.MaximumQuantity < e.MinimumQuantity ||
                    e.ItemId is not null && !d.ContainsKey(e.ItemId))
                    throw new ArgumentException("Invalid loot table entry.");
            // Add throws on a duplicate CreatureId. Copying into read-only arrays stops later
            // changes to the caller's lists from reaching the catalog.
            t.Add(table.CreatureId, table with
            {
                Entries = Array.AsReadOnly(table.Entries.ToArray()),
                GuaranteedEntries = Array.AsReadOnly(guaranteed.ToArray())
            });
        }
        Definitions = new ReadOnlyDictionary<string, LootDefinition>(d);
        Tables = new ReadOnlyDictionary<string, LootTable>(t);
    }
    public static void ValidateDefinition(LootDefinition definition)
    {
        // && binds tighter than ||, so this rejects an undefined section or All; a null section
        // passes.
        if (definition.Section is { } configuredSection &&
            !Enum.IsDefined(configuredSection) || definition.Section == InventorySection.All)
            throw new ArgumentException("Item category must be a concrete inventory section.");
        if (string.IsNullOrWhiteSpace(definition.Id) || string.IsNullOrWhiteSpace(definition.Name) ||
            definition.UnitWeightGrams <= 0 || definition.UnitValueLead < 0 ||
            definition.MinimumFloor < 1 || definition.MaximumFloor < definition.MinimumFloor ||
            !Enum.IsDefined(definition.Category) || !Enum.IsDefined(definition.Rarity))
            throw new ArgumentException("Invalid loot definition.");
        // Coins must carry a denomination, weigh exactly 10 grams each and be valued at
        // Currency.UnitValue for it. Non-coins must have no denomination.
        if (definition.Category == ItemCategory.Currency)
        {
            if (definition.Denomination is not { } currencyDenomination ||
                definition.UnitWeightGrams != 10 || definition.UnitValueLead != Currency.UnitValue(currencyDenomination))
                throw new ArgumentException("Currency must use the shared exact value and coin weight.");
        }
        else if (definition.Denomination is not null)
            throw new ArgumentException("Only coins have denominations.");
    }
    public static LootCatalog FromJson(string json)
    {
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        options.Converters.Add(new JsonStringEnumConverter());
        // A document that deserializes to null, such as the JSON literal null, is rejected here.
        var document = JsonSerializer.Deserialize<Document>(json, options)
            ?? throw new ArgumentException("Empty loot document.");
        // Consumables are stackable loot too, and their hand-authored catalog is the source of
        // truth for healing/cures. Merge them into the pool here, in addition to the
        // explicit catalog rows.
        var merged = document.Definitions.Concat(
            ConsumableCatalog.Definitions.Values.Where(d => d.Effect != ConsumableEffect.None)
                                                 .Select(d => d.Item));
        // A consumable whose id also appears among the document's definitions makes the
        // constructor's ToDictionary throw.
        return new LootCatalog(merged, document.Tables);
    }
}

public sealed class TableLootGenerator : ILootGenerator
{
    private readonly LootCatalog catalog;
    private readonly IRandomSource random;
    private readonly bool includeGuaranteed;
    private readonly bool scaleDepth;

    public TableLootGenerator(LootCatalog catalog, IRandomSource random, bool includeGuaranteed = false,
        bool scaleDepth = false)
    { this.catalog = catalog; this.random = random; this.includeGuaranteed = includeGuaranteed; this.scaleDepth = scaleDepth; }

    /// <summary>Seeded stream's saved state, available only when guaranteed drops are included.</summary>
    internal uint SavedRandom
    {
        // Throws for any other random source, or when guaranteed drops are off.
        get => random is SeededRandom s && includeGuaranteed ? s.State
            : throw new InvalidOperationException("Unsupported loot stream for saving.");
    }

    /// <summary>
    /// Luck 3 or less gives 0, each point above adds one percent, and the cap of 20 is reached at
    /// luck 23. Long arithmetic keeps luck - 3 from overflowing.
    /// </summary>
    public static int QualityBonusPercent(int luck) => (int)Math.Clamp(luck - 3L, 0L, 20L);
    /// <summary>
    /// Weights become hundredths so a percent bonus stays integral. For example, a rare entry of
    /// weight 50 at luck 10 scores 50 × 107 = 5350, while a common one scores 5000. checked throws
    /// OverflowException rather than wrapping.
    /// </summary>
    public static int EffectiveWeight(LootEntry entry, LootDefinition? definition, int luck) =>
        checked(entry.Weight * (100 + (definition?.Rarity is LootRarity.Uncommon or LootRarity.Rare ? QualityBonusPercent(luck) : 0)));
    public IReadOnlyList<LootStack> Generate(string creatureId, int floor, int luck) =>
        Generate(creatureId, floor, luck, false);
    public IReadOnlyList<LootStack> Generate(string creatureId, int floor, int luck, bool boosted)
    {
        var result = GenerateBase(creatureId, floor, luck, boosted);
        // With RewardPercent 150, 40 coins become max(40, 40 × 150 / 100) = 60. Max keeps a
        // percent below 100 from shrinking the stack, and integer division truncates.
        return scaleDepth ? result.Select(s =>
            IsScaledCurrency(s, floor)
                ? s with { Quantity = BigInteger.Max(s.Quantity, s.Quantity *
                    (BigInteger)DepthDifficulty.RewardPercent(floor) / 100) }
                : s).ToArray() : result;
    }
    // Only coins scale with depth; from floor 26 on, silver and gold keep their face value.
    private static bool IsScaledCurrency(LootStack s, int floor) =>
        s.Definition.Category == ItemCategory.Currency &&
        !(floor >= 26 && s.Definition.Denomination is Denomination.Silver or Denomination.Gold);

    private IReadOnlyList<LootStack> GenerateBase(string creatureId, int floor, int luck, bool boosted)
    {
        // Lookup tries the floor-specific key "creature@floor", then the plain creature id. Stone
        // golems on floors 35 to 65 fall back to the floor-32 table, and an unknown creature drops
        // nothing.
        if (!(catalog.Tables.TryGetValue($"{creatureId}@{floor}", out var table) ||
            catalog.Tables.TryGetValue(creatureId, out table) ||
            (creatureId == "stone_golem" && floor >= 35 && floor <= 65 &&
                catalog.Tables.TryGetValue("stone_golem@32", out table))))
            return Array.Empty<LootStack>();
        var stacks = new LootPile(Array.Empty<LootStack>());
        // Guaranteed drops are always-on only when the generator opts in.
        if (includeGuaranteed)
            foreach (var guaranteed in table.GuaranteedEntries ?? Array.Empty<LootEntry>())
            {
                // Guaranteed ids were checked by the constructor, and items outside their floor
                // range are skipped silently.
                var definition = catalog.Definitions[guaranteed.ItemId];
                if (definition.MinimumFloor <= floor && floor <= definition.MaximumFloor)
                    stacks.Add(new LootStack(definition, random.NextInclusive(guaranteed.MinimumQuantity,
                        guaranteed.MaximumQuantity)));
            }
        // Ordinary creatures may also yield cure consumables; the universal cure is rarer.
        // Cures are only eligible while the creature could inflict a condition they actually
        // treat, so drops stay thematic.
        var consumables = ConsumableCatalog.Definitions.Values
            .Where(c => AfflictionRules.IsCure(c.Effect) &&
                        AfflictionRules.Eligible(creatureId)
                            .Any(a => AfflictionRules.Treats(c.Effect, a)))
            .Select(c => new LootEntry(c.Item.Id, c.Effect == ConsumableEffect.UniversalCure ? 2 : 8, 1, 1));
        // Cures get weight 8, or 2 for the universal cure, before any luck bonus. Null-item
        // entries pass the floor filter on every floor.
        var eligible = table.Entries.Concat(consumables)
            .Where(e => e.ItemId is null ||
                        (catalog.Definitions[e.ItemId].MinimumFloor <= floor &&
                         floor <= catalog.Definitions[e.ItemId].MaximumFloor))
            .ToArray();
        // No eligible entry: only the guaranteed drops, if any, are returned.
        if (eligible.Length == 0) return stacks.Stacks;
        int EffW(LootEntry e) => EffectiveWeight(e, e.ItemId is null ? null : catalog.Definitions[e.ItemId], luck);
        if (boosted)
        {
            // A boosted roll picks exactly one entry with full quality-bonus odds.
            var pick = eligible[SorcererRings.QualityChoice(random,
                eligible.Select(EffW).ToArray(),
                eligible.Select(e => e.ItemId is not null &&
                    catalog.Definitions[e.ItemId].Rarity is LootRarity.Uncommon or LootRarity.Rare).ToArray())];
            if (pick.ItemId is not null)
                stacks.Add(new LootStack(catalog.Definitions[pick.ItemId], random.NextInclusive(
                    pick.MinimumQuantity, pick.MaximumQuantity)));
            return stacks.Stacks;
        }
        // The roll starts at 1 and an entry wins once the running total reaches 0 or less, so each
        // entry gets exactly its weight's share. For weights 5000, 3000 and 2000, a roll of 5000
        // picks the first entry. A roll of 6200 leaves 1200 after the first and -1800 after the
        // second, which picks the second.
        int total = random.NextInclusive(1, eligible.Sum(EffW));
        foreach (var entry in eligible)
        {
            total -= EffW(entry);
            if (total > 0) continue;
            if (entry.ItemId is not null)
                stacks.Add(new LootStack(catalog.Definitions[entry.ItemId],
                    random.NextInclusive(entry.MinimumQuantity, entry.MaximumQuantity)));
            return stacks.Stacks;
        }
        // Reached only if the random source returns a value above the summed weights.
        throw new InvalidOperationException("Weighted roll was outside its range.");
    }
}
