/*
 * Supplies creature, map, hazard and loot rules for floors 68 through 82. Five of the strongest
 * floor-65 creatures return with rescaled stats, and three more join at floors 72, 76 and 80. Pool
 * and Definition branch on the same Returning set and start floors, so spawn weights and stat
 * scaling stay consistent. Equipment rewards try a rare ring first, then a gated roll for a nether
 * item.
 */
namespace DungeonsOfDespair.GameLogic;

public static class LowerAbyss
{
    /// <summary>
    /// Built once at type initialisation and ranked by Power; OrderByDescending is stable, so ties
    /// keep their floor-65 pool order.
    /// </summary>
    public static readonly string[] Returning = ForsakenDepths.Pool(65)
        .Distinct().OrderByDescending(id => Power(DepthDifficulty.Definition(id, 65, 0))).Take(5).ToArray();

    /// <summary>
    /// For example, 200 hitpoints, 30 maximum damage and 10 defense give 200 + 120 + 40 = 360.
    /// </summary>
    public static int Power(CreatureDefinition d) => d.MaximumHitpoints + 4 * d.MaximumDamage + 4 * d.Defense;
    public static GridPosition CitadelDescent => new(13, 1);
    public static bool Eligible(string id, int floor) => floor is >= 68 and <= 82 && (Returning.Contains(id)
        || id == "rotting_colossus" && floor >= 72 || id == "infernal_drake" && floor >= 76 || id == "shadow_wraith" && floor >= 80);

    /// <summary>
    /// Both sides grow by 2 every four floors through integer division: 66 at floor 68, 68 at floor
    /// 72, 72 at floor 80.
    /// </summary>
    public static GenerationParameters Parameters(int floor) => floor is < 68 or > 82 ? throw new ArgumentOutOfRangeException(nameof(floor))
        : new(66 + 2 * ((floor - 68) / 4), 66 + 2 * ((floor - 68) / 4), 20, 3, 7, 55);
    /// <summary>
    /// Integer arithmetic: floor 75 gives 26 + 42 / 14 = 29, and floor 82 gives 32.
    /// </summary>
    public static int Population(int floor) => 26 + (floor - 68) * 6 / 14;

    /// <summary>
    /// Returning creatures get four copies each, except abyssal_behemoth with one; unlocked late
    /// creatures get 2 + (floor - 68) / 5 copies, so 4 at floor 80.
    /// </summary>
    public static string[] Pool(int floor) => Returning.SelectMany(id => Enumerable.Repeat(id, id == "abyssal_behemoth" ? 1 : 4))
        .Concat(new[] { "rotting_colossus", "infernal_drake", "shadow_wraith" }.Where(id => Eligible(id, floor))
            .SelectMany(id => Enumerable.Repeat(id, 2 + (floor - 68) / 5))).ToArray();

    public static CreatureDefinition Definition(string id, int floor, int variant)
    {
        var definition = CreatureDefinitions.Definitions[id];
        var bonus = floor - 68;
        if (Returning.Contains(id))
        {
            definition = DepthDifficulty.Definition(id, 65, 0);
            // Capped at 400 through floor 72, 500 through 77, then 650; for example, 300 base at
            // floor 70 with variant 0 gives 270 + 14 = 284.
            var hitpoints = Math.Min(400 + (floor <= 72 ? 0 : floor <= 77 ? 100 : 250),
                (int)(definition.MaximumHitpoints * 0.9) + bonus * 7 + variant);
            return definition with { MinimumHitpoints = hitpoints - 55, MaximumHitpoints = hitpoints,
                MinimumDamage = definition.MinimumDamage + bonus / 7, MaximumDamage = definition.MaximumDamage + bonus / 7,
                Defense = definition.Defense + bonus / 7, ExperienceReward = definition.ExperienceReward + 300 + bonus * 35 };
        }
        var start = id == "rotting_colossus" ? 72 : id == "infernal_drake" ? 76 : 80;
        // A drake on floor 79 gains 3 × 20 = 60 hitpoints.
        var scaled = (floor - start) * (id == "rotting_colossus" ? 24 : 20);
        return definition with { MinimumHitpoints = definition.MinimumHitpoints + scaled, MaximumHitpoints = definition.MaximumHitpoints + scaled + variant,
            MinimumDamage = definition.MinimumDamage + (floor - start) / 5, MaximumDamage = definition.MaximumDamage + (floor - start) / 5,
            ExperienceReward = definition.ExperienceReward + (floor - start) * 45 };
    }

    /// <summary>
    /// Three bands; for example, floor 77 gives a first value of .32 and a third value of 11.
    /// </summary>
    public static EnvironmentalProfile Profile(int floor) => floor <= 72 ? new(.65f, .012f, 0, 0, 0)
        : floor <= 77 ? new(.48f - (floor - 73) * .04f, .018f, 3 + (floor - 73) * 2, .08f + (floor - 73) * .025f, 15 + (floor - 73) * 8)
        : new(.25f - (floor - 78) * .02f, .025f, 15 + (floor - 78) * 4, .22f + (floor - 78) * .035f, 60 + (floor - 78) * 7);

    internal static IReadOnlyList<EquipmentInstance> EquipmentReward(IRandomSource random, string species, int floor, string source, bool boosted)
    {
        var bonus = floor - 68;
        var ring = new[] { new RingRewardWeight("ring_moderate_strength", 220 + bonus * 5), new RingRewardWeight("ring_great_strength", 110 + bonus * 4),
            new RingRewardWeight("ring_regeneration", 6 + bonus / 3), new RingRewardWeight("ring_wisdom", 80 + bonus * 3), new RingRewardWeight("ring_magica", 80 + bonus * 3), new RingRewardWeight("ring_protection", 80 + bonus * 3) };
        // The rare table gets the weight left over by the ring weights; at floor 68 that is 10000
        // - 576 = 9424.
        var rare = RareRingRewards.Roll(random, species, floor, source, new RareRingTable(68, 10000 - ring.Sum(w => w.Weight),
            Pool(floor).Distinct().ToArray(), ring), boosted);
        if (rare != null) return [rare];
        if (SorcererRings.RewardRoll(random, 10000, new[] { 450 + bonus * 20 }, boosted) != 0) return Array.Empty<EquipmentInstance>();
        var netherEquipment = EquipmentCatalog.Definitions.Values.Where(d => d.Id.StartsWith("nether_") && d.MinimumFloor <= floor).ToArray();
        var definition = netherEquipment[random.NextInclusive(0, netherEquipment.Length - 1)];
        // Durability is drawn between half and full of the item's maximum.
        return [new EquipmentInstance(source + "-abyss", definition, random.NextInclusive(definition.MaximumDurability / 2, definition.MaximumDurability))];
    }
}
