/*
 * Covers jobs at the level of the world session: upgrade proposals, the local Hall page and
 * public-name rules, the introduction flag across a save and load, HUD values on level-up and
 * afflictions, the special-treasure drop and its timed reveal, and dropping, collecting and
 * destroying loot on the player's square. The proposals are a new Level 66, healing stations,
 * returning creatures and a ladder rescue, each previewed for a token and then confirmed. Confirm
 * succeeds only with the latest token and only if the world has not moved since the preview. A
 * foreign, stale, cancelled or already used token changes nothing, and a failed confirm also drops
 * the open proposal, so a new preview is needed.
 */
using System.Numerics;
using DungeonsOfDespair.GameLogic;
using DungeonsOfDespair.GameLogic.Persistence;
using Xunit;

namespace DungeonsOfDespair.Tests;

/// <summary>Save-menu upgrades and Hall page, the welcome, HUD numbers, special treasure and ground loot.</summary>
public sealed class SessionJobTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("dod-session-").FullName;
    private static LootCatalog Catalog => TestWorld.Catalog;

    public void Dispose() => Directory.Delete(folder, true);

    private sealed class FixedRandom(int value) : IRandomSource
    {
        /// <summary>
        /// Every roll is clamped into the requested range; FixedRandom(1) gives 1 for
        /// NextInclusive(1, 6), 3 for NextInclusive(3, 6) and 0 for NextInclusive(0, 0).
        /// </summary>
        public int NextInclusive(int minimum, int maximum) => Math.Clamp(value, minimum, maximum);
    }

    [Fact]
    public void WorldUpgradeIsPreviewedThenConfirmedByItsToken()
    {
        // A 65-floor world: the save menu offers "Review Level 66 · Prismatic Sanctuary".
        var world = TestWorld.Create();
        // Previewing leaves the world unchanged; the first report line names the level it would
        // add.
        var plan = world.PreviewPrismaticExpansion(Catalog);
        Assert.StartsWith("Add handcrafted Level 66", plan.Report[0]);

        // Confirm returns a new 66-floor world and leaves the original at 65 floors, with the
        // player state carried over unchanged.
        var expanded = world.ConfirmDepthExpansion(plan.Token, Catalog);
        Assert.Equal(66, expanded.Floors.Count);
        Assert.Equal(65, world.Floors.Count);
        Assert.Equal(world.Player.State, expanded.Player.State);
        // The token has been spent, so a second confirm returns null.
        Assert.Null(world.ConfirmDepthExpansion(plan.Token, Catalog));

        // "Review healing-station upgrade (optional)" → Confirm.
        Assert.True(world.CanUpgradeStations);
        var stations = world.PreviewStationUpgrade(Catalog);
        Assert.NotEmpty(stations.Additions);
        Assert.True(world.ConfirmStationUpgrade(stations.Token, Catalog));
        // Every proposed station appears among the world's interactions after confirming, and the
        // upgrade is no longer offered.
        Assert.All(stations.Additions, s => Assert.Contains(world.Interactions, i => i.Id == s.Id));
        Assert.False(world.CanUpgradeStations);

        // A 45-floor save from before the returning creatures: "Review returning creatures · Levels 35–45".
        var returning = ReturningCreatures.Eligible(35);
        var older = TestWorld.Forgotten;
        // The creatures eligible to return to Level 35 are removed from the older snapshot, so the
        // returning-creatures proposal has something to add back.
        older = older with { Floors = [.. older.Floors.Select(f => f.Id != 35 ? f : f with { Creatures = [.. f.Creatures.Where(c => !returning.Contains(c.Definition))] })] };
        var population = SaveSnapshots.Restore(older, Catalog);
        var repopulated = population.ConfirmDepthExpansion(population.PreviewReturningCreatures(Catalog).Token, Catalog)!;
        var level35 = SaveSnapshots.Capture(repopulated, Catalog, true).Floors.Single(f => f.Id == 35).Creatures;
        Assert.All(returning, species => Assert.Contains(level35, c => c.Definition == species));
        // Every eligible species is back on Level 35, and no two creatures there share a square.
        Assert.Equal(level35.Length, level35.Select(c => c.Position).Distinct().Count());
    }

    [Fact]
    public void UpgradeProposalsRefuseForeignStaleOrCancelledTokens()
    {
        var world = TestWorld.Create();
        world.PreviewPrismaticExpansion(Catalog);
        Assert.Null(world.ConfirmDepthExpansion(Guid.NewGuid(), Catalog));
        var stale = world.PreviewPrismaticExpansion(Catalog);
        // Even a turn counts as a change, making the earlier proposal stale.
        Assert.True(world.Move(MovementCommand.TurnLeft));
        Assert.Null(world.ConfirmDepthExpansion(stale.Token, Catalog));
        var cancelled = world.PreviewPrismaticExpansion(Catalog);
        world.CancelDepthExpansion();
        Assert.Null(world.ConfirmDepthExpansion(cancelled.Token, Catalog));
        // After the cancelled proposal, PreviewDepthExpansion is expected to throw
        // InvalidOperationException for this world.
        Assert.Throws<InvalidOperationException>(() => world.PreviewDepthExpansion(Catalog));

        var stations = world.PreviewStationUpgrade(Catalog);
        Assert.False(world.ConfirmStationUpgrade(Guid.NewGuid(), Catalog));
        // The genuine token fails after the foreign attempt, because a failed confirm discards the
        // open proposal.
        Assert.False(world.ConfirmStationUpgrade(stations.Token, Catalog));
        stations = world.PreviewStationUpgrade(Catalog);
        Assert.True(world.Move(MovementCommand.TurnRight));
        Assert.False(world.ConfirmStationUpgrade(stations.Token, Catalog));

        // A ladder rescue cannot be previewed at the start, but it can after DeepJobTests.Descend
        // takes the world five floors down.
        Assert.Throws<InvalidOperationException>(() => world.PreviewLadderRescue(Catalog));
        DeepJobTests.Descend(world, 5);
        var rescue = world.PreviewLadderRescue(Catalog);
        Assert.False(world.ConfirmLadderRescue(Guid.NewGuid(), Catalog));
        Assert.False(world.ConfirmLadderRescue(rescue.Token, Catalog));
        rescue = world.PreviewLadderRescue(Catalog);
        Assert.True(world.ConfirmLadderRescue(rescue.Token, Catalog));
        // Confirming adds an interaction whose id starts with rescue-4, after which the rescue
        // cannot be previewed again.
        Assert.Contains(world.Interactions, i => i.Id.StartsWith("rescue-4"));
        Assert.Throws<InvalidOperationException>(() => world.PreviewLadderRescue(Catalog));
    }

    [Fact]
    public void LocalHallPageShowsPlaytimeAndHoldsTheNameUntilLevel100()
    {
        var world = TestWorld.Create();
        // 2000 ms is accepted in one call, while 2001 is rejected in HallNameAndPlaytimeRules.
        world.AddActiveGameplay(2000);
        Assert.Equal("Level 100 not yet completed\nActive gameplay: " + WorldSession.FormatPlaytime(world.Playtime.ActiveMilliseconds), world.HallPreview());
        // Before Level 100 a public name is refused, and HallDisplayName stays null.
        Assert.False(world.SetHallDisplayName("Ada", out var error));
        Assert.Equal("Complete Level 100 before preparing a public name.", error);
        Assert.Null(world.HallDisplayName);
    }

    [Fact]
    public void HallNameAndPlaytimeRules()
    {
        // 3 723 999 ms is 3723 s once the 999 ms are dropped: 1 h, 2 min and 3 s.
        Assert.Equal("1h 2m 3s", WorldSession.FormatPlaytime(3_723_999));
        Assert.Throws<ArgumentOutOfRangeException>(() => TestWorld.Create().AddActiveGameplay(2001));
        // An empty input normalizes successfully to null, which means no public name.
        Assert.True(PublicHallName.TryNormalize("", out var none, out _));
        Assert.Null(none);
        Assert.True(PublicHallName.TryNormalize("Ada42", out var name, out _));
        Assert.Equal("Ada42", name);
        // Each pair is one refusal with its exact message: more than 20 characters, a space, a
        // name that looks like a web address, and two names caught by the reserved-words rule.
        foreach (var (input, error) in new[] {
            ("ThisNameIsFarTooLong1", "Choose a name with 1 to 20 characters."),
            ("Ada Lovelace", "Use only letters A to Z and numbers, without spaces or punctuation."),
            ("wwwDungeon", "Choose an adventurer name without a web address or domain."),
            ("4dm1n", "Please choose another name without reserved or inappropriate words."),
            ("Fuuuck", "Please choose another name without reserved or inappropriate words.") })
        {
            Assert.False(PublicHallName.TryNormalize(input, out _, out var message));
            Assert.Equal(error, message);
        }
    }

    // As SaveCoordinator.RunSave writes a slot, and SaveMenu.LoadNow restores it.
    private static void Save(LocalSaveStore store, WorldSession world, int slot)
    {
        var prepared = new PreparedSessionSave(world, Catalog);
        // Overwrite and legacy confirmation are both set, so saving twice into slot 1 passes those
        // two guards.
        prepared.Write(store, slot, true, false, new SavePermit(store.Inspect(slot).Token, true));
        prepared.Acknowledge();
    }

    private static WorldSession Load(LocalSaveStore store, int slot) =>
        SaveSnapshots.RestoreForPlay(store.Load(slot, false), Catalog, true, true, true, true, true, true, true, true);

    [Fact]
    public void AcknowledgingTheIntroductionSavesTheCharacterForTheDungeon()
    {
        var store = new LocalSaveStore(folder, Catalog);
        var world = TestWorld.Create();
        // Saved by CharacterCreationScreen with the introduction pending, it loads into Welcome.
        world.Player.IntroductionPending = true;
        Save(store, world, 1);
        // The pending flag survives the round trip, and so does its later cleared value.
        Assert.True(Load(store, 1).Player.IntroductionPending);
        // WelcomeScreen.Acknowledge clears it and saves; it then loads into the dungeon.
        world.Player.IntroductionPending = false;
        Save(store, world, 1);
        Assert.False(Load(store, 1).Player.IntroductionPending);
    }

    [Fact]
    public void HudNumbersFollowLevelAndAfflictions()
    {
        var player = TestWorld.Create().Player;
        int level = player.CharacterLevel, hitpoints = player.MaximumHitpoints;
        var next = player.NextLevelExperience;
        // Gaining exactly the missing experience returns 1, meaning one level was gained.
        Assert.Equal(1, player.GainExperience((int)(next - player.Experience)));
        Assert.Equal(level + 1, player.CharacterLevel);
        Assert.True(player.MaximumHitpoints > hitpoints);
        // Levelling up raises maximum HP and refills current HP to that new maximum.
        Assert.Equal(player.MaximumHitpoints, player.CurrentHitpoints);
        Assert.True(player.NextLevelExperience > next);

        var attributes = player.Attributes;
        var capacity = player.CarryingCapacityGrams;
        var messages = new List<string>();
        // The assertions expect disease 2 to lower Strength by 2 and venom 3 to lower Agility by
        // 3, never below 1, and carrying capacity to drop; each affliction adds one message.
        player.ApplyAffliction(AfflictionKind.Disease, 2, messages);
        player.ApplyAffliction(AfflictionKind.Venom, 3, messages);
        Assert.Equal(Math.Max(1, attributes.Strength - 2), player.EffectiveAttributes.Strength);
        Assert.Equal(Math.Max(1, attributes.Agility - 3), player.EffectiveAttributes.Agility);
        Assert.True(player.CarryingCapacityGrams < capacity);
        Assert.Equal(2, messages.Count);
    }

    [Fact]
    public void SpecialTreasureIsQueuedOnTheKillAndRevealedLineByLine()
    {
        // Minerals drop from Level 26, past the free edition: the encounter is built directly.
        var player = new PlayerCharacter(new CharacterAttributes(6, 6, 6, 6, 6, 6), TestDungeon.Spawn, null, null, false);
        var slime = new Creature(CreatureDefinitions.SlimeCrawler, new(3, 2), new SeededRandom(1));
        var encounter = new CombatEncounter(TestDungeon.CreateMap(), player, [slime], new FixedRandom(1), dungeonFloor: 26,
            equipmentLoot: new IntroductoryEquipmentLoot(new FixedRandom(1)));
        // Leaving the slime at 1 HP means a single Attack is expected to kill it.
        slime.TakeDamage(slime.CurrentHitpoints - 1);
        Assert.Contains("Dropped something very special. Step onto it and press E.", encounter.Attack());

        // TakeSpecialTreasure hands over the drop queued at the slime's square and clears it, so
        // the second call returns null.
        var treasure = encounter.TakeSpecialTreasure()!;
        Assert.Equal(new GridPosition(3, 2), treasure.Position);
        Assert.Equal(["Jade Dagger"], treasure.Names);
        Assert.Null(encounter.TakeSpecialTreasure());

        var reveal = new TreasureReveal();
        reveal.Begin(treasure);
        Assert.Equal("You found something very special!", reveal.Text);
        // The headline shows first: after 1.0 s no name is revealed, and by 1.5 s in total the
        // first name shows.
        reveal.Advance(1.0);
        Assert.False(reveal.Revealed);
        reveal.Advance(0.5);
        Assert.Equal("Jade Dagger", reveal.Text);
        reveal.Skip();
        Assert.False(reveal.Active);
        // Skip ends the reveal, and a negative time step throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => reveal.Advance(-1));

        // No mineral above Level 26 or from other species; a cheap rare is not special.
        Assert.Null(MineralRewards.Roll(new FixedRandom(1), "slime_crawler", 25, "s"));
        Assert.Null(MineralRewards.Roll(new FixedRandom(1), "giant_rat", 26, "s"));
        Assert.False(MineralRewards.IsSpecial(new LootStack(Catalog.Definitions["uncut_crystal"], 1)));
    }

    /// <summary>
    /// Quantity of the first stack with that id, or 0 when the stacks are null or none matches.
    /// </summary>
    private static BigInteger Held(IEnumerable<LootStack>? stacks, string id) => stacks?.FirstOrDefault(s => s.Definition.Id == id)?.Quantity ?? 0;

    [Fact]
    public void CollectingDiscardingAndDestroyingOnTheCurrentSquare()
    {
        var world = TestWorld.Create();
        var encounter = world.Current;
        var player = world.Player;
        Town.Give(world, "potion_minor_healing", 3);
        // Dropping 2 of 3 potions leaves 1 carried and a stack of 2 on the square; collecting 1
        // back gives 2 carried and 1 on the ground.
        var dropped = encounter.DiscardLoot("potion_minor_healing", 2);
        Assert.Equal(2, dropped.Collected);
        Assert.StartsWith("Dropped ", dropped.Message);
        Assert.Equal(2, Held(encounter.LootAtPlayer?.Stacks, "potion_minor_healing"));
        Assert.Equal(1, encounter.CollectLoot("potion_minor_healing", 1).Collected);
        Assert.Equal(2, Held(player.Inventory.Stacks, "potion_minor_healing"));
        Assert.Equal(1, Held(encounter.LootAtPlayer?.Stacks, "potion_minor_healing"));

        // "Discard equipment" takes the worn armour off; a broken weapon is destroyed, never dropped.
        Assert.Equal(1, encounter.DiscardLoot("starting-cloth", 1).Collected);
        // Discarding worn armour also clears the body slot.
        Assert.Null(player.Equipment.BodyId);
        Assert.Equal(1, Held(encounter.LootAtPlayer?.Stacks, "starting-cloth"));
        player.Inventory.Add(new EquipmentInstance("broken-sword", EquipmentCatalog.Definitions["short_sword"], 0).AsLoot());
        // The sword is broken, so discarding destroys it: it leaves the inventory and never
        // appears on the ground.
        Assert.Equal("Destroyed Short Sword permanently. Nothing was dropped.", encounter.DiscardLoot("broken-sword", 1).Message);
        Assert.Equal(0, Held(player.Inventory.Stacks, "broken-sword"));
        Assert.Equal(0, Held(encounter.LootAtPlayer?.Stacks, "broken-sword"));
    }

    [Fact]
    public void GroundLootRefusesBadQuantitiesMissingItemsAndTheDead()
    {
        var world = TestWorld.Create();
        var encounter = world.Current;
        Town.Give(world, "potion_minor_healing", 1);
        // The player carries one potion, but the square holds no loot yet.
        Assert.Equal("There is no loot on your current square.", encounter.CollectLoot("potion_minor_healing", 1).Message);
        foreach (var quantity in new BigInteger[] { 0, 2 })
            Assert.Equal("Enter a whole quantity from 1 to the amount you carry.", encounter.DiscardLoot("potion_minor_healing", quantity).Message);
        encounter.DiscardLoot("potion_minor_healing", 1);
        // Once a potion lies on the square, a quantity of 0 is refused, and so is an id that is
        // not there.
        Assert.Equal("Choose a positive quantity.", encounter.CollectLoot("potion_minor_healing", 0).Message);
        Assert.Equal("That loot is no longer on this square.", encounter.CollectLoot("not-here", 1).Message);

        // After death, both collecting and discarding are refused with their own death messages.
        world.Player.TakeDamage(world.Player.CurrentHitpoints);
        Assert.Equal("You cannot collect loot after death.", encounter.CollectLoot("potion_minor_healing", 1).Message);
        Assert.Equal("You cannot discard items after death.", encounter.DiscardLoot("starting-club", 1).Message);
    }
}
