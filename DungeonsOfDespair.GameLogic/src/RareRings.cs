/*
 * Rolls an optional rare ring for a creature from a weighted table, which is the JSON table below
 * floor 16 and a per-creature deep table from floor 16 on. A plain roll walks cumulative weights,
 * and a boosted roll passes weights and an eligibility mask to SorcererRings.QualityChoice.
 */
using System;
using System.Linq;

namespace DungeonsOfDespair.GameLogic;

public sealed record RareRingTable(int MinimumFloor, int NoRingWeight, string[] Creatures, RingRewardWeight[] Rewards);

public static class RareRingRewards
{
    public static RareRingTable Table { get; } = ConsumableCatalog.Read<RareRingTable>("rare-rings.json");

    public static EquipmentInstance? Roll(IRandomSource random, string creature, int floor, string source, RareRingTable? table = null, bool boosted = false)
    {
        table ??= floor >= 16 ? DeepRewards.Rings(creature) : RareRingRewards.Table;
        // Malformed tables throw: minimum floor under 11, non-positive weights, no rewards or an
        // id missing from RingCatalog.
        if (table.MinimumFloor < 11 || table.NoRingWeight <= 0 || table.Rewards.Length == 0 || Array.Exists(table.Rewards, r => r.Weight <= 0 || !RingCatalog.Definitions.ContainsKey(r.Id))) throw new ArgumentException("Invalid rare ring table.");
        if (floor < table.MinimumFloor || !Array.Exists(table.Creatures, id => id == creature)) return null;
        if (boosted)
        {
            bool[] eligible = Array.ConvertAll(table.Rewards, r =>
                floor >= RingCatalog.Definitions[r.Id].MinimumLootFloor && (RingCatalog.Definitions[r.Id].OrdinaryLootEnabled || r.Id == "ring_regeneration" || floor >= 46 && r.Id == "ring_great_strength") && !SorcererRings.IsExclusive(r.Id));
            int pick = SorcererRings.QualityChoice(random, [table.NoRingWeight, .. table.Rewards.Select(r => r.Weight)], [false, .. eligible]);
            // Slot 0 is the no-ring weight and is masked ineligible; ring_regeneration may be
            // picked but still yields no ring.
            return pick == 0 || !eligible[pick - 1] || table.Rewards[pick - 1].Id == "ring_regeneration" ? null : new EquipmentInstance(source + "-ring", EquipmentCatalog.Definitions[table.Rewards[pick - 1].Id]);
        }
        // The checked sum throws on overflow. E.g. no-ring 50 with rewards of 30 and 20: a roll of
        // 60 leaves 10, landing on the first reward.
        int remaining = random.NextInclusive(1, checked(table.NoRingWeight + table.Rewards.Sum(r => r.Weight)));
        if (remaining <= table.NoRingWeight) return null;
        remaining -= table.NoRingWeight;
        foreach (var reward in table.Rewards)
        {
            // A landed reward that fails the floor or exclusivity gates gives null instead of
            // rerolling.
            if (remaining <= reward.Weight)
                return reward.Id != "ring_regeneration" && !SorcererRings.IsExclusive(reward.Id) &&
                    floor >= RingCatalog.Definitions[reward.Id].MinimumLootFloor && (RingCatalog.Definitions[reward.Id].OrdinaryLootEnabled || floor >= 46 && reward.Id == "ring_great_strength")
                    ? new EquipmentInstance(source + "-ring", EquipmentCatalog.Definitions[reward.Id]) : null;
            remaining -= reward.Weight;
        }
        throw new InvalidOperationException("Invalid weighted roll.");
    }
}
