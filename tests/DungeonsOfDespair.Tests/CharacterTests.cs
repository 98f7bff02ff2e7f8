/*
 * Checks character creation with a seeded roll: regenerating covers every attribute value from 3
 * to 12 and no other, a roll can be accepted only once and is then frozen, and the character the
 * test world accepts starts on floor 1 at the settlement spawn with the hitpoints, magic points,
 * level, gear and spells the creation numbers promise.
 */
using DungeonsOfDespair.GameLogic;
using Xunit;

namespace DungeonsOfDespair.Tests;

/// <summary>Rolling and accepting a character, as CharacterCreationScreen does, and the HUD numbers it starts with.</summary>
public class CharacterTests
{
    [Fact]
    public void RollingRegeneratingAndAcceptingACharacterOnlyOnce()
    {
        var creation = new CharacterCreation(new SeededRandom(7));
        var rolled = new HashSet<int>();
        // The union comes before Regenerate so the first roll counts too; Range(3, 10) is 3
        // through 12, so the sorted set must hold exactly those ten values.
        for (int i = 0; i < 100; i++) { rolled.UnionWith(creation.Attributes.Values); creation.Regenerate(); }
        Assert.Equal(Enumerable.Range(3, 10), rolled.Order());

        var attributes = creation.Attributes;
        var player = creation.Accept(TestDungeon.Spawn, null, true);
        Assert.Equal(attributes, player.Attributes);
        // Once accepted, both a second Accept and Regenerate throw InvalidOperationException, and
        // the line after shows the accepted roll stays unchanged.
        Assert.Throws<InvalidOperationException>(() => creation.Accept(TestDungeon.Spawn, null, true));
        Assert.Throws<InvalidOperationException>(creation.Regenerate);
        Assert.Equal(attributes, creation.Attributes);
        // 13 lies above the highest value the rolls produce, and the PlayerCharacter constructor
        // rejects it with ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => new PlayerCharacter(attributes with { Luck = 13 }, TestDungeon.Spawn));
    }

    [Fact]
    public void TheAcceptedCharacterStartsInTheSettlementWithTheNumbersTheScreenPromised()
    {
        var world = TestWorld.Create();
        var player = world.Player;
        var attributes = player.Attributes;
        Assert.Equal((1, SurfaceSettlement.Spawn), (world.CurrentFloor, player.State));
        // Starting hitpoints are 15 plus twice Vitality, so Vitality 8 gives 31; the next line
        // shows the character starts at that maximum.
        Assert.Equal(15 + 2 * attributes.Vitality, attributes.StartingHitpoints);
        Assert.Equal((attributes.StartingHitpoints, attributes.StartingHitpoints), (player.CurrentHitpoints, player.MaximumHitpoints));
        // The same MagicRules arguments used for the promised figure must give both current and
        // maximum magic points, so magic starts full.
        var promisedMagic = new MagicRules(5, 3, 1, 10, 2).Maximum(attributes);
        Assert.Equal((promisedMagic, promisedMagic), (player.CurrentMagicPoints, player.MaximumMagicPoints));
        Assert.Equal((1, 0L, 0), (player.CharacterLevel, player.Experience, player.EquippedRingCount));
        Assert.Equal(("Wooden Club", "Cloth Armor"), (player.Equipment.Weapon.Name, player.Equipment.Body?.Definition.Name));
        Assert.Equal(["minor_healing"], player.KnownSpells);
    }
}
