/*
 * Exercises the encounter-level inventory and spell operations against a fresh TestWorld:
 * equipping into slots and swapping weapons, drinking potions, casting known spells, learning a
 * spell from a bought book, reading scrolls on Level 2, and the refusals for full stats, low MP,
 * stale tokens and death. Each test builds its own world with TestWorld.Create and works through
 * world.Current. Within a test, the encounter, the player's inventory and the equipment are shared
 * state that each step changes for the next. Consumables always follow the same order:
 * PrepareConsumable returns a token, and ConfirmConsumable spends it.
 */
using DungeonsOfDespair.GameLogic;
using Xunit;

namespace DungeonsOfDespair.Tests;

/// <summary>Inventory and spell panel jobs, called as InventoryPanel, SpellPanel and DungeonController call them.</summary>
public class InventoryTests
{
    [Fact]
    public void AssigningABackupWeaponAndSwitchingWithQ()
    {
        var world = TestWorld.Create();
        var encounter = world.Current;
        var gear = world.Player.Equipment;
        world.Player.Inventory.Add(new EquipmentInstance("found-sword", EquipmentCatalog.Definitions["short_sword"]).AsLoot());
        // With no backup assigned, SwitchWeapon is expected to refuse; only after the found sword
        // is placed in the backup slot can the swap succeed.
        Assert.False(encounter.SwitchWeapon());

        Assert.True(encounter.Equip("found-sword", EquipmentSlot.Backup));
        Assert.True(encounter.SwitchWeapon());
        Assert.Equal("Short Sword", gear.Weapon.Name);
        // After the swap the sword is active and the starting club sits in the backup slot, so
        // switching exchanges the two weapons rather than dropping one.
        Assert.Equal("starting-club", gear.BackupId);
        encounter.Unequip(EquipmentSlot.Primary);
        // Unequipping the primary leaves the catalog's shared Fists instance as the weapon,
        // checked by reference rather than by name.
        Assert.Same(EquipmentCatalog.Fists, gear.Weapon);
    }

    [Fact]
    public void EquipmentGoesOnlyIntoACompatibleSlot()
    {
        var world = TestWorld.Create();
        var encounter = world.Current;
        // The extra 0 argument makes this a broken sword; SessionJobTests treats the same
        // construction as a broken weapon that is destroyed on discard.
        world.Player.Inventory.Add(new EquipmentInstance("broken-sword", EquipmentCatalog.Definitions["short_sword"], 0).AsLoot());
        // Five expected refusals, one rule each: the club already worn as primary into the backup
        // slot, armour into a weapon slot, a weapon into the body slot, a broken item, and an id
        // that is not in the inventory.
        Assert.False(encounter.Equip("starting-club", EquipmentSlot.Backup));
        Assert.False(encounter.Equip("starting-cloth", EquipmentSlot.Primary));
        Assert.False(encounter.Equip("starting-club", EquipmentSlot.Body));
        Assert.False(encounter.Equip("broken-sword", EquipmentSlot.Primary));
        Assert.False(encounter.Equip("not-carried", EquipmentSlot.Primary));
        // None of the failed calls may disturb the primary weapon that was already equipped.
        Assert.Equal("starting-club", world.Player.Equipment.PrimaryId);
    }

    [Fact]
    public void DrinkingAHealingPotionFromTheInventory()
    {
        var world = TestWorld.Create();
        var encounter = world.Current;
        var player = world.Player;
        // Two potions are given so that one remains after a single drink, as checked further down.
        Town.Give(world, "potion_minor_healing", 2);
        Assert.Equal("HP already full. Potion not consumed.", encounter.ConsumableIneligibility("potion_minor_healing"));
        // At full HP the potion is ineligible, and PrepareConsumable then returns 0 instead of a
        // token, so 0 means no confirmation was opened.
        Assert.Equal(0, encounter.PrepareConsumable("potion_minor_healing"));

        // Damage down to exactly 1 HP leaves room for the whole heal; for example, with a maximum
        // of 30 the player drops to 1 and is expected at 1 + Amount.
        player.TakeDamage(player.MaximumHitpoints - 1);
        var token = encounter.PrepareConsumable("potion_minor_healing");
        var result = encounter.ConfirmConsumable(token);
        Assert.True(result.Success, result.Message);
        Assert.Equal(1 + ConsumableCatalog.Definitions["potion_minor_healing"].Amount, player.CurrentHitpoints);
        Assert.Equal(1, player.Inventory.Stacks.Single(s => s.Definition.Id == "potion_minor_healing").Quantity);
        // Confirming the same token a second time fails, so each token can be spent only once.
        Assert.False(encounter.ConfirmConsumable(token).Success);
    }

    [Fact]
    public void CastingMinorHealingWithHotkeyOne()
    {
        var world = TestWorld.Create();
        var encounter = world.Current;
        var player = world.Player;
        // Hotkey numbers follow the key order of SpellCatalog.Definitions, so hotkeys[0] is hotkey
        // one and hotkeys[1] is hotkey two.
        var hotkeys = SpellCatalog.Definitions.Keys.ToArray();
        Assert.NotNull(player.MagicRules);
        Assert.Equal("You are already at full HP.", encounter.SpellIneligibility(hotkeys[0]));

        player.TakeDamage(10);
        var result = encounter.Cast(hotkeys[0]);
        Assert.True(result.Success, result.Message);
        // A successful cast of hotkey one costs 3 MP.
        Assert.Equal(player.MaximumMagicPoints - 3, player.CurrentMagicPoints);
        // Heal amount is 5 + Wisdom / 3 with integer division, clamped to 5..15; with Wisdom 9
        // that is 5 + 3 = 8, so the player ends at maximum − 10 + 8.
        Assert.Equal(player.MaximumHitpoints - 10 + Math.Clamp(5 + player.EffectiveAttributes.Wisdom / 3, 5, 15), player.CurrentHitpoints);
        // The new character does not know the spell behind hotkey two, so Cast refuses it without
        // casting.
        Assert.Equal("You do not know that spell.", encounter.Cast(hotkeys[1]).Message);
    }

    [Fact]
    public void LearningIlluminateFromALibrarySpellbookAndCastingIt()
    {
        var world = TestWorld.Create();
        var player = world.Player;
        Town.Give(world, "copper_coin", 1);
        Town.Visit(world, "library");
        // One copper coin is expected to be enough to buy the spellbook at the library.
        Assert.True(Town.Trade(world, EconomyAction.Buy, "book_illuminate").Success);

        var encounter = world.Current;
        // Reading a spellbook goes through the same prepare-and-confirm path as a potion.
        var read = encounter.ConfirmConsumable(encounter.PrepareConsumable("book_illuminate"));
        Assert.True(read.Success, read.Message);
        Assert.Contains("illuminate", player.KnownSpells);
        // Once the spell is known, a second copy of the book is refused; StartsWith allows further
        // text after this sentence.
        Assert.StartsWith("You already know Illuminate.", encounter.ConsumableIneligibility("book_illuminate"));
        Assert.True(encounter.Cast("illuminate").Success);
        Assert.True(player.Illuminated);
    }

    [Fact]
    public void ReadingScrollsOnLevelTwo()
    {
        var world = TestWorld.Create();
        // Travel passes the world's current TransitionRevision; taking the entrance from the
        // starting floor lands on floor 2.
        Assert.True(world.TryTravel("entrance", world.TransitionRevision));
        Assert.Equal(2, world.CurrentFloor);
        Town.Give(world, "scroll_map_revelation", 1);
        Town.Give(world, "scroll_ascension", 1);
        var encounter = world.Current;

        // Map revelation marks the explored floor's layout as revealed and uses up the only
        // scroll, so the next check reports it as not carried.
        Assert.True(encounter.ConfirmConsumable(encounter.PrepareConsumable("scroll_map_revelation")).Success);
        Assert.True(encounter.ExploredFloor.LayoutRevealed);
        Assert.Equal("That consumable is not carried.", encounter.ConsumableIneligibility("scroll_map_revelation"));
        // A null ineligibility means the scroll may be used now.
        Assert.Null(encounter.ConsumableIneligibility("scroll_ascension"));
        var ascent = encounter.ConfirmConsumable(encounter.PrepareConsumable("scroll_ascension"));
        // Ascension reports Transported and moves the world from floor 2 up to floor 1.
        Assert.True(ascent.Transported, ascent.Message);
        Assert.Equal(1, world.CurrentFloor);
    }

    [Fact]
    public void MagicPointsStopAtTheMaximumAndACastNeedsItsCost()
    {
        var world = TestWorld.Create();
        var encounter = world.Current;
        var player = world.Player;
        var attributes = player.EffectiveAttributes;
        // Maximum MP is 5 + 3 × Magica + Wisdom, taken from the effective attributes; with Magica
        // 4 and Wisdom 6 that gives 5 + 12 + 6 = 23.
        Assert.Equal(5 + attributes.Magica * 3 + attributes.Wisdom, player.MaximumMagicPoints);
        Town.Give(world, "potion_mana", 1);
        // A new character starts with full MP, so the mana potion is refused.
        Assert.Equal("MP already full or unavailable. Potion not consumed.", encounter.ConsumableIneligibility("potion_mana"));

        player.TakeDamage(10);
        // Leaving only 2 MP is below the 3 MP that the minor heal costs.
        player.SpendMagic(player.CurrentMagicPoints - 2);
        Assert.Equal("Not enough MP. Walk in the dungeon or visit the surface healer.", encounter.Cast("minor_healing").Message);
        // The refused cast changes neither MP nor HP.
        Assert.Equal((2, player.MaximumHitpoints - 10), (player.CurrentMagicPoints, player.CurrentHitpoints));
        player.SpendMagic(2);
        // Starting from 0 MP, the potion's Amount on its own is the expected MP afterwards.
        Assert.True(encounter.ConfirmConsumable(encounter.PrepareConsumable("potion_mana")).Success);
        Assert.Equal(ConsumableCatalog.Definitions["potion_mana"].Amount, player.CurrentMagicPoints);
    }

    [Fact]
    public void StaleConfirmationsAndADeadCharacterChangeNothing()
    {
        var world = TestWorld.Create();
        var encounter = world.Current;
        var player = world.Player;
        Town.Give(world, "potion_minor_healing", 1);
        player.TakeDamage(5);
        var token = encounter.PrepareConsumable("potion_minor_healing");
        // Any move, even a turn on the spot, expires an open confirmation token.
        Assert.True(world.Move(MovementCommand.TurnLeft));
        Assert.Equal("Confirmation expired or already used. Nothing changed.", encounter.ConfirmConsumable(token).Message);
        // The expired confirmation left the 5 damage in place.
        Assert.Equal(player.MaximumHitpoints - 5, player.CurrentHitpoints);

        // Damage equal to the current HP kills the character.
        player.TakeDamage(player.CurrentHitpoints);
        // Once the character is dead, the death check answers before the potion's own HP rule
        // does.
        Assert.Equal("You cannot use a scroll while dead.", encounter.ConsumableIneligibility("potion_minor_healing"));
        Assert.Equal("You cannot cast while dead.", encounter.Cast("minor_healing").Message);
        Assert.False(encounter.Equip("starting-club", EquipmentSlot.Primary));
        // Negative damage is rejected with ArgumentOutOfRangeException rather than treated as
        // healing.
        Assert.Throws<ArgumentOutOfRangeException>(() => player.TakeDamage(-1));
    }
}
