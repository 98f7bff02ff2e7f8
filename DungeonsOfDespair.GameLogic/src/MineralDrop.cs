namespace DungeonsOfDespair.GameLogic;

/// <summary>Common ores and rare mineral drops.</summary>
public sealed record MineralDrop(string Id, int Weight);
