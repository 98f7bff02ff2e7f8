/*
 * Holds the stake limits and payout arithmetic for a bet on whether two dice total under, over or
 * exactly seven. IvoryDiceRules checks the limits. IvoryDice gives each bet a label, its winning
 * count out of 36 ordered rolls and a multiplier, and Payout applies these to a validated roll.
 */
using System.Numerics;
using System.Security.Cryptography;

namespace DungeonsOfDespair.GameLogic;

public sealed record IvoryDiceRules(long MinimumStake = 10, long MaximumStake = 10_000)
{
    public static IvoryDiceRules Default { get; } = new();
    public void Validate()
    {
        // The defaults, 10 to 10,000, pass. A minimum of 0, a maximum below the minimum, or a
        // maximum above 1,000,000,000,000 throws.
        if (MinimumStake < 1 || MaximumStake < MinimumStake || MaximumStake > 1_000_000_000_000) throw new ArgumentException("Invalid dice wager limits.");
    }
}
public sealed record DiceQuote(Guid Token, bool Valid, string Message);
public sealed record DiceResult(bool Success, string Message, int First = 0, int Second = 0, BigInteger Payout = default);

public static class IvoryDice
{
    public static string Name(IvoryBet bet) => bet switch
    {
        IvoryBet.UnderSeven => "Under 7", IvoryBet.OverSeven => "Over 7", IvoryBet.ExactlySeven => "Exactly 7",
        _ => throw new ArgumentOutOfRangeException(nameof(bet))
    };
    /// <summary>
    /// Totals 2 to 6 come from 1+2+3+4+5 = 15 ordered pairs, totals 8 to 12 likewise give 15, and a
    /// total of 7 comes from 6 pairs.
    /// </summary>
    public static int WinningOutcomes(IvoryBet bet) => bet switch { IvoryBet.UnderSeven or IvoryBet.OverSeven => 15,
        IvoryBet.ExactlySeven => 6, _ => throw new ArgumentOutOfRangeException(nameof(bet)) };
    public static int Multiplier(IvoryBet bet) => bet switch { IvoryBet.UnderSeven or IvoryBet.OverSeven => 2,
        IvoryBet.ExactlySeven => 5, _ => throw new ArgumentOutOfRangeException(nameof(bet)) };
    public static BigInteger Payout(IvoryBet bet, BigInteger stake, int first, int second)
    {
        // This rejects undefined enum values, non-positive stakes and faces outside 1 to 6 before
        // any arithmetic is done.
        if (!Enum.IsDefined(bet) || stake <= 0 || first is < 1 or > 6 || second is < 1 or > 6) throw new ArgumentException("Invalid dice wager or roll.");
        var total = first + second;
        // The default arm can only be ExactlySeven, because the check above already rejected
        // undefined bets. For example, a stake of 10 on Under 7 rolling 2 and 4 returns 20, while
        // rolling 4 and 3 returns 0.
        var won = bet switch { IvoryBet.UnderSeven => total < 7, IvoryBet.OverSeven => total > 7, _ => total == 7 };
        return won ? stake * Multiplier(bet) : BigInteger.Zero;
    }
}
