/*
 * Converts coin holdings between an array of five counts, indexed by the Denomination value from
 * smallest to largest, and their total worth, where each count is weighted by Currency.UnitValue.
 * Counts can be read from an inventory, turned into a total or split greedily back into coins, and
 * then written back as currency loot stacks. Exchange works on a copied array and moves value
 * between two denominations only when the conversion leaves no remainder.
 */
using System.Numerics;

namespace DungeonsOfDespair.GameLogic;

/// <summary>Deterministic coin exchange helpers.</summary>
public static class CoinTransactions
{
    /// <summary>Current non-negative balances in ascending denomination order.</summary>
    public static BigInteger[] Balances(Inventory inventory) => Enum.GetValues<Denomination>().Select(inventory.CoinQuantity).ToArray();
    /// <summary>
    /// Accepts exactly five non-negative counts and returns the sum of each count times its
    /// denomination's unit value; any other shape throws.
    /// </summary>
    public static BigInteger Value(IReadOnlyList<BigInteger> coins) => coins.Count == 5 && !coins.Any(n => n < 0) ? coins.Select((n, i) => n * Currency.UnitValue((Denomination)i)).Aggregate(BigInteger.Zero, (a, b) => a + b) : throw new ArgumentException("Invalid coin quantities.");
    /// <summary>Canonical greedy largest-denomination-first coins for a value.</summary>
    public static BigInteger[] Canonical(BigInteger value)
    {
        // Negative values throw, while zero yields five zero counts.
        if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
        BigInteger[] coins = new BigInteger[5];
        // Index 4 is divided first, and each remainder is carried down to the next smaller
        // denomination; any remainder still left after index 0 is not represented in the result.
        for (int i = 4; i >= 0; i--) coins[i] = BigInteger.DivRem(value, Currency.UnitValue((Denomination)i), out value);
        return coins;
    }
    /// <summary>Replaces all coin stacks with stacks built from the given balances, preserving all other items.</summary>
    public static IReadOnlyList<LootStack> ReplaceCoins(IEnumerable<LootStack> inventory, IReadOnlyList<BigInteger> coins)
    {
        // Applies the same five-count, non-negative rule as Value before the inventory is touched.
        if (coins.Count != 5 || coins.Any(n => n < 0)) throw new ArgumentException("Invalid coin quantities.");
        // Removes every currency stack whatever its denomination, and keeps the other stacks in
        // their original order.
        List<LootStack> result = [.. inventory.Where(s => s.Definition.Category != ItemCategory.Currency)];
        // A zero count adds no stack, and each non-zero count gets a freshly built definition
        // whose id is the lowercase denomination plus "_coin"; the explicit cast to long throws
        // OverflowException if a unit value does not fit.
        for (int i = 0; i < 5; i++) if (coins[i] > 0) { var d = (Denomination)i; result.Add(new LootStack(new($"{d.ToString().ToLowerInvariant()}_coin", $"{d} coin", ItemCategory.Currency, 10, (long)Currency.UnitValue(d), LootRarity.Common, 1, 99, d), coins[i])); }
        return result.AsReadOnly();
    }
    public static BigInteger[] Exchange(IReadOnlyList<BigInteger> balances, Denomination from, Denomination to, BigInteger quantity)
    {
        // The source stack must hold at least the requested quantity, and the two denominations
        // must differ and be defined.
        if (!Enum.IsDefined(from) || !Enum.IsDefined(to) || from == to || quantity <= 0 || balances.Count != 5 || balances.Any(n => n < 0) || balances[(int)from] < quantity)
            throw new ArgumentException("Choose a positive whole source-coin quantity that you own, and a different destination.");
        BigInteger sourceValue = quantity * Currency.UnitValue(from);
        // Example: converting q coins of unit value u into a denomination of unit value v gives
        // q·u / v coins, and any nonzero remainder rejects the whole exchange.
        BigInteger destination = BigInteger.DivRem(sourceValue, Currency.UnitValue(to), out BigInteger leftoverValue);
        if (leftoverValue != 0) throw new ArgumentException("That quantity cannot convert exactly. Upward exchanges require complete groups of 100 per step.");
        // The copy leaves the caller's balances unchanged when the result is returned.
        var result = balances.ToArray();
        result[(int)from] -= quantity;
        result[(int)to] += destination;
        return result;
    }
}
