/*
 * Pairs an Id string with an integer Weight, as an immutable value-equal record.
 */
namespace DungeonsOfDespair.GameLogic;

public sealed record RingRewardWeight(string Id,int Weight);
