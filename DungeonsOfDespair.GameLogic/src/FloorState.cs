/*
 * Immutable save records for sinkholes and their destinations, the versioned atmosphere save, and
 * lamps.
 */
namespace DungeonsOfDespair.GameLogic;

public sealed record Sinkhole(int Floor, GridPosition Position, int DestinationFloor);
public sealed record AtmosphereSave(int Version, Sinkhole[] Sinkholes);
public sealed record DungeonLamp(GridPosition Position, LampCondition Condition);
