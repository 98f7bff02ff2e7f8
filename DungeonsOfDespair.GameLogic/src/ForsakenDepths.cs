/*
 * Describes floors 46 to 65: when each giant unlocks, map size and population formulas, the spawn
 * pool, a guaranteed ring on floor 60, and a ring table whose weights rise in four bands.
 * EquipmentReward tries that ring table first and falls back to a runesteel or abyssal item roll
 * only when no ring drops.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DungeonsOfDespair.GameLogic;

/// <summary>Forsaken Kingdom floors whose giants join the returning resident clans.</summary>
public static class ForsakenDepths
{
    /// <summary>First floor on which each giant becomes available.</summary>
    public static readonly IReadOnlyDictionary<string, int> FirstFloors = new Dictionary<string, int>
    {
        [DirectorIds.PlagueRevenant] = 46, [DirectorIds.FungalColossus] = 49, [DirectorIds.AbyssalSerpent] = 52,
        [DirectorIds.InfernalSentinel] = 55, [DirectorIds.DreadLich] = 59, [DirectorIds.AbyssalBehemoth] = 62
    };

    /// <summary>Generation setup for a Forsaken Kingdom floor.</summary>
    public static GenerationParameters Parameters(int floor)
    {
        if (floor is < 46 or > 65) throw new ArgumentOutOfRangeException(nameof(floor));
        // The side grows by 2 every 3 floors and the last argument by 1 every 2: floor 46 gives 52
        // and 50, floor 65 gives 64 and 59.
        var size = 52 + 2 * ((floor - 46) / 3);
        return new(size, size, 20, 3, 7, 50 + (floor - 46) / 2);
    }

    /// <summary>Monster population for a Forsaken Kingdom floor.</summary>
    public static int Population(int floor) => 16 + (floor - 46) * 10 / 19;

    /// <summary>Every available giant and the flying resident clans.</summary>
    public static string[] Pool(int floor) =>
        FirstFloors.Where(pair => pair.Value <= floor)
            .SelectMany(pair => Enumerable.Repeat(pair.Key, pair.Key == DirectorIds.AbyssalBehemoth ? 1 : 5))
            .Concat([DirectorIds.AncientDragon, DirectorIds.AncientDragon, DirectorIds.PhaseWraith, DirectorIds.PhaseWraith]).ToArray();

    /// <summary>Guaranteed ring for defeating the last creature of floor 60 when it was not renewed.</summary>
    public static EquipmentInstance? GuaranteedRing(int floor, Creature target, IReadOnlyList<Creature> population) =>
        floor == 60 && !target.Renewed && ReferenceEquals(target, population.LastOrDefault())
            ? new(target.IdOnFloor(floor) + "-guardian-ring", EquipmentCatalog.Definitions[RingIds.GreatStrength]) : null;

    /// <summary>Floor-band reward shift: valuable finds intensify through the Depths.</summary>
    public static RareRingTable RingTable(int floor)
    {
        // Floors 46 to 50 are band 0, 51 to 55 band 1, 56 to 60 band 2, and later floors band 3;
        // the no-ring share is 9799 at band 0 and 9526 at band 3.
        var band = Math.Clamp((floor - 46) / 5, 0, 3);
        var weights = new RingRewardWeight[]
        {
            new(RingIds.ModerateStrength, 80 + 40 * band), new(RingIds.GreatStrength, 30 + 20 * band),
            new(RingIds.Regeneration, 1 + band), new(RingIds.Wisdom, 30 + 10 * band), new(RingIds.Magica, 30 + 10 * band),
            new(RingIds.Protection, 30 + 10 * band)
        };
        // The table's species list is all six giants plus dragons and wraiths, whatever the floor.
        var unique = FirstFloors.Keys.Concat([DirectorIds.AncientDragon, DirectorIds.PhaseWraith]).ToArray();
        return new(46, 10000 - weights.Sum(weight => weight.Weight), unique, weights);
    }

    internal static IReadOnlyList<EquipmentInstance> EquipmentReward(IRandomSource random, string species, int floor, string source, bool boosted = false)
    {
        var ring = RareRingRewards.Roll(random, species, floor, source, RingTable(floor), boosted);
        if (ring is not null) return [ring];
        // Boosted rolls map the chosen band to 1, 41 or 10000, with the abyssal weight 0 before
        // floor 58; unboosted, up to 40 gives abyssal_ from floor 58 on, and up to 400 gives
        // runesteel_.
        var roll = boosted ? new[] { 1, 41, 10000 }[SorcererRings.RewardRoll(random, 10000, new[] { floor >= 58 ? 40 : 0, floor >= 58 ? 360 : 400 }, true)] : random.NextInclusive(1, 10000);
        var prefix = floor >= 58 && roll <= 40 ? "abyssal_" : roll <= 400 ? "runesteel_" : "";
        // An empty prefix matches nothing, so the empty check below covers both a missed roll and
        // a floor with no unlocked items.
        var definitions = EquipmentCatalog.Definitions.Values.Where(d => prefix.Length > 0 && d.Id.StartsWith(prefix) && d.MinimumFloor <= floor).ToArray();
        if (definitions.Length == 0) return [];
        var definition = definitions[random.NextInclusive(0, definitions.Length - 1)];
        return [new(source + "-forsaken", definition, random.NextInclusive(definition.MaximumDurability / 2, definition.MaximumDurability))];
    }
}
