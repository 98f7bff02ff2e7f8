namespace DungeonsOfDespair.GameLogic;

/// <summary>Bolt projection for the Forsaken Kingdom lich.</summary>
public static class ForsakenAbilities
{
    /// <summary>Whether a lich bolt may fire this turn.</summary>
    public static bool CanCast(DungeonMap map, Creature c, GridPosition target, int turn) =>
        c.Definition.Id == DirectorIds.DreadLich && turn % 3 == 0 && GridVisibility.HasLineOfSight(map, c.Position, target, 5);
}
