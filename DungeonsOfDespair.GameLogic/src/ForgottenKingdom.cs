/*
 * Gives the fixed bazaar arrival point, the species whose kills roll Kingdom equipment, and the
 * reward roll itself, which picks a prefix band and then a random matching item.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DungeonsOfDespair.GameLogic;

/// <summary>Forgotten Kingdom arrival point and equipment rewards.</summary>
public static class ForgottenKingdom
{
    /// <summary>Descent position into the bazaar.</summary>
    public static GridPosition BazaarDescent => new(17, 1);

    /// <summary>Species whose kills roll Kingdom equipment rewards.</summary>
    public static bool Species(string id) => id is DirectorIds.UndeadBrute or DirectorIds.AcidLizardman or
        DirectorIds.AncientDragon or DirectorIds.PhaseWraith;

    internal static IReadOnlyList<EquipmentInstance> EquipmentReward(IRandomSource random, string species, int floor, string source, bool boosted = false)
    {
        if (!Species(species)) return [];
        // A boosted roll picks a weighted band and maps it to a representative roll of 1, 11 or
        // 10000, so the thresholds below apply unchanged, with the dragonforged weight 0 below
        // floor 41. Unboosted, 1 to 10 gives dragonforged_ from floor 41 on, and anything up to
        // 210 gives obsidian_.
        var roll = boosted ? new[] { 1, 11, 10000 }[SorcererRings.RewardRoll(random, 10000, new[] { floor >= 41 ? 10 : 0, floor >= 41 ? 200 : 210 }, true)] : random.NextInclusive(1, 10000);
        var prefix = floor >= 41 && roll <= 10 ? "dragonforged_" : roll <= 210 ? "obsidian_" : "";
        if (prefix.Length == 0) return [];
        var definitions = EquipmentCatalog.Definitions.Values.Where(d => d.Id.StartsWith(prefix) && d.MinimumFloor <= floor).ToArray();
        if (definitions.Length == 0) return [];
        var selected = definitions[random.NextInclusive(0, definitions.Length - 1)];
        return [new(source + "-kingdom", selected, random.NextInclusive(selected.MaximumDurability / 2, selected.MaximumDurability))];
    }
}
