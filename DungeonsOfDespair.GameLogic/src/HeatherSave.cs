using System.Numerics;

namespace DungeonsOfDespair.GameLogic;

/// <summary>
/// Serializable mirror of Heather and her extortion state.
/// </summary>
public sealed record HeatherSave(GridPosition Position, bool Met, int Payments, BigInteger Given, bool Confronted, bool Escaped, int Hitpoints);
