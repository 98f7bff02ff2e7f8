/*
 * Serializable record of the items lying at one grid position.
 */
namespace DungeonsOfDespair.GameLogic;

public sealed record GroundSave(
    GridPosition Position,
    ItemSave[] Items);
