namespace DungeonsOfDespair.GameLogic;

/// <summary>
/// The first dungeon floor: the handcrafted test dungeon with rats, cave spiders and goblins at
/// their base statistics.
/// </summary>
public static class LevelTwoEncounter
{
    /// <summary>
    /// The creatures roll their hitpoints from the combat stream, in the order listed.
    /// </summary>
    public static CombatEncounter Create(PlayerCharacter player, IRandomSource random, ILootGenerator? loot, bool automaticLoot, IEquipmentLootGenerator? equipmentLoot)
    {
        var creatures = new[]
        {
            new Creature(CreatureDefinitions.GiantRat, new(8, 2), random),
            new Creature(CreatureDefinitions.CaveSpider, new(2, 8), random),
            new Creature(CreatureDefinitions.Goblin, new(7, 9), random),
            new Creature(CreatureDefinitions.GiantRat, new(10, 8), random),
        };
        return new CombatEncounter(TestDungeon.CreateMap(), player, creatures, random, null, loot, TestDungeon.Level, automaticLoot, equipmentLoot);
    }
}
