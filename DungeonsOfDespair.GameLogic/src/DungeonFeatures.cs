/*
 * Plain records for healing stations, ladder pairs, their saved state and expansion proposals; a
 * ladder pair keeps the player's state at both floors.
 */
namespace DungeonsOfDespair.GameLogic;

public sealed record HealingStation(string Id, int Floor, GridPosition Wall, PlayerState Access);
public sealed record LadderPair(string Id, int UpperFloor, PlayerState Upper, PlayerState Lower);
public sealed record DungeonFeaturesSave(int Version, DungeonFeatureRules Rules, HealingStation[] Stations,
    LadderPair[] Ladders, string[] PendingStations, string[] ConfirmedStations);
public sealed record DepthExpansionProposal(Guid Token, IReadOnlyList<string> Report);
