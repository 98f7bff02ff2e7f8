/*
 * Defines the rules for a paid encounter on floor 95 and for rare drops from deep regular
 * creatures. DeepNetherHeather prices payment steps, totals what has been paid, limits casting by
 * turn and sight, and rejects saves whose encounter fields or position contradict each other.
 * DeepRewards loads its weights once, on first use, and uses them to build ring tables and roll
 * titanium gear.
 */
using System;
using System.Linq;
using System.Numerics;
namespace DungeonsOfDespair.GameLogic;

public sealed record HeatherPayment(Guid Token, bool Valid, string Message, BigInteger Amount);

public static class DeepNetherHeather
{
    public const int Floor = 95;
    public static CreatureDefinition Definition { get; } = new("deep_nether_heather", "Deep Nether Heather", 10000, 10000, 60, 72, 35, 0);
    /// <summary>
    /// Step i costs 100 units of the denomination whose enum value is i.
    /// </summary>
    public static BigInteger Demand(int step) => 100 * Currency.UnitValue((Denomination)step);
    /// <summary>
    /// Sums the demands of steps 0 through payments minus one, so Total(0) is zero and Total(2) is
    /// Demand(0) plus Demand(1).
    /// </summary>
    public static BigInteger Total(int payments) => Enumerable.Range(0, payments).Aggregate(BigInteger.Zero, (n, i) => n + Demand(i));

    /// <summary>Line of sight within six squares, on every third turn.</summary>
    public static bool CanCast(DungeonMap map, GridPosition source, GridPosition target, int turn) =>
        turn % 3 == 0 && GridVisibility.HasLineOfSight(map, source, target, 6);

    public static void Validate(SessionSave save)
    {
        var heather = save.Heather;
        if (heather is null) return;
        // Any payment or confrontation requires Met, and five payments require a confrontation.
        // Hitpoints reach zero exactly when Escaped, and escaping requires a confrontation. Before
        // a confrontation, hitpoints must be the full 10000.
        if (save.Floors.FirstOrDefault(f => f.Id == Floor) is not { } heatherFloor ||
            heather.Payments is < 0 or > 5 || heather.Given != Total(heather.Payments) ||
            heather.Hitpoints is < 0 or > 10000 ||
            !(heather.Payments <= 0 && !heather.Confronted || heather.Met) ||
            (heather.Payments == 5 && !heather.Confronted) ||
            heather.Escaped != (heather.Hitpoints == 0) ||
            (heather.Escaped && !heather.Confronted) ||
            (!heather.Confronted && heather.Hitpoints != 10000))
            throw new SaveValidationException("Invalid Heather encounter state.");
        var map = new DungeonMap(heatherFloor.Rows);
        // The square must be walkable. Before a confrontation, exactly one GridPathField.Steps
        // neighbour may be walkable. Unless escaped, the square must not hold a living creature, a
        // floor-95 sinkhole, or the player on this floor.
        if (!map.IsWalkable(heather.Position) ||
            !heather.Confronted && GridPathField.Steps.Count(s => map.IsWalkable(new(heather.Position.X + s.X, heather.Position.Y + s.Y))) != 1 ||
            (!heather.Escaped && (heatherFloor.Creatures.Any(c => c.Hp > 0 && c.Position == heather.Position) ||
                save.Atmosphere?.Sinkholes.Any(s => s.Floor == Floor && s.Position == heather.Position) == true ||
                (save.CurrentFloor == Floor && save.Player.Pose.Position == heather.Position))))
            throw new SaveValidationException("Invalid Heather encounter location.");
    }
}

/// <summary>Data-backed rare-equipment weights for Deep Nether 16+ regular creatures.</summary>
public sealed record DeepRewardRules(int RingDenominator, int OrdinaryRegeneration, int KnightRegeneration,
    int OrdinaryModerate, int KnightModerate, int TitaniumDenominator, int[] OrdinaryTitanium, int[] KnightTitanium);

public static class DeepRewards
{
    /// <summary>
    /// If Load throws, the type fails to initialize and every later use fails too.
    /// </summary>
    public static DeepRewardRules Rules { get; } = Load();
    private static readonly string[] eligible = ["goblin", "skeleton_warrior", "cave_troll", "fallen_knight"];

    public static RareRingTable Rings(string species)
    {
        var knight = species == "fallen_knight";
        var weights = new[] { new RingRewardWeight("ring_regeneration", knight ? Rules.KnightRegeneration : Rules.OrdinaryRegeneration),
            new("ring_strength", 20), new("ring_wisdom", 20), new("ring_magica", 20), new("ring_protection", 20),
            new("ring_moderate_strength", knight ? Rules.KnightModerate : Rules.OrdinaryModerate) };
        // The leftover weight is the no-ring share, which Load keeps positive: a denominator of
        // 1000 with weights 5 and 5 leaves 1000 − 90 = 910.
        return new(16, Rules.RingDenominator - weights.Sum(r => r.Weight), eligible, weights);
    }

    public static EquipmentInstance? Titanium(IRandomSource random, string creature, int floor, string source, bool boosted = false)
    {
        // Goblins can drop rings but never titanium.
        if (floor < 16 || creature is not ("skeleton_warrior" or "cave_troll" or "fallen_knight")) return null;
        // In the boosted path this draw is skipped and RewardRoll consumes the randomness instead.
        var roll = boosted ? 0 : random.NextInclusive(1, Rules.TitaniumDenominator);
        var weights = creature == "fallen_knight" ? Rules.KnightTitanium : Rules.OrdinaryTitanium;
        string[] ids = ["titanium_sword", "titanium_battle_axe", "titanium_armor"];
        if (boosted)
        {
            var index = SorcererRings.RewardRoll(random, Rules.TitaniumDenominator,
                weights.Select((w, i) => floor < EquipmentCatalog.Definitions[ids[i]].MinimumFloor ? 0 : w).ToArray(), true);
            // Items deeper than this floor get weight zero, and an index of ids.Length means
            // nothing was chosen.
            if (index == ids.Length) return null;
            var d = EquipmentCatalog.Definitions[ids[index]];
            // Durability runs from half the maximum, rounded down, up to the maximum: 22 to 45 for
            // a maximum of 45.
            return new($"{source}-titanium", d, random.NextInclusive(d.MaximumDurability / 2, d.MaximumDurability));
        }
        for (var i = 0; i < ids.Length; i++)
        {
            if (floor < EquipmentCatalog.Definitions[ids[i]].MinimumFloor) continue;
            // With weights 3, 2, 1 and a roll of 4, the sword leaves 1 and the axe brings it to
            // −1, so the axe drops. Skipped items add their share to the no-drop chance.
            roll -= weights[i];
            if (roll <= 0) { var d = EquipmentCatalog.Definitions[ids[i]]; return new($"{source}-titanium", d, random.NextInclusive(d.MaximumDurability / 2, d.MaximumDurability)); }
        }
        // Reached when the roll exceeds the weights of all items allowed on this floor.
        return null;
    }

    private static DeepRewardRules Load()
    {
        var rules = ConsumableCatalog.Read<DeepRewardRules>("deep-rewards.json");
        // Each no-drop remainder must stay positive. The 80 counts the four fixed ring weights of
        // 20.
        if (rules.RingDenominator <= 0 || rules.TitaniumDenominator <= 0 ||
            new[] { rules.OrdinaryRegeneration, rules.KnightRegeneration, rules.OrdinaryModerate, rules.KnightModerate }.Any(n => n <= 0) ||
            rules.OrdinaryRegeneration + rules.OrdinaryModerate + 80 >= rules.RingDenominator ||
            rules.KnightRegeneration + rules.KnightModerate + 80 >= rules.RingDenominator ||
            new[] { rules.OrdinaryTitanium, rules.KnightTitanium }.Any(a => a.Length != 3 || a.Any(n => n <= 0) || a.Sum() >= rules.TitaniumDenominator))
            throw new ArgumentException("Invalid deep reward weights.");
        return rules;
    }
}
