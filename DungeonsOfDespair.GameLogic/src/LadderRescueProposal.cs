namespace DungeonsOfDespair.GameLogic; public sealed record LadderRescueProposal(Guid Token,LadderPair Pair,IReadOnlyList<GridPosition>Approach);
