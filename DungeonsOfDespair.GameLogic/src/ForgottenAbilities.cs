/*
 * Helpers for Forgotten Kingdom creatures: a turn and sight check for fire breath, a search for a
 * two-cell hop over a wall, and acid that wears equipment and reports the durability it removed.
 */
using System.Collections.Generic;
using System.Linq;

namespace DungeonsOfDespair.GameLogic;

/// <summary>Ranged and terrain powers for the Forgotten Kingdom apex predators.</summary>
public static class ForgottenAbilities
{
    /// <summary>Wear units applied by strong acid.</summary>
    public const int AcidWear = 3;
    public const int FireRange = 4;
    public const int FireDamageCap = 18;
    /// <summary>Whether a drake or dragon may use its interval fire breath.</summary>
    public static bool CanBreathe(DungeonMap map, Creature creature, GridPosition target, int turn) =>
        creature.Definition.Id is DirectorIds.InfernalDrake or DirectorIds.AncientDragon &&
        turn % 3 == 0 && GridVisibility.HasLineOfSight(map, creature.Position, target, creature.Definition.Id == DirectorIds.InfernalDrake ? 5 : 4);

    /// <summary>Two-cell step across a single unwalkable cell toward the target.</summary>
    public static GridPosition? PhaseStep(DungeonMap map, GridPosition from, GridPosition target, GridPosition player,
        IReadOnlySet<GridPosition> occupied, IReadOnlySet<GridPosition> forbidden)
    {
        // Directions are tried in GridPathField.Steps order and the first valid hop wins: the
        // skipped cell must be unwalkable and off the outer ring, and the landing cell walkable,
        // unoccupied, not the player, not forbidden and strictly closer to the target. Null means
        // no hop qualifies.
        foreach (var d in GridPathField.Steps)
        {
            var passable = new GridPosition(from.X + d.X, from.Y + d.Y);
            var end = new GridPosition(from.X + 2 * d.X, from.Y + 2 * d.Y);
            if (passable.X <= 0 || passable.Y <= 0 || passable.X >= map.Width - 1 || passable.Y >= map.Height - 1 ||
                map.IsWalkable(passable) || !map.IsWalkable(end) ||
                end == player || forbidden.Contains(passable) || forbidden.Contains(end) || occupied.Contains(end) ||
                DungeonAtmosphere.Distance(end, target) >= DungeonAtmosphere.Distance(from, target)) continue;
            return end;
        }
        return null;
    }

    internal static int Corrode(EquipmentInstance? item)
    {
        if (item is null || item.Definition.Indestructible || item.IsBroken) return 0;
        var old = item.Durability;
        // Weapons take AcidWear separate Wear calls, other kinds one WearArmor call; null,
        // indestructible or broken items lose nothing, and the result is the measured durability
        // drop.
        if (item.Definition.Kind == EquipmentKind.Weapon) for (var index = 0; index < AcidWear; index++) item.Wear();
        else item.WearArmor(AcidWear);
        return old - item.Durability;
    }
}
