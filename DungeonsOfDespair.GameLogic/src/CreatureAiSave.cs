/*
 * Pairs a creature awareness state with an optional, possibly null, last known player grid
 * position.
 */
namespace DungeonsOfDespair.GameLogic;

public sealed record CreatureAiSave(
    CreatureAwareness State,
    GridPosition? LastKnownPlayer);
