/*
 * Immutable records carry an economy request, the quote priced for it, and its outcome message.
 */
using System.Numerics;

namespace DungeonsOfDespair.GameLogic;

/// <summary>
/// An unset Quantity is zero, and PurchaseQuantity defaults to one.
/// </summary>
public sealed record EconomyRequest(EconomyAction Action, string? ItemId = null, Denomination From = Denomination.Lead, Denomination To = Denomination.Copper, BigInteger Quantity = default, int PurchaseQuantity = 1);
public sealed record EconomyQuote(long Id, bool Valid, string Description, BigInteger Price, BigInteger ResultingWeight);
public sealed record EconomyResult(bool Success, string Message);
