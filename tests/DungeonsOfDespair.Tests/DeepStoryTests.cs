/*
 * Checks the deep-story rules as pure functions, and then through a fresh TestWorld session in
 * which each of those story actions is refused. DeepNetherHeather pricing, WarriorsPrison guard
 * placement and creature scaling, trial corridor and arena layouts, and species lists are checked
 * directly. Each trial is prepared and then confirmed with its token, and the refused quote
 * confirms to null. The royal test derives many SessionSave variants from one captured save. Only
 * those whose royal record matches the prison's deferred or refunded debt pass
 * RoyalSanctuary.Validate.
 */
using System.Numerics;
using DungeonsOfDespair.GameLogic;
using Xunit;

namespace DungeonsOfDespair.Tests;

/// <summary>Heather, the prison, both trials and the royal settlement (J40-J43): their rules, and refusal on the free world.</summary>
public sealed class DeepStoryTests
{
    [Fact]
    public void HeatherAndTheWarriorsPrisonFollowTheirRules()
    {
        // Demand(0) is 100 and Demand(1) is 10,000, and Total(2) equals their sum, 100 + 10,000 =
        // 10,100.
        Assert.Equal<BigInteger>(100, DeepNetherHeather.Demand(0));
        Assert.Equal<BigInteger>(10_000, DeepNetherHeather.Demand(1));
        Assert.Equal<BigInteger>(10_100, DeepNetherHeather.Total(2));
        var guards = WarriorsPrison.Population(7);
        Assert.Equal(99, guards.Count);
        Assert.Equal(1000, guards[0].CombatLevel);
        // Each guard is outside the cage, more than 12 squares from the arrival point, and at
        // least 3 squares from every other guard.
        Assert.All(guards, g =>
        {
            Assert.False(WarriorsPrison.InCage(g.Position));
            Assert.True(DungeonAtmosphere.Distance(g.Position, WarriorsPrison.Arrival.Position) > 12);
            // The o != g filter is needed because each guard's distance to itself would always
            // fail the spacing check.
            Assert.DoesNotContain(guards, o => o != g && DungeonAtmosphere.Distance(o.Position, g.Position) < 3);
        });
        // A second call with the same argument yields the same positions in the same order, so
        // placement is repeatable.
        Assert.Equal(guards.Select(g => g.Position), WarriorsPrison.Population(7).Select(g => g.Position));
        var rat = WarriorsPrison.Definition("giant_rat", 1000);
        // A giant_rat scaled to combat level 1000 has 1044 hitpoints and 21–31 damage; level 0 is
        // rejected with an exception.
        Assert.Equal((1044, 21, 31), (rat.MaximumHitpoints, rat.MinimumDamage, rat.MaximumDamage));
        Assert.Throws<ArgumentException>(() => WarriorsPrison.Definition("giant_rat", 0));
        // A fresh world has no prison, so payment, the warrior's dialogue and the apology are all
        // refused, and the hatch reads as locked.
        var world = TestWorld.Create();
        Assert.False(world.PrepareHeatherPayment().Valid);
        Assert.Equal("The prison has not been added.", world.WarriorDialogue());
        Assert.False(world.AcceptHeatherApology().Success);
        Assert.StartsWith("The massive hatch is securely locked", world.HatchDialogue);
    }

    [Fact]
    public void WizardKnightsTrialCorridorHoldsAllNineChambers()
    {
        var corridor = new DungeonMap(WizardTrial.CorridorRows());
        // From the first chamber's entry to the last gate, three squares past each entry where the opponent stands.
        var span = Enumerable.Range(WizardTrial.ChamberX(0), WizardTrial.ChamberX(8) + 12 - WizardTrial.ChamberX(0));
        // Every square from the first chamber's entry through the span end is walkable.
        Assert.All(span, x => Assert.True(corridor.IsWalkable(new(x, WizardTrial.CorridorY))));
        // The square below chamber 4 is solid, so the corridor is only one row high there.
        Assert.False(corridor.IsWalkable(new(WizardTrial.ChamberX(4), WizardTrial.CorridorY + 1)));
        Assert.Equal(9, WizardTrial.Species.Count);
        // Healing rises from 10 in the first chamber to 50 in the ninth.
        Assert.Equal((10, 50), (WizardTrial.Healing(0), WizardTrial.Healing(8)));
        var world = TestWorld.Create();
        // The world receives 200,000 lead, yet the trial quote stays invalid, so money alone does
        // not unlock it.
        Carry(world, 200_000);
        var trial = world.PrepareTrial();
        Assert.False(trial.Valid);
        Assert.Null(world.ConfirmTrial(trial.Token, TestWorld.Catalog));
        Assert.False(world.PrepareEternalBlade().Valid);
    }

    [Fact]
    public void GreatSorcerersTrialFacesEverySpeciesOfLevelsTwoTo65()
    {
        var species = PrismaticSanctuary.Species.Select(s => s.Id).ToArray();
        // Comparing the count with its distinct count proves that no species id appears twice.
        Assert.Equal(species.Length, species.Distinct().Count());
        Assert.Contains("giant_rat", species);
        Assert.Contains("abyssal_behemoth", species);
        Assert.All(WizardTrial.Species, s => Assert.Contains(s.Id, species));
        var opponent = PrismaticSanctuary.Opponent(CreatureDefinitions.StoneGolem with { Defense = 40 });
        // A stone golem with Defense 40 becomes an opponent with a fixed 86 hitpoints (minimum
        // equals maximum), Defense 12 and no experience reward.
        Assert.Equal((86, 86, 12, 0), (opponent.MinimumHitpoints, opponent.MaximumHitpoints, opponent.Defense, opponent.ExperienceReward));
        var arena = new DungeonMap(PrismaticSanctuary.Rows());
        // Every neighbour reached by a GridPathField step from the arena start must be open, so no
        // direction is blocked on arrival.
        Assert.All(GridPathField.Steps, d => Assert.True(arena.IsWalkable(new(PrismaticSanctuary.Arena.Position.X + d.X, PrismaticSanctuary.Arena.Position.Y + d.Y))));
        var world = TestWorld.Create();
        Assert.Contains("Electrical restoration outstanding: Levels 2–32.", world.SorcererRequirements());
        Assert.Contains(world.SorcererRequirements(), r => r.StartsWith("Level 2: "));
        var trial = world.PrepareSorcererTrial();
        Assert.False(trial.Valid);
        Assert.Null(world.ConfirmSorcererTrial(trial.Token, TestWorld.Catalog));
    }

    [Fact]
    public void RoyalSettlementMustMatchWhatHeatherWasGiven()
    {
        var world = TestWorld.Create();
        Assert.False(world.SettleRoyalDebt(false).Success);
        Assert.False(world.CompleteRoyalEnding().Success);
        // Every variant below reuses this capture, adding a throne floor with id 100 that has
        // RoyalSanctuary rows, no creatures and no random state.
        var save = SaveSnapshots.Capture(world, TestWorld.Catalog, true);
        var throne = save.Floors[0] with { Id = 100, Rows = RoyalSanctuary.Rows(), Creatures = [], LootRandom = null, EquipmentRandom = null };
        // deferred still owes the debt; refunded has settled it with Refunded 100 instead.
        var deferred = new PrisonSave(WarriorsPrison.Arrival, true, true, null, true, 0, true, true) { DebtDeferred = true };
        var refunded = deferred with { DebtDeferred = false, Refunded = 100 };
        SessionSave At(RoyalSave royal, PrisonSave prison) => save with
        {
            Floors = [.. save.Floors, throne], Heather = new(default, true, 1, 100, true, true, 0), Prison = prison, Royal = royal
        };
        // Accepted cases: return or forgive exactly 100 while the debt is deferred, AlreadySettled
        // after a refund, or an empty royal record.
        RoyalSanctuary.Validate(At(new(true, RoyalRepayment.Returned, Returned: 100), deferred));
        RoyalSanctuary.Validate(At(new(true, RoyalRepayment.Forgiven, Forgiven: 100), deferred));
        RoyalSanctuary.Validate(At(new(true, RoyalRepayment.AlreadySettled), refunded));
        RoyalSanctuary.Validate(At(new(), deferred));
        // Rejected: a partial return, returning and forgiving together, NoDebt or AlreadySettled
        // while deferred, a return after a refund, a false first flag, or a locked hatch.
        foreach (var (royal, prison) in new (RoyalSave, PrisonSave)[]
        {
            (new(true, RoyalRepayment.Returned, Returned: 50), deferred),
            (new(true, RoyalRepayment.Forgiven, Returned: 100, Forgiven: 100), deferred),
            (new(true, RoyalRepayment.NoDebt), deferred),
            (new(true, RoyalRepayment.AlreadySettled), deferred),
            (new(true, RoyalRepayment.Returned, Returned: 100), refunded),
            (new(false, RoyalRepayment.Returned, Returned: 100), deferred),
            (new(true, RoyalRepayment.Returned, Returned: 100), deferred with { HatchUnlocked = false }),
        })
            Assert.Throws<SaveValidationException>(() => RoyalSanctuary.Validate(At(royal, prison)));
    }

    /// <summary>
    /// Delegates to DeepJobTests.Carry so both test classes load lead the same way.
    /// </summary>
    private static void Carry(WorldSession world, BigInteger lead) => DeepJobTests.Carry(world, lead);
}
