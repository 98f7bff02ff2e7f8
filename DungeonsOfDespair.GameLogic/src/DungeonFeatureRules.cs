/*
 * Holds tunable generation constants with defaults, plus a floor-scaled healing price and a range
 * check.
 */
namespace DungeonsOfDespair.GameLogic;

/// <summary>Balance constants used by deterministic dungeon and amenity generation.</summary>
public sealed record DungeonFeatureRules(
    int ConnectionsPerPair = 2,
    int MinimumLadderFloor = 6,
    int StationChancePercent = 100,
    int HealingPriceMultiplier = 2)
{
    /// <summary>
    /// Adds one per floor past 10: the default 2 on floor 13 gives 5.
    /// </summary>
    public int HealingMultiplier(int floor) => HealingPriceMultiplier + Math.Max(0, floor - 10);

    public void Validate()
    {
        // Construction never checks these ranges, so callers must run Validate.
        if (ConnectionsPerPair is < 1 or > 3 || MinimumLadderFloor is < 3 or > 9 ||
            StationChancePercent is < 0 or > 100 || HealingPriceMultiplier is < 2 or > 10)
            throw new ArgumentException("Invalid dungeon feature rules.");
    }
}
