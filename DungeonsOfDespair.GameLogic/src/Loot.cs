/*
 * Stores loot as stacks keyed by definition id with arbitrary-precision quantities, and totals
 * weight and value for a player's inventory. Moves loot from a floor pile to the player within
 * carrying capacity, and renders drops as an English list. LootPile is the shared store: Inventory
 * wraps one, and Collect adds to the inventory before removing from the pile.
 */
using System.Globalization;
using System.Numerics;

namespace DungeonsOfDespair.GameLogic;

public sealed record LootDefinition(string Id, string Name, ItemCategory Category, int UnitWeightGrams, long UnitValueLead, LootRarity Rarity, int MinimumFloor, int MaximumFloor, Denomination? Denomination = null, InventorySection? Section = null);

/// <summary>
/// Quantity is a BigInteger and each unit figure is cast before multiplying, so the totals cannot
/// overflow; for example, 3 × 250 g gives 750.
/// </summary>
public sealed record LootStack(LootDefinition Definition, BigInteger Quantity, EquipmentInstance? Equipment = null)
{
    public BigInteger WeightGrams => Quantity * (BigInteger)Definition.UnitWeightGrams;
    public BigInteger ValueLead => Quantity * (BigInteger)Definition.UnitValueLead;
}

public sealed class LootPile
{
    /// <summary>
    /// The ordinal comparer makes ids case-sensitive, and the pile holds one stack per id.
    /// </summary>
    private readonly Dictionary<string, LootStack> stacks = new Dictionary<string, LootStack>(StringComparer.Ordinal);
    /// <summary>
    /// Returns a copied array, so callers never see later changes to the pile.
    /// </summary>
    public IReadOnlyList<LootStack> Stacks => Array.AsReadOnly(stacks.Values.ToArray());
    public bool IsEmpty => stacks.Count == 0;

    public LootPile(IEnumerable<LootStack> contents)
    {
        foreach (var stack in contents)
            Add(stack);
    }

    /// <summary>
    /// Quantity must be positive, and the Equipment category must come with an instance. An
    /// instance needs quantity 1 and must map back to this same definition. A matching id merges
    /// quantities, so 5 + 3 gives 8.
    /// </summary>
    internal void Add(LootStack stack)
    {
        LootCatalog.ValidateDefinition(stack.Definition);
        if (stack.Quantity <= 0)
            throw new ArgumentOutOfRangeException(nameof(stack));
        if ((stack.Definition.Category == ItemCategory.Equipment) != (stack.Equipment is not null) ||
            (stack.Equipment is not null && (stack.Quantity != 1 || stack.Equipment.AsLoot().Definition != stack.Definition)))
            throw new ArgumentException("Equipment must be one uniquely identified instance.");
        if (stacks.TryGetValue(stack.Definition.Id, out var existing))
        {
            if (stack.Equipment is not null) throw new ArgumentException("Duplicate equipment instance.");
            // Records compare by value, so two ids that carry differing definitions are rejected
            // rather than merged.
            if (existing.Definition != stack.Definition) throw new ArgumentException("Conflicting item definitions.");
            stack = stack with { Quantity = existing.Quantity + stack.Quantity };
        }
        stacks[stack.Definition.Id] = stack;
    }

    internal LootStack? Find(string id) => stacks.GetValueOrDefault(id);

    internal void Remove(string id, BigInteger quantity)
    {
        // The dictionary indexer throws KeyNotFoundException when the id is absent.
        var stack = stacks[id];
        if (quantity <= 0 || quantity > stack.Quantity) throw new ArgumentOutOfRangeException(nameof(quantity));
        // Taking the whole quantity deletes the entry, which lets IsEmpty become true.
        if (quantity == stack.Quantity) stacks.Remove(id);
        else stacks[id] = stack with { Quantity = stack.Quantity - quantity };
    }
}

public sealed class Inventory
{
    private LootPile contents = new LootPile(Array.Empty<LootStack>());
    /// <summary>
    /// The new pile is built before it is assigned, so if validation throws, the old contents stay
    /// in place.
    /// </summary>
    internal void ReplaceContents(IEnumerable<LootStack> stacks) => contents = new LootPile(stacks);
    public IReadOnlyList<LootStack> Stacks => contents.Stacks;
    public BigInteger WeightGrams => Stacks.Aggregate(BigInteger.Zero, static (total, stack) => total + stack.WeightGrams);
    public BigInteger TotalValueLead => Stacks.Aggregate(BigInteger.Zero, static (total, stack) => total + stack.ValueLead);
    /// <summary>
    /// Filters by Currency category, whereas CoinQuantity matches by Denomination.
    /// </summary>
    public BigInteger CoinValueLead => Stacks.Where(s => s.Definition.Category == ItemCategory.Currency).Aggregate(BigInteger.Zero, static (total, stack) => total + stack.ValueLead);
    public BigInteger CoinQuantity(Denomination denomination) => Stacks.Where(s => s.Definition.Denomination == denomination).Aggregate(BigInteger.Zero, static (total, stack) => total + stack.Quantity);
    internal void Add(LootStack stack) => contents.Add(stack);
    internal LootStack? Find(string id) => contents.Find(id);
    internal void Remove(string id, BigInteger quantity) => contents.Remove(id, quantity);
}

public sealed record CollectionResult(BigInteger Collected, string Message);

public static class LootCollection
{
    public static CollectionResult Collect(PlayerCharacter player, LootPile pile, string itemId, BigInteger requested, bool allowOverweight = false)
    {
        if (!player.IsAlive) return new CollectionResult(BigInteger.Zero, "You cannot collect loot after death.");
        if (requested <= 0) return new CollectionResult(BigInteger.Zero, "Choose a positive quantity.");
        var stack = pile.Find(itemId); if (stack is null) return new CollectionResult(BigInteger.Zero, "That loot is no longer on this square.");
        // Clamped at zero, so a player who is already overweight has 0 g free.
        var free = BigInteger.Max(BigInteger.Zero, player.CarryingCapacityGrams - player.Inventory.WeightGrams);
        // Integer division floors: 1000 g free at 300 g each fits 3.
        var fit = free / stack.Definition.UnitWeightGrams;
        // If allowOverweight is set or CanCarry accepts the full amount, take is min(requested,
        // available). Otherwise it is capped at fit: requesting 5 of 4 at 300 g with 1000 g free
        // gives 3.
        var take = allowOverweight || player.CanCarry(player.Inventory.WeightGrams + BigInteger.Min(requested, stack.Quantity) * stack.Definition.UnitWeightGrams)
            ? BigInteger.Min(requested, stack.Quantity)
            : BigInteger.Min(BigInteger.Min(requested, stack.Quantity), fit);
        if (take == 0) return new CollectionResult(BigInteger.Zero, $"Too heavy: one {stack.Definition.Name} needs {stack.Definition.UnitWeightGrams} g; only {free} g free. Loot stays on the floor.");
        // The take never exceeds the pile's quantity, so Remove cannot throw here.
        player.Inventory.Add(stack with { Quantity = take }); pile.Remove(itemId, take);
        // The note appears only when capacity cut the take below min(requested, available).
        return new CollectionResult(take, $"Collected {take} × {stack.Definition.Name}." + (take < BigInteger.Min(requested,stack.Quantity)?" Capacity reached; the rest stays on the floor.":""));
    }
}

public static class RewardText
{
    public static string Describe(IEnumerable<LootStack> stacks)
    {
        // Coins group by denomination across different ids, and items group by id. Non-positive
        // quantities are dropped.
        var dropped = stacks.Where(s => s.Quantity > 0)
            .GroupBy(s => s.Definition.Denomination is { } denomination ? $"coin:{denomination}" : $"item:{s.Definition.Id}")
            .Select(group => {
                var definition = group.First().Definition;
                var quantity = group.Aggregate(BigInteger.Zero, static (sum, s) => sum + s.Quantity);
                // N0 with the invariant culture inserts separators, so 12000 prints as 12,000.
                var amount = quantity.ToString("N0", CultureInfo.InvariantCulture);
                return definition.Denomination is { } denomination
                    ? $"{amount} {denomination} {(quantity == 1 ? "Coin" : "Coins")}"
                    : quantity == 1 ? definition.Name : $"{amount} × {definition.Name}";
            })
            .ToArray();
        // No entries give an empty string and one gives itself. Two entries give "A and B", and
        // three give "A, B and C".
        return dropped.Length < 2 ? string.Join("", dropped) : $"{string.Join(", ", dropped.SkipLast(1))} and {dropped[^1]}";
    }
}
