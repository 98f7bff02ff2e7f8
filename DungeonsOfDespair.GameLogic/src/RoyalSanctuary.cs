/*
 * Describes floor 100, a peaceful royal room reached through the Warrior's Prison hatch on floor
 * 99, and checks that a loaded save agrees with it. Validate compares the stored floor against the
 * layout from Rows, and it requires that a player standing on floor 100 is not on any tile listed
 * in Family. Connections yields the stair pair only once royal state exists. Every rule goes
 * through ok, so the first failure throws and stops validation.
 */
namespace DungeonsOfDespair.GameLogic;

public sealed record RoyalSave(bool KingHeard = false, RoyalRepayment Repayment = RoyalRepayment.Pending,
    System.Numerics.BigInteger Returned = default, System.Numerics.BigInteger Forgiven = default,
    CompletionSave? Completion = null);

public static class RoyalSanctuary
{
    public const int Width = 19, Height = 23;
    public static PlayerState Arrival => new(new(9, 20), CardinalDirection.North);
    public static GridPosition King => new(9, 5);
    /// <summary>
    /// Border cells and six pillars, at x 4 or 14 on rows 6, 11 and 16, are '#' and the rest is
    /// '.'; for example (4,11) is wall and (5,11) is floor. A new array is built on each call, so
    /// callers compare its contents with SequenceEqual.
    /// </summary>
    public static string[] Rows() => Enumerable.Range(0, Height).Select(y => new string(Enumerable.Range(0, Width).Select(x => x is 0 || y is 0 || x is Width - 1 || y is Height - 1 || ((x is 4 || x is 14) && (y is 6 or 11 or 16)) ? '#' : '.').ToArray())).ToArray();
    /// <summary>
    /// With no royal save there are no connections at all; otherwise the down link goes from floor
    /// 99's hatch to Arrival on floor 100, and the up link lands back on the hatch facing south.
    /// </summary>
    public static IEnumerable<WorldInteraction> Connections(RoyalSave? r) => r is null ? [] :
        [
            new("royal-down", 99, WarriorsPrison.Hatch, "The Royal Sanctuary", "E · enter the Royal Sanctuary", 100, Arrival),
            new("royal-up", 100, Arrival.Position, "Return to the Warrior's Prison", "E · return to Level 99", 99, new(WarriorsPrison.Hatch, CardinalDirection.South))
        ];
    public static void Validate(SessionSave s)
    {
        // Royal state and a floor with Id 100 must be either both present or both absent.
        ok(s.Royal is not null == s.Floors.Any(f => f.Id == 100), "Royal state requires Level 100.");
        if (s.Royal is not { } r) return;
        // With no Heather record, given falls back to 0, which the rules below treat as no debt.
        var floor = s.Floors.Single(f => f.Id == 100); var given = s.Heather?.Given ?? 0;
        ok(s.Prison is not null && floor.Rows.SequenceEqual(Rows()) && floor.Creatures.Length == 0 && floor.LootRandom is null && floor.EquipmentRandom is null, "Invalid peaceful royal floor.");
        ok(!s.Atmosphere.Sinkholes.Any(h => h.Floor == 100 || h.DestinationFloor == 100), "Royal floor cannot contain hazards.");
        ok(System.Enum.IsDefined(r.Repayment) && r.Returned >= 0 && r.Forgiven >= 0, "Invalid royal repayment.");
        // pending means the apology is made, the debt is not deferred and the refund equals the
        // amount given. Returned or Forgiven must equal given only for the matching outcome and be
        // 0 otherwise. Returned and Forgiven need a debt that is not pending; AlreadySettled needs
        // a pending debt; NoDebt needs given 0; any outcome except Pending needs the King heard.
        // For example, given 50 and refunded 50 after an apology allows only Pending or
        // AlreadySettled.
        bool pending = s.Prison!.Apologized && !s.Prison.DebtDeferred && s.Prison.Refunded == given, consistent = r.Returned == (r.Repayment == RoyalRepayment.Returned ? given : 0) && r.Forgiven == (r.Repayment == RoyalRepayment.Forgiven ? given : 0)
            && (r.Repayment is not (RoyalRepayment.Returned or RoyalRepayment.Forgiven) || given > 0 && !pending && s.Prison.Apologized)
            && (r.Repayment != RoyalRepayment.AlreadySettled || pending && given > 0) && (r.Repayment != RoyalRepayment.NoDebt || given == 0) && (r.Repayment == RoyalRepayment.Pending || r.KingHeard);
        ok(consistent, "Inconsistent royal debt settlement.");
        ok(!r.KingHeard || s.Prison.HatchUnlocked, "Royal audience requires unlocked hatch.");
        // Standing on floor 100 requires the hatch to be unlocked and the player not to occupy any
        // royal family member's tile.
        ok(s.CurrentFloor != 100 || s.Prison.HatchUnlocked && !Family.Any(n => n.Position == s.Player.Pose.Position), "Invalid royal arrival.");
        // A completion record needs a finished audience and must belong to the current character.
        // Its UTC time must fall between 2020 and the save time, and its donation and forgiven
        // totals must match the debt figures above.
        if (r.Completion is not null) ok(r.KingHeard && r.Repayment != RoyalRepayment.Pending && r.Completion.CharacterId == s.Adventurer?.CharacterId && r.Completion.CompletedUtc.Offset == TimeSpan.Zero && r.Completion.CompletedUtc.Year is >= 2020 and <= 9998 && r.Completion.CompletedUtc <= s.SavedUtc && r.Completion.Level is >= 1 and <= 10000 && r.Completion.CoinValue >= 0 && r.Completion.RecordedFloorTurns >= 0 && r.Completion.Donations == given && r.Completion.Forgiven == r.Forgiven, "Invalid completion record.");
    }
    public static IReadOnlyList<WorldInteraction> Family { get; } =
    [
        new("royal-king", 100, King, "Dungeon King", "E · speak with the King"),
        new("royal-queen", 100, new(12, 5), "Queen", "E · speak with the Queen"),
        new("royal-prince", 100, new(6, 8), "Prince", "E · speak with the Prince"),
        new("royal-heather", 100, new(12, 8), "Deep Nether Heather", "E · speak with Heather")
    ];
    internal static void ok(bool v, string why) { if (!v) throw new SaveValidationException(why); }
}
