/*
 * An integer grid coordinate compared by value, so equal squares match in hash sets.
 */
namespace DungeonsOfDespair.GameLogic;

public readonly record struct GridPosition(int X, int Y);
