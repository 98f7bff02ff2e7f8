/*
 * Values a player's holdings, times foreground play, checks public hall names and tests route
 * steps for display. Appraise runs every inventory stack and residence item through UnitValue,
 * sorting priced totals into coin, equipped, inventory and residence buckets and counting the
 * quantity of items that have no price. ActiveGameplayClock keeps the previous world, timestamp
 * and active flag between Sample calls, and credits time only when two consecutive samples agree.
 * PublicHallName applies strict rules to new names and looser ones to stored names.
 */
namespace DungeonsOfDespair.GameLogic;

using System.Numerics;
using System.Text.RegularExpressions;

public sealed record WealthAppraisal(
    BigInteger Coins,
    BigInteger Equipped,
    BigInteger Inventory,
    BigInteger Residence,
    BigInteger UnpricedQuantity)
{
    /// <summary>
    /// UnpricedQuantity is an item count, not a value, so it is left out of the sum.
    /// </summary>
    public BigInteger Total => this.Coins + this.Equipped + this.Inventory + this.Residence;
}

public sealed record HallStatistics(
    int Version,
    long? ActiveMilliseconds,
    long ObservedActiveMilliseconds,
    long Experience,
    long? CreaturesDefeated,
    WealthAppraisal Wealth,
    RoyalRepayment Repayment,
    bool WizardTrialCompleted,
    bool SorcererTrialCompleted,
    bool RestorationCompleted,
    bool ResidenceOwned)
{
}

public static class CompletionAppraisal
{
    /// <summary>
    /// Checks run in a fixed order: currency denomination, then equipment resale, then gem resale,
    /// then spell-learning consumables. An equipment stack with no positive resale returns null
    /// without trying the gem price. Consumables use half the purchase price with integer division,
    /// so a price of 7 gives 3, and a price of 1 gives 0, which becomes null.
    /// </summary>
    public static BigInteger? UnitValue(LootStack stack, EconomyRules rules)
    {
        if (stack.Definition.Category == ItemCategory.Currency && stack.Definition.Denomination is { } denomination)
            return Currency.UnitValue(denomination);
        if (stack.Equipment is { } equipment)
        {
            var value = rules.Resale(equipment);
            return value > 0 ? value : null;
        }

        var gem = rules.GemResale(stack.Definition);
        if (gem > 0)
            return gem;

        return ConsumableCatalog.Definitions.TryGetValue(stack.Definition.Id, out var consumable) &&
               consumable.Effect == ConsumableEffect.LearnSpell &&
               rules.PurchasePrices.TryGetValue(consumable.Item.Id, out var price) &&
               price / 2 > 0
            ? price / 2
            : null;
    }

    public static WealthAppraisal Appraise(WorldSession world)
    {
        var player = world.Player;
        var rules = world.Economy.Rules;
        // Null slots are dropped. Matching is by definition id, so any stack sharing an id with a
        // worn item counts as equipped.
        var worn = new[] { player.Equipment.PrimaryId, player.Equipment.BackupId, player.Equipment.BodyId }
            .Concat(player.RingSlots)
            .Where(id => id is not null)
            .ToHashSet();
        BigInteger coins = 0, equipped = 0, inventory = 0, residence = 0, unpriced = 0;
        foreach (var stack in player.Inventory.Stacks)
        {
            var value = UnitValue(stack, rules);
            // Unpriced items add their quantity, so a stack of 5 unpriced items adds 5.
            if (value is not { } unit)
            {
                unpriced += stack.Quantity;
            }
            else
            {
                var total = unit * stack.Quantity;
                // Currency is tested first, so coins never fall into the equipped or inventory
                // buckets.
                if (stack.Definition.Category == ItemCategory.Currency)
                    coins += total;
                else if (worn.Contains(stack.Definition.Id))
                    equipped += total;
                else
                    inventory += total;
            }
        }
        // Both residence item lists, fetched with false and with true, go into the single
        // residence bucket.
        foreach (var stack in world.ResidenceItems(false).Concat(world.ResidenceItems(true)))
        {
            var value = UnitValue(stack, rules);
            if (value is not { } unit)
                unpriced += stack.Quantity;
            else
                residence += unit * stack.Quantity;
        }
        return new WealthAppraisal(coins, equipped, inventory, residence, unpriced);
    }
}

/// <summary>Counts only foreground play between consecutive samples; gaps longer than two seconds are not credited.</summary>
public sealed class ActiveGameplayClock
{
    private WorldSession? previous;
    private long last;
    private bool wasActive;
    /// <summary>
    /// Time is credited only when this sample uses the same world instance as the last one, is
    /// non-null, and both samples are active, with a gap of 1 to 2000 ms. For example, samples at
    /// 10000 and 11500 credit 1500, while a following sample at 14500 credits nothing. A clock that
    /// runs backwards gives 0. The stored state is updated on every call.
    /// </summary>
    public void Sample(WorldSession? world, long monotonicMilliseconds, bool active)
    {
        var elapsed = monotonicMilliseconds >= this.last ? monotonicMilliseconds - this.last : 0;
        if (ReferenceEquals(previous, world) && world is not null && active && wasActive &&
            elapsed > 0 && elapsed <= 2000)
            world.AddActiveGameplay(elapsed);
        previous = world;
        last = monotonicMilliseconds;
        wasActive = active;
    }

    /// <summary>
    /// Clearing the flag means the next Sample credits nothing, even if it is active.
    /// </summary>
    public void Suspend() => wasActive = false;
}

public static class PublicHallName
{
    static readonly HashSet<string> Prohibited = new(StringComparer.OrdinalIgnoreCase)
    { "admin", "administrator", "moderator", "fuck", "shit", "nigger", "nazi" };

    /// <summary>
    /// Null or empty input succeeds with a null name. Otherwise the name is returned unchanged.
    /// </summary>
    public static bool TryNormalize(string? input, out string? name, out string error)
    {
        name = null; error = "";
        if (string.IsNullOrEmpty(input)) return true;
        if (!Allowed(input, out error)) return false;
        name = input;
        return true;
    }

    static bool Allowed(string value, out string error)
    {
        error = "";
        if (value.Length is < 1 or > 20)
        {
            error = "Choose a name with 1 to 20 characters.";
            return false;
        }
        if (!Regex.IsMatch(value, @"\A[A-Za-z0-9]+\z"))
        {
            error = "Use only letters A to Z and numbers, without spaces or punctuation.";
            return false;
        }
        // Digits that look like letters are mapped to those letters before the word checks, so
        // "c0m" becomes "com".
        var folded = value.ToLowerInvariant().Replace('0', 'o').Replace('1', 'i').Replace('3', 'e')
            .Replace('4', 'a').Replace('5', 's').Replace('7', 't');
        // Domain words anywhere, or a trailing domain suffix followed only by digits, are
        // rejected.
        if (Regex.IsMatch(folded, @"www|https?|dot(com|net|org|io|biz)|(?:com|net|org|biz)\d*$"))
        {
            error = "Choose an adventurer name without a web address or domain.";
            return false;
        }
        // Runs of a repeated character collapse to one, so "aaddmin" becomes "admin" and doubled
        // letters cannot slip past the list.
        folded = Regex.Replace(folded, @"(.)\1+", "$1");
        if (Regex.IsMatch(folded, @"fuck|shit|bitch|^cunt|niger|niga|nazi|admin|moderator"))
        {
            error = "Please choose another name without reserved or inappropriate words.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Non-ASCII and control characters are rejected before trimming. Null or whitespace-only input
    /// succeeds with a null name. Separators must sit singly between letters and digits, and each
    /// separated word is checked whole and case-insensitively against the fixed list.
    /// </summary>
    internal static bool ReadHistoricalName(string? input, out string? name, out string error)
    {
        name = null; error = "";
        if (input is null) return true;
        if (input.Any(c => char.IsControl(c) || c > 127)) { error = "Use ASCII letters, digits, spaces, hyphens and apostrophes only."; return false; }
        var candidate = input.Trim();
        if (candidate.Length == 0) return true;
        if (candidate.Length is < 1 or > 24)
        { error = "Use 3–24 ASCII letters/digits with internal spaces, hyphens or apostrophes."; return false; }
        if (!Regex.IsMatch(candidate, @"^[A-Za-z0-9]+(?:[ '\-][A-Za-z0-9]+)*$"))
        {
            error = "Use 3–24 ASCII letters/digits with internal spaces, hyphens or apostrophes.";
            return false;
        }
        if (candidate.Contains("www", StringComparison.OrdinalIgnoreCase) ||
            candidate.Contains("http", StringComparison.OrdinalIgnoreCase) ||
            Regex.Split(candidate, @"[ '\-]+").Any(Prohibited.Contains))
        { error = "That public name is reserved or prohibited. Choose another."; return false; }
        name = candidate;
        return true;
    }
}

public static class HuntRoutePresentation
{
    /// <summary>
    /// Only orthogonal neighbours pass: a diagonal step has distance 2. Both tiles must be
    /// discovered floor.
    /// </summary>
    public static bool LegalSegment(FloorExploration exploration, GridPosition from, GridPosition to) =>
        Math.Abs(from.X - to.X) + Math.Abs(from.Y - to.Y) == 1 &&
        exploration.LayoutTileAt(from) == DiscoveredTile.Floor &&
        exploration.LayoutTileAt(to) == DiscoveredTile.Floor;
}
