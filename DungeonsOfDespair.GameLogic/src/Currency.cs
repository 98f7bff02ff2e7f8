using System.Numerics;

namespace DungeonsOfDespair.GameLogic;

public enum LootRarity { Common, Uncommon, Rare }

/// <summary>Each coin is worth 100 of the one below; every coin weighs 10 g.</summary>
public static class Currency
{
    public static BigInteger UnitValue(Denomination denomination) => BigInteger.Pow(100, (int)denomination);
    public static BigInteger Weight(BigInteger coins) => coins * 10;
}
