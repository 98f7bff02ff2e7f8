/*
 * Holds elevator fare and malfunction rules, loaded from a JSON catalog, and an elevator station
 * record. Fare charges lead per floor travelled, with a minimum. Chance picks one of six
 * percentages by depth band.
 */
using System;
using System.Linq;
using System.Numerics;

namespace DungeonsOfDespair.GameLogic;

public sealed record ElevatorRules(int LeadPerFloor, int MinimumFare, int[] MalfunctionPercent)
{
    public static ElevatorRules Default { get; } = ConsumableCatalog.Read<ElevatorRules>("elevators.json");
    public void Validate()
    {
        if (LeadPerFloor is < 1 or > 100000 || MinimumFare is < 1 or > 100000 || MalfunctionPercent is not { Length: 6 } || MalfunctionPercent.Any(p => p is < 0 or > 100)) throw new ArgumentException("Invalid elevator pricing/reliability.");
    }
    /// <summary>
    /// Floors up to 10 use index 0, 11–20 index 1, and so on; beyond 75 uses index 5, which the
    /// length-6 check in Validate keeps in range.
    /// </summary>
    public int Chance(int floor) => MalfunctionPercent[floor <= 10 ? 0 : floor <= 20 ? 1 : floor <= 30 ? 2 : floor <= 50 ? 3 : floor <= 75 ? 4 : 5];
    /// <summary>
    /// Direction is ignored: with LeadPerFloor 5, floors 3 to 10 cost 35 unless MinimumFare is
    /// higher.
    /// </summary>
    public BigInteger Fare(int from, int to) => BigInteger.Max(MinimumFare, (BigInteger)Math.Abs(from - to) * LeadPerFloor);
}
public sealed record ElevatorStation(int Floor, GridPosition Wall, PlayerState Access) { public string Id => $"elevator-{Floor}"; }
