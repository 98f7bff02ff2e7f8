/*
 * Covers travel to deep floors and the services there: Descend walks down ladder by ladder and
 * Carry sets the purse to an exact lead value, and the tests use them to check that the free
 * edition stops ladders and elevator trips past Level 10, the elevator's quote-then-confirm flow,
 * fare and malfunction rules, restoration progress, Ivory dice odds, the surface library and the
 * residence refusing use from outside.
 */
using System.Numerics;
using DungeonsOfDespair.GameLogic;
using Xunit;

namespace DungeonsOfDespair.Tests;

/// <summary>Elevator, restoration, dice, library and residence (J35-J39); the free edition holds the deep ones at Level 10.</summary>
public sealed class DeepJobTests
{
    /// <summary>Takes every first downward ladder, standing on it and pressing E as DungeonController does.</summary>
    internal static void Descend(WorldSession world, int floor)
    {
        // Each pass takes the first interaction on the current floor whose destination is one
        // floor lower, stands on it facing north and travels with the current TransitionRevision;
        // a refused trip fails the calling test through the assertion.
        while (world.CurrentFloor < floor)
        {
            var down = world.Interactions.First(i => i.Floor == world.CurrentFloor && i.DestinationFloor == world.CurrentFloor + 1);
            world.Player.State = new(down.Position, CardinalDirection.North);
            Assert.True(world.TryTravel(down.Id, world.TransitionRevision));
        }
    }

    /// <summary>
    /// Replaces the carried coins with the canonical coins for the lead total, so a test knows its
    /// exact purse, e.g. 1,000 lead before a 100 fare leaves 900.
    /// </summary>
    internal static void Carry(WorldSession world, BigInteger lead) =>
        world.Player.Inventory.ReplaceContents(CoinTransactions.ReplaceCoins(world.Player.Inventory.Stacks, CoinTransactions.Canonical(lead)));

    [Fact]
    public void FreeEditionHoldsLaddersAndElevatorsToTheDeepJobsAtLevelTen()
    {
        var world = TestWorld.Create();
        Descend(world, 10);
        // Empties any notice left from the descent, so each later call returns only the notice of
        // its own refused ladder.
        world.TakeEditionNotice();
        var ladders = world.Interactions.Where(i => i.Floor == 10 && i.DestinationFloor == 11).ToArray();
        Assert.NotEmpty(ladders);
        foreach (var ladder in ladders)
        {
            world.Player.State = new(ladder.Position, CardinalDirection.North);
            Assert.False(world.TryTravel(ladder.Id, world.TransitionRevision));
            Assert.Equal(AdventureLicense.BoundaryMessage, world.TakeEditionNotice());
            // Each refused ladder both leaves the boundary notice and reports the same message as
            // its progression block.
            Assert.Equal(AdventureLicense.BoundaryMessage, world.ProgressionTravelBlock(ladder.DestinationFloor!.Value));
        }
        // 100,000 lead is carried so that the elevator refusals below cannot come from a lack of
        // coins.
        Carry(world, 100_000);
        world.Player.State = world.Elevators!.Stations.Single(s => s.Floor == 10).Access;
        Assert.Equal("elevator-10", world.AvailableInteraction?.Id);
        // Range(2, 8) is floors 2 through 9.
        Assert.Equal(Enumerable.Range(2, 8), world.ElevatorDestinations);
        // Knight's trial 33; bazaar 34 (dice, residence, contractor base, guild board); sorcerer 66; Heather 95; prison 99; King 100.
        foreach (var deep in new[] { 11, 33, 34, 66, 95, 99, 100 })
        {
            // Every deep floor, 11 included, gets an invalid quote carrying the boundary message.
            var quote = world.PrepareElevator(deep);
            Assert.False(quote.Valid);
            Assert.Equal(AdventureLicense.BoundaryMessage, quote.Message);
        }
        // None of the refused attempts moved the player off floor 10.
        Assert.Equal(10, world.CurrentFloor);
    }

    [Fact]
    public void ElevatorReturnsToAVisitedFloorForTheQuotedFareOnce()
    {
        var world = TestWorld.Create();
        Descend(world, 3);
        world.Player.State = world.Elevators!.Stations.Single(s => s.Floor == 3).Access;
        Assert.Equal("elevator-3", world.AvailableInteraction?.Id);
        Assert.Equal([2], world.ElevatorDestinations);
        // With no coins the quote is refused for insufficient coins; with coins, floor 5, not yet
        // visited, is refused with its own message.
        Assert.StartsWith("Insufficient coins", world.PrepareElevator(2).Message);
        Carry(world, 1_000);
        Assert.StartsWith("Select a different previously visited floor", world.PrepareElevator(5).Message);
        var stale = world.PrepareElevator(2);
        // Changing the purse after quoting makes the earlier token fail on confirm.
        Carry(world, 1_001);
        Assert.False(world.ConfirmElevator(stale.Token).Success);
        Carry(world, 1_000);
        var quote = world.PrepareElevator(2);
        Assert.True(quote.Valid);
        // Floor 3 to floor 2 costs 100, so 1,000 lead leaves 900 after the trip.
        Assert.Equal<BigInteger>(100, quote.Fare);
        var trip = world.ConfirmElevator(quote.Token);
        Assert.True(trip.Success, trip.Message);
        Assert.False(trip.Malfunction);
        Assert.Equal(2, world.CurrentFloor);
        // Arrival puts the player on floor 2's station access square.
        Assert.Equal(world.Elevators.Stations.Single(s => s.Floor == 2).Access, world.Player.State);
        Assert.Equal<BigInteger>(900, world.Player.Inventory.CoinValueLead);
        // A second confirm with the same token fails and the purse stays at 900, so a quote pays
        // for one trip only.
        Assert.False(world.ConfirmElevator(quote.Token).Success);
        Assert.Equal<BigInteger>(900, world.Player.Inventory.CoinValueLead);
    }

    [Fact]
    public void ElevatorFaresAndMalfunctionBandsFollowTheRules()
    {
        var rules = ElevatorRules.Default;
        rules.Validate();
        // The fare depends on the pair of floors: 3 to 8 costs 200, 9 to 8 costs 100.
        Assert.Equal<BigInteger>(200, rules.Fare(3, 8));
        Assert.Equal<BigInteger>(100, rules.Fare(9, 8));
        // Chance maps floors 10, 11, 21, 30, 50, 75 and 99 to 0, 2, 4, 4, 6, 8 and 10 percent.
        Assert.Equal([0, 2, 4, 4, 6, 8, 10], new[] { 10, 11, 21, 30, 50, 75, 99 }.Select(rules.Chance));
        // A MalfunctionPercent table of only three entries fails Validate with ArgumentException.
        Assert.Throws<ArgumentException>(() => (rules with { MalfunctionPercent = [0, 2, 4] }).Validate());
    }

    [Fact]
    public void RestorationIsContractedAtTheBazaarBaseAndCountsWorkPerFloor()
    {
        var world = TestWorld.Create();
        Assert.Equal(34, world.ContractorBase!.Floor);
        // On a fresh world electrical restoration cannot be prepared, and the dialogue shows it
        // unpurchased for Levels 2–32 at 5,000 copper, which the text equates with 500,000 lead or
        // 50 silver.
        Assert.False(world.Economy.Prepare(new(EconomyAction.RestoreElectrical, null, Denomination.Copper, Denomination.Lead, default, 1)).Valid);
        Assert.Contains("Electrical restoration · Levels 2–32 · total prepaid 5,000 copper (500,000 lead or 50 silver) · not purchased", world.RestorationDialogue);
        // Older saves: floors up to ElectricalThrough are done, Moves is partial work on the next one.
        var legacy = new RestorationSave(1, true, 5, false, 1, 30, null);
        // Traced: floors 4 and 5 report 100, floor 6 reports the partial 30, floors 7 and 33
        // report 0.
        Assert.Equal([100, 100, 30, 0, 0], new[] { 4, 5, 6, 7, 33 }.Select(f => RestorationRules.Progress(legacy, 0, f)));
        // Without the purchase flag even floor 4 reports 0.
        Assert.Equal(0, RestorationRules.Progress(legacy with { ElectricalPurchased = false }, 0, 4));
        Assert.True(RestorationRules.Electrical(5, legacy));
        Assert.False(RestorationRules.Structural(5, legacy));
        // Floor 5 counts as electrically restored, so its appearance has no failed lamps.
        Assert.Equal(0, RestorationRules.Appearance(5, legacy).FailedLampPercent);
        var perFloor = legacy with { StructuralPurchased = true, StructuralWork = Enumerable.Repeat(200, 31).ToArray(), AbyssPurchased = true, AbyssWork = Enumerable.Repeat(50, 31).ToArray() };
        Assert.True(RestorationRules.Structural(32, perFloor));
        Assert.True(RestorationRules.Structural(98, perFloor));
        // With 31 entries of per-floor work each, Structural holds on floors 32 and 98 but not on
        // 40.
        Assert.False(RestorationRules.Structural(40, perFloor));
    }

    [Fact]
    public void IvoryDicePaysItsStatedOddsAndRollsOnlyInTheHallOfGames()
    {
        var rolls = Enumerable.Range(1, 6).SelectMany(a => Enumerable.Range(1, 6).Select(b => (a, b))).ToArray();
        foreach (var bet in Enum.GetValues<IvoryBet>())
        {
            var payouts = rolls.Select(r => IvoryDice.Payout(bet, 10, r.a, r.b)).ToArray();
            // Over all 36 rolls of two dice, each bet wins on exactly WinningOutcomes rolls, and
            // each win pays the stake times Multiplier.
            Assert.Equal(IvoryDice.WinningOutcomes(bet), payouts.Count(p => p > 0));
            Assert.All(payouts.Where(p => p > 0), p => Assert.Equal<BigInteger>(10 * IvoryDice.Multiplier(bet), p));
            // 300 of 360 staked comes back: the house keeps 1/6 on every bet.
            Assert.Equal<BigInteger>(300, payouts.Aggregate(BigInteger.Zero, (s, p) => s + p));
        }
        Assert.Equal<BigInteger>(50, IvoryDice.Payout(IvoryBet.ExactlySeven, 10, 3, 4));
        // A die face of 0 and a stake of 0 are both rejected with ArgumentException, and
        // IvoryDiceRules(10, 5) fails Validate.
        Assert.Throws<ArgumentException>(() => IvoryDice.Payout(IvoryBet.UnderSeven, 10, 0, 3));
        Assert.Throws<ArgumentException>(() => IvoryDice.Payout(IvoryBet.OverSeven, 0, 6, 6));
        Assert.Throws<ArgumentException>(() => new IvoryDiceRules(10, 5).Validate());
        var world = TestWorld.Create();
        Carry(world, 1_000);
        var quote = world.PrepareIvoryDice(IvoryBet.UnderSeven, 10);
        // Away from the Hall of Games the quote is refused, its token cannot be confirmed and the
        // purse keeps its 1,000 lead.
        Assert.StartsWith("Visit the Hall of Games", quote.Message);
        Assert.False(world.ConfirmIvoryDice(quote.Token).Success);
        Assert.Equal<BigInteger>(1_000, world.Player.Inventory.CoinValueLead);
    }

    [Fact]
    public void SurfaceLibraryOpensTheEncyclopedia()
    {
        var world = TestWorld.Create();
        // Turn left, two steps, turn left, one step from the settlement spawn reaches the library,
        // and each move must succeed.
        foreach (var step in new[] { MovementCommand.TurnLeft, MovementCommand.MoveForward, MovementCommand.MoveForward, MovementCommand.TurnLeft, MovementCommand.MoveForward })
            Assert.True(world.Move(step));
        Assert.Equal("library", world.AvailableInteraction?.Id);
        Assert.Contains("Books / Scrolls", MerchantTabs.For(world.Economy));
        var entries = LibraryCatalog.Entries;
        // Every creature and equipment definition has an encyclopedia entry under the same id.
        Assert.All(CreatureDefinitions.Definitions.Keys.Concat(EquipmentCatalog.Definitions.Keys), id => Assert.Contains(entries, e => e.Id == id));
        Assert.Contains("First eligible dungeon level: 2.", entries.Single(e => e.Id == "giant_rat").Body);
        Assert.Contains("100 Lead = 1 Copper", entries.Single(e => e.Id == "currency").Body);
    }

    [Fact]
    public void IvoryResidenceIsUsedFromInsideAndCannotBeBoughtAwayFromItsGate()
    {
        var map = new DungeonMap(IvoryResidence.Rows());
        // The gate square is walkable on the residence map yet lies outside the residence.
        Assert.True(map.IsWalkable(IvoryResidence.Gate));
        Assert.False(IvoryResidence.Inside(IvoryResidence.Gate));
        // Bed, storage, bookshelf and living area are each reached from a walkable square inside.
        foreach (var site in IvoryResidence.Sites.Where(s => s.Id != "residence-gate"))
            Assert.Contains(GridPathField.Steps.Select(d => new GridPosition(site.Position.X + d.X, site.Position.Y + d.Y)),
                p => IvoryResidence.Inside(p) && map.IsWalkable(p));
        Assert.True(IvoryResidence.IsBook("book_creature_call"));
        Assert.False(IvoryResidence.IsBook("scroll_ascension"));
        var world = TestWorld.Create();
        Carry(world, 300_000);
        Assert.False(world.Residence!.Owned);
        var quote = world.PrepareResidence("buy");
        // Bought from the settlement rather than at the gate, the quote is invalid, and confirming
        // it reports an expired confirmation.
        Assert.False(quote.Valid);
        Assert.Equal("Confirmation expired. Nothing changed.", world.ConfirmResidence(quote.Token));
        Assert.StartsWith("Only the living owner", world.RestAtResidence());
        Assert.StartsWith("The steel gate is locked", world.ToggleResidenceGate());
        // Resting and toggling the gate are refused for a non-owner, and the 300,000 lead purse is
        // untouched.
        Assert.Equal<BigInteger>(300_000, world.Player.Inventory.CoinValueLead);
    }
}
