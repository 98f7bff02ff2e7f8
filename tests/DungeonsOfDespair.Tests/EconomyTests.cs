/*
 * Town drives a fresh session through the Level 1 settlement by replaying movement commands from
 * the spawn. It then trades the way the interaction panel does, with Prepare yielding a quote and
 * Confirm taking that quote's id. EconomyTests uses it for smith purchases and sales, healer
 * services, refusals, stale quotes and carrying capacity. Coins are added straight to the
 * inventory and balances are read back through CoinValueLead. After one copper coin is given and
 * nothing is spent, CoinValueLead is 100, and every price check below counts down from that.
 */
using System.Numerics;
using DungeonsOfDespair.GameLogic;
using Xunit;
using static DungeonsOfDespair.GameLogic.MovementCommand;

namespace DungeonsOfDespair.Tests;

/// <summary>Walks the Level 1 settlement and trades as the interaction panel does (Quote → Prepare, "Confirm once" → Confirm).</summary>
internal static class Town
{
    // W / A / D as DungeonController sends them; from the spawn (5,4) facing north.
    private static readonly Dictionary<string, MovementCommand[]> routes = new()
    {
        ["smith"] = [TurnLeft, Forward, Forward, TurnRight],
        ["library"] = [TurnLeft, Forward, Forward, TurnLeft, Forward],
        ["healer"] = [TurnRight, Forward, Forward, TurnRight, Forward],
    };

    /// <summary>
    /// Each scripted step must succeed, and the final square must offer the named site's
    /// interaction before the session's shared Economy object is returned.
    /// </summary>
    public static SurfaceEconomy Visit(WorldSession world, string site)
    {
        foreach (var step in routes[site]) Assert.True(world.Move(step));
        Assert.Equal(site, world.AvailableInteraction?.Id);
        return world.Economy;
    }

    /// <summary>
    /// Adds the stack directly, bypassing any trade. Ids found in ConsumableCatalog take that item;
    /// every other id must exist in the test catalog or the lookup throws.
    /// </summary>
    public static void Give(WorldSession world, string id, BigInteger quantity) => world.Player.Inventory.Add(new LootStack(
        ConsumableCatalog.Definitions.TryGetValue(id, out var c) ? c.Item : TestWorld.Catalog.Definitions[id], quantity));

    /// <summary>
    /// The request passes Copper and Lead denominations and a default fifth argument. A valid quote
    /// is confirmed by its id, and an invalid one fails the test with its description as the
    /// message.
    /// </summary>
    public static EconomyResult Trade(WorldSession world, EconomyAction action, string? item = null, int quantity = 1)
    {
        var quote = world.Economy.Prepare(new EconomyRequest(action, item, Denomination.Copper, Denomination.Lead, default, quantity));
        Assert.True(quote.Valid, quote.Description);
        return world.Economy.Confirm(quote.Id);
    }

    /// <summary>
    /// Returns the refusal text so callers can assert the exact wording.
    /// </summary>
    public static string Refusal(WorldSession world, EconomyAction action, string? item = null, int quantity = 1)
    {
        var quote = world.Economy.Prepare(new EconomyRequest(action, item, Denomination.Copper, Denomination.Lead, default, quantity));
        Assert.False(quote.Valid);
        return quote.Description;
    }
}

public class EconomyTests
{
    [Fact]
    public void BuyingAndSellingAtTheSettlementSmith()
    {
        var world = TestWorld.Create();
        Town.Give(world, "copper_coin", 1);
        var smith = Town.Visit(world, "smith");
        // The smith's panel shows exactly these seven tabs in this order.
        Assert.Equal(["Weapons", "Armor", "Rings", "Books / Scrolls", "Potions / Cures", "Sell", "Repairs / Exchange"], MerchantTabs.For(smith));

        Assert.True(Town.Trade(world, EconomyAction.Buy, "short_sword").Success);
        var sword = Assert.Single(world.Player.Inventory.Stacks, s => s.Equipment?.Definition.Id == "short_sword").Equipment!;
        // One copper (100 lead) minus the 35-lead short sword leaves 65 lead, matching the 35-lead
        // shortfall reported when the player has no coins.
        Assert.Equal(65, world.Player.Inventory.CoinValueLead);

        // The bought sword appears in the smith's sale list and is sold by its InstanceId for 17
        // lead, so the balance becomes 65 + 17 = 82.
        Assert.Contains(sword, smith.SaleInventory);
        Assert.True(Town.Trade(world, EconomyAction.SellItem, sword.InstanceId).Success);
        Assert.Equal(65 + 17, world.Player.Inventory.CoinValueLead);
        Assert.DoesNotContain(world.Player.Inventory.Stacks, s => s.Definition.Id == sword.InstanceId);
    }

    [Fact]
    public void TheSettlementHealerRestoresHitpointsAndMagic()
    {
        var world = TestWorld.Create();
        var player = world.Player;
        Town.Give(world, "copper_coin", 1);
        // After 10 damage, minor_healing heals part of it and spends MP, so both HealFull and
        // RecoverMagic have something to restore.
        player.TakeDamage(10);
        Assert.True(world.Current.Cast("minor_healing").Success);
        var hurt = player.MaximumHitpoints - player.CurrentHitpoints;
        var healer = Town.Visit(world, "healer");
        Assert.Contains("Services", MerchantTabs.For(healer));

        Assert.True(Town.Trade(world, EconomyAction.HealFull).Success);
        Assert.Equal(player.MaximumHitpoints, player.CurrentHitpoints);
        // HealFull here costs one lead per missing hitpoint: with hurt = 4 the balance would be
        // 96.
        Assert.Equal(100 - hurt, world.Player.Inventory.CoinValueLead);
        Assert.True(Town.Trade(world, EconomyAction.RecoverMagic).Success);
        Assert.Equal(player.MaximumMagicPoints, player.CurrentMagicPoints);
        // Recovering MP costs a further 6 lead, written as 3 * 2.
        Assert.Equal(100 - hurt - 3 * 2, world.Player.Inventory.CoinValueLead);
        // Once both pools are full, Heal and RecoverMagic are refused with no charge.
        Assert.Equal("You are already fully healed. No charge.", Town.Refusal(world, EconomyAction.Heal));
        Assert.Equal("Your MP is already full. No charge.", Town.Refusal(world, EconomyAction.RecoverMagic));
        // Dungeon healing stations stand on Levels 11 and deeper, past the free edition's boundary.
        Assert.All(world.DungeonFeatures.Stations, s => Assert.True(s.Floor > 10));
    }

    [Fact]
    public void TradesAreRefusedWithoutMoneyAwayFromTheServiceOrOnceTheQuoteIsStale()
    {
        var world = TestWorld.Create();
        // Away from any service every trade is refused, and at the smith a healer-only action is
        // refused with the same text.
        Assert.StartsWith("Visit the appropriate service", Town.Refusal(world, EconomyAction.Buy, "short_sword"));
        var smith = Town.Visit(world, "smith");
        Assert.StartsWith("Visit the appropriate service", Town.Refusal(world, EconomyAction.HealFull));
        Assert.Equal("Insufficient funds: need 35 lead; you have 0 lead in coins.", Town.Refusal(world, EconomyAction.Buy, "short_sword"));
        // Purchase quantity must lie between 1 and 100, so 101 is refused before any funds check.
        Assert.Equal("Choose a whole purchase quantity from 1 to 100.", Town.Refusal(world, EconomyAction.Buy, "short_sword", 101));
        Assert.Equal("That equipment is not for sale.", Town.Refusal(world, EconomyAction.Buy, "fists"));
        Assert.Equal("Choose equipment you own. Fists cannot be sold.", Town.Refusal(world, EconomyAction.SellItem, "not-carried"));
        Assert.Equal("That item is already at full durability. No charge.", Town.Refusal(world, EconomyAction.Repair, "starting-club"));

        Town.Give(world, "copper_coin", 1);
        // Turning left and back leaves the same position and facing, yet the quote no longer
        // confirms. Any accepted move between Prepare and Confirm is enough to invalidate it.
        var quote = smith.Prepare(new EconomyRequest(EconomyAction.Buy, "short_sword"));
        Assert.True(world.Move(TurnLeft) && world.Move(TurnRight));
        Assert.StartsWith("Your state or service location changed.", smith.Confirm(quote.Id).Message);
        // The refused confirmation still uses up the quote id, and the balance stays at 100.
        Assert.StartsWith("This confirmation was already used", smith.Confirm(quote.Id).Message);
        Assert.Equal(100, world.Player.Inventory.CoinValueLead);
    }

    [Fact]
    public void CapacityIsAThousandPlusStrengthTimesAgilityAndOverweightBlocksWalkingAndTheStrengthRing()
    {
        var world = TestWorld.Create();
        var player = world.Player;
        var (strength, agility) = (player.Attributes.Strength, player.Attributes.Agility);
        // Capacity in grams is 1000 + strength × agility × 100: strength 5 and agility 4 would
        // give 3,000 grams.
        Assert.Equal(1000 + strength * agility * 100, player.CarryingCapacityGrams);
        Town.Give(world, "silver_coin", 1);
        var smith = Town.Visit(world, "smith");
        Assert.True(Town.Trade(world, EconomyAction.Buy, "ring_strength").Success);
        Assert.True(player.EquipRing(player.Inventory.Stacks.Single(s => s.Equipment?.Definition.Id == "ring_strength").Definition.Id, 0));
        // The strength ring adds one point of strength, raising capacity by agility × 100 grams.
        Assert.Equal(1000 + (strength + 1) * agility * 100, player.CarryingCapacityGrams);

        var armour = smith.Prepare(new EconomyRequest(EconomyAction.Buy, "iron_armor", PurchaseQuantity: 10));
        // The ten-armour quote is marked OVERWEIGHT but still confirms, leaving the player
        // overencumbered.
        Assert.Contains("OVERWEIGHT", armour.Description);
        Assert.True(smith.Confirm(armour.Id).Success);
        Assert.True(player.IsOverencumbered);
        // Overencumbered, the player cannot even step backward, and a further ring purchase is
        // refused because of capacity.
        Assert.False(world.Move(Backward));
        Assert.Equal("This ring purchase exceeds your current carrying capacity. Make room before buying.", Town.Refusal(world, EconomyAction.Buy, "ring_strength"));
    }
}
