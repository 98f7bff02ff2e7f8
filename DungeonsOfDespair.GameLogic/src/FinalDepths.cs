/*
 * Describes floors 83 to 98: map sizes, populations, which species may appear and how often, how
 * creature stats grow with depth, per-floor environment values, the void archon's spell timing and
 * the equipment rolled on a kill. Tables are indexed by floor - 83, and returning species are
 * rebuilt from their floor-82 definitions.
 */
namespace DungeonsOfDespair.GameLogic;

using System;
using System.Linq;

/// <summary>The named final depths.</summary>
public static class FinalDepths
{
    /// <summary>
    /// Sixteen entries each, one per floor from 83 to 98.
    /// </summary>
    private static readonly int[] Sizes = [74, 74, 76, 76, 78, 80, 80, 82, 82, 84, 86, 88, 90, 90, 92, 94];
    private static readonly int[] Populations = [32, 33, 33, 34, 35, 35, 36, 37, 37, 38, 39, 39, 40, 42, 43, 44];
    /// <summary>Distinct returning assault pool.</summary>
    public static readonly string[] Returning = LowerAbyss.Pool(82).Distinct().ToArray();
    /// <summary>Whether a species may generate on a final floor.</summary>
    public static bool Eligible(string id, int floor) => floor is >= 83 and <= 98 &&
        (Returning.Contains(id) || id == "abyssal_guardian" && floor >= 88 || id == "void_archon" && floor >= 93);
    /// <summary>Generation setup for a final floor.</summary>
    public static GenerationParameters Parameters(int floor)
    {
        if (floor is < 83 or > 98) throw new ArgumentOutOfRangeException(nameof(floor));
        // Maps are square, with the side taken from Sizes: floor 83 gives 74 and floor 98 gives
        // 94.
        return new(Sizes[floor - 83], Sizes[floor - 83], 20, 3, 7, 55);
    }

    /// <summary>Monster population for a final floor.</summary>
    public static int Population(int floor) => Populations[floor - 83];
    /// <summary>Returning pool plus unique final guardians.</summary>
    public static string[] Pool(int floor) => Returning.SelectMany(id =>
        Enumerable.Repeat(id, id == "abyssal_behemoth" ? 1 : 5)).Concat(floor >= 88 ? ["abyssal_guardian"] : []).Concat(floor >= 93 ? ["void_archon"] : []).ToArray();

    public static CreatureDefinition Definition(string id, int floor, int variant)
    {
        if (Returning.Contains(id))
        {
            // Each floor past 82 adds 8 hitpoints and 60 experience, and every 8 floors add 1
            // damage and 1 defense; at floor 90, step 8 gives +64 hitpoints, +1 damage and
            // defense, and +480 experience.
            var source = DepthDifficulty.Definition(id, 82, variant); var step = floor - 82;
            return source with { MinimumHitpoints = source.MinimumHitpoints + step * 8, MaximumHitpoints = source.MaximumHitpoints + step * 8,
                MinimumDamage = source.MinimumDamage + step / 8, MaximumDamage = source.MaximumDamage + step / 8, Defense = source.Defense + step / 8,
                ExperienceReward = source.ExperienceReward + step * 60 };
        }
        // The guardian counts from floor 88 and any other id from 93; a guardian on floor 93 with
        // variant 1 has progression 5, a bonus of 5*30+1*20 = 170 hitpoints, +1 damage and
        // defense, and +600 experience.
        var definition = CreatureDefinitions.Definitions[id]; var progression = floor - (id == "abyssal_guardian" ? 88 : 93);
        var bonus = progression * (id == "abyssal_guardian" ? 30 : 60) + variant * (id == "abyssal_guardian" ? 20 : 40);
        return definition with { MinimumHitpoints = definition.MinimumHitpoints + bonus, MaximumHitpoints = definition.MaximumHitpoints + bonus,
            MinimumDamage = definition.MinimumDamage + progression / 5, MaximumDamage = definition.MaximumDamage + progression / 5,
            Defense = definition.Defense + progression / 5, ExperienceReward = definition.ExperienceReward + progression * (id == "abyssal_guardian" ? 120 : 200) };
    }

    public static EnvironmentalProfile Profile(int floor)
    {
        // Every value is linear in depth; at floor 98 (depth 15) the arguments are 0.10, 0.033,
        // 79, 0.77 and 98, the last capped by Math.Min.
        var depth = floor - 83;
        return new(0.16f - depth * 0.004f, 0.027f + depth * 0.0004f, 34 + depth * 3,
            0.38f + depth * 0.026f, Math.Min(98, 89 + depth));
    }

    /// <summary>Void archon interval spell within line of sight.</summary>
    public static bool CanCast(DungeonMap map, Creature c, GridPosition target, int turn) =>
        c.Definition.Id == "void_archon" && turn % 4 == 0 && GridVisibility.HasLineOfSight(map, c.Position, target, 6);
    internal static System.Collections.Generic.IReadOnlyList<EquipmentInstance> EquipmentReward(IRandomSource random, string species, int floor, string source, bool boosted)
    {
        var offset = floor - 83;
        // Ring weights grow with depth and the rest of 10000 is the no-ring share: at floor 83
        // they sum to 870, leaving 9130.
        var ringWeights = new RingRewardWeight[] { new(RingIds.ModerateStrength, 300 + offset * 3), new(RingIds.GreatStrength, 180 + offset * 3),
            new(RingIds.Wisdom, 130 + offset * 2), new(RingIds.Magica, 130 + offset * 2), new(RingIds.Protection, 130 + offset * 2) };
        var ring = RareRingRewards.Roll(random, species, floor, source, new(83, 10000 - ringWeights.Sum(weight => weight.Weight), Pool(floor).Distinct().ToArray(), ringWeights), boosted);
        if (ring is not null) return [ring];
        var sorcerer = species is "abyssal_guardian" or "void_archon";
        // Guardians and archons use a flat 1200 weight, others 750 plus 10 per floor past 83; any
        // result other than 0 yields no item.
        if (SorcererRings.RewardRoll(random, 10000, new[] { sorcerer ? 1200 : 750 + offset * 10 }, boosted) != 0) return [];
        var definitions = EquipmentCatalog.Definitions.Values.Where(definition => definition.Id.StartsWith("final_") && definition.MinimumFloor <= floor).ToArray();
        // Picks uniformly among final_ items unlocked by this floor, with durability between half
        // the maximum (rounded down) and the maximum.
        var selected = definitions[random.NextInclusive(0, definitions.Length - 1)];
        return [new(source + "-final", selected, random.NextInclusive(selected.MaximumDurability / 2, selected.MaximumDurability))];
    }
}
