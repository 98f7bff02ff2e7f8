/*
 * Captures one floor's saved state as a positional record.
 */
using System.Runtime.CompilerServices;

namespace DungeonsOfDespair.GameLogic;

/// <summary>
/// Record equality compares the arrays by reference, and only the loot and equipment random states
/// may be null.
/// </summary>
public sealed record FloorSave(
    int Id,
    string[] Rows,
    int Turns,
    uint CombatRandom,
    uint? LootRandom,
    uint? EquipmentRandom,
    CreatureSave[] Creatures,
    GroundSave[] Ground,
    ExplorationSnapshot Exploration);
