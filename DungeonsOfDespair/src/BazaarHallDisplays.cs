using System;
using DungeonsOfDespair.GameLogic;
using DungeonsOfDespair.GameLogic.Online;

namespace DungeonsOfDespair;

/// <summary>
/// The four Hall of Fame screens of the Ivory Bazaar (Level 34). Each hangs on the south face of
/// an inner shop-block wall beside the central stalls; screen i shows ranking list i.
/// </summary>
public static class BazaarHallDisplays
{
    public static readonly GridPosition[] Walls = [new(5, 3), new(8, 3), new(10, 3), new(13, 3)];

    /// <summary>
    /// Like a plain interaction, a screen is used from the single cell the player faces; the
    /// returned id "hall-display-N" names the board to open.
    /// </summary>
    public static WorldInteraction? Available(WorldSession world)
    {
        if (world.CurrentFloor != 34 || world.TrialActive || !world.Player.IsAlive) return null;
        var body = world.Player.State.Position;
        var step = CardinalDirections.Step(world.Player.State.Facing);
        int index = Array.IndexOf(Walls, new GridPosition(body.X + step.X, body.Y + step.Y));
        return index < 0 ? null : new WorldInteraction("hall-display-" + index, 34, Walls[index],
            "Hall of Fame · " + HallWire.DisplayTitles[index], "Public rankings · read-only");
    }
}
