/*
 * Save records for ground hazard knowledge and accumulated active playtime.
 */
namespace DungeonsOfDespair.GameLogic;

public sealed record GroundKnowledgeSave(int Version, HazardLocation[] Pending, HazardLocation[] Confirmed);
public sealed record PlaytimeSave(long ActiveMilliseconds = 0, bool HistoricalUnavailable = false);
