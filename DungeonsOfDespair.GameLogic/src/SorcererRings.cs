/*
 * Defines the exclusive sorcerer rings along with their id constants, and provides weighted random
 * choice in which "quality" outcomes get a boosted combined chance. An unboosted reward roll
 * subtracts weights from a draw in 1..denominator. A boosted roll adds a non-quality remainder
 * outcome and hands the choice to the proportional picker, which raises the total quality share by
 * a factor of 1.5.
 */
using System.Collections.Generic;
using System.Linq;

namespace DungeonsOfDespair.GameLogic;

/// <summary>Authored definitions and helpers for the exclusive sorcerer ring family.</summary>
public static class SorcererRings
{
    public static IReadOnlyList<RingDefinition> Definitions { get; } =
    [
        new("ring_sorcerer_regeneration", "Sorcerer's Ring of Regeneration", "Exclusive: restore 1 HP per 10 successful grid moves while equipped. Does not stack; partial progress pauses while unequipped. Inactive in trials.", 10, 1, 0, 0, 0, 0, 66, false, 1000000, 0),
        new("ring_sorcerer_fortitude", "Ring of Magical Fortitude", "Exclusive: +100 maximum MP while equipped; removing it clamps current MP. Inactive in trials.", 10, 0, 0, 0, 0, 0, 66, false, 1000000, 0),
        new("ring_sorcerer_luck", "Ring of Great Luck", "Exclusive: eligible quality loot chances ×1.5, without extra rolls or guaranteed rare rewards. Inactive in trials.", 10, 0, 0, 0, 0, 0, 66, false, 1000000, 0),
        new("ring_sorcerer_evasion", "Ring of Great Evasion", "Exclusive: every second successful escape movement may add one safe separation square. Inactive in trials.", 10, 0, 0, 0, 0, 0, 66, false, 1000000, 0),
        new("ring_sorcerer_night_sight", "Ring of Night Sight", "Exclusive: pale-blue corridor illumination, without revealing unseen map cells. Inactive in trials.", 10, 0, 0, 0, 0, 0, 66, false, 1000000, 0),
    ];
    public const int Price = 1000000;
    public const string Regeneration = "ring_sorcerer_regeneration";
    public const string Fortitude = "ring_sorcerer_fortitude";
    public const string Luck = "ring_sorcerer_luck";
    public const string Evasion = "ring_sorcerer_evasion";
    public const string Night = "ring_sorcerer_night_sight";
    /// <summary>
    /// Does a linear match against the ids in Definitions.
    /// </summary>
    public static bool IsExclusive(string id) => Definitions.Any(r => r.Id == id);
    public static string Instance(string id) => "exclusive-" + id;
    public static int QualityChoice(IRandomSource random, IReadOnlyList<int> weights, IReadOnlyList<bool> quality)
    {
        // The lists must be the same non-empty length, with non-negative weights whose sum is
        // positive.
        if (weights.Count != quality.Count || weights.Count == 0 || weights.Any(w => w < 0) || weights.Sum(w => (long)w) <= 0) throw new ArgumentException("Invalid quality weights.");
        double total = weights.Sum(w => (long)w), high = weights.Where((_, i) => quality[i]).Sum(w => (long)w);
        // Example: weights [10, 90] with quality [true, false] give high 10, total 100 and share
        // 0.15; if every weight is quality, share is exactly 1, and otherwise the share is capped
        // just below 1.
        double share = high == total ? 1 : Math.Min(.999999999, high / total * 1.5);
        // Draws n from NextInclusive(1, 1000000000) and maps it to (n − 0.5) / 1e9, the midpoint
        // of one of 1e9 equal slots between 0 and 1.
        double roll = (random.NextInclusive(1, 1000000000) - .5) / 1000000000;
        double sum = 0;
        for (int i = 0; i < weights.Count; i++)
        {
            // Quality entries split the boosted share in proportion to their weights, and the rest
            // split 1 − share; in the example above, index 0 covers 0.15 and index 1 covers the
            // remaining 0.85, and zero-weight entries cover nothing.
            sum += quality[i] ? (high == 0 ? 0 : share * weights[i] / high) : (total == high ? 0 : (1 - share) * weights[i] / (total - high));
            if (roll < sum) return i;
        }
        // This is reached only when floating-point rounding leaves the cumulative sum at or below
        // the roll.
        return weights.Count - 1;
    }
    public static int RewardRoll(IRandomSource random, int denominator, int[] weights, bool boosted)
    {
        if (!boosted)
        {
            int roll = random.NextInclusive(1, denominator);
            // Example: with denominator 100 and weights [5, 10], roll 12 becomes 7 and then −3, so
            // it picks index 1; roll 20 never reaches 0 and returns 2, meaning no reward.
            for (int i = 0; i < weights.Length; i++) { roll -= weights[i]; if (roll <= 0) return i; }
            return weights.Length;
        }
        // The appended remainder entry sits at index weights.Length, so boosted and unboosted
        // rolls share the same "no reward" index; weights summing above the denominator make the
        // remainder negative, which QualityChoice rejects.
        int[] all = [.. weights, denominator - weights.Sum()];
        var chances = new List<bool>(weights.Select(_ => true)) { false };
        return QualityChoice(random, all, chances);
    }
}
