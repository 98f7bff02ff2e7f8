using DungeonsOfDespair.GameLogic;
using Xunit;

namespace DungeonsOfDespair.Tests;

/// <summary>Walking, ladders, auto-walk and hunts as DungeonController drives WorldSession.</summary>
public class ExplorationTests
{
    // DungeonController's key map: W/S step, A/D turn.
    internal const MovementCommand W = MovementCommand.Forward, S = MovementCommand.Backward, A = MovementCommand.StepLeft, D = MovementCommand.StepRight;

    internal static void Keys(WorldSession world, params MovementCommand[] keys)
    {
        foreach (var key in keys) Assert.True(world.Move(key), $"{key} refused at {world.Player.State}");
    }

    // E on the faced or occupied interaction, as the controller calls it.
    internal static void PressE(WorldSession world)
    {
        var interaction = world.AvailableInteraction!;
        Assert.True(world.TryTravel(interaction.Id, world.TransitionRevision), interaction.Id);
    }

    [Fact]
    public void WalkingStepsTurnsAndStopsAtAWall()
    {
        var world = TestWorld.Create();
        Assert.Equal(SurfaceSettlement.Spawn, world.Player.State);

        Keys(world, S, A);
        Assert.Equal(new PlayerState(new(5, 5), CardinalDirection.West), world.Player.State);
        Keys(world, W, W, W, W);
        Assert.Equal(new GridPosition(1, 5), world.Player.State.Position);

        // The west wall: the move is refused and nothing changes.
        var turn = world.Current.TurnNumber;
        Assert.False(world.Move(W));
        Assert.Equal(new PlayerState(new(1, 5), CardinalDirection.West), world.Player.State);
        Assert.Equal(turn, world.Current.TurnNumber);
        Keys(world, D);
        Assert.Equal(CardinalDirection.North, world.Player.State.Facing);
    }

    [Fact]
    public void LadderLeadsDownToLevelTwoAndBackUp()
    {
        var world = TestWorld.Create();
        Assert.Equal(2, world.AvailableInteraction!.DestinationFloor);
        var revision = world.TransitionRevision;

        PressE(world);
        Assert.Equal(2, world.CurrentFloor);
        Assert.Equal(TestDungeon.Spawn, world.Player.State);
        Assert.True(world.TransitionRevision > revision);

        // Arrival stands on the ladder up.
        Assert.Equal(1, world.AvailableInteraction!.DestinationFloor);
        PressE(world);
        Assert.Equal(1, world.CurrentFloor);
        Assert.Equal(new PlayerState(SurfaceSettlement.Spawn.Position, CardinalDirection.South), world.Player.State);
    }

    [Fact]
    public void TravelIsRefusedForAStaleRevisionOrAnOverweightPlayer()
    {
        var world = TestWorld.Create();
        var entrance = world.AvailableInteraction!;
        Assert.False(world.TryTravel(entrance.Id, world.TransitionRevision - 1));
        Assert.False(world.TryTravel("no-such-site", world.TransitionRevision));

        // Overweight (picked up past capacity): turning still works, stepping and travel do not.
        world.Player.Inventory.Add(new LootStack(TestWorld.Catalog.Definitions["lead_coin"], 1000));
        Assert.True(world.Player.IsOverencumbered);
        Assert.False(world.TryTravel(entrance.Id, world.TransitionRevision));
        Assert.False(world.Move(W));
        Assert.False(world.Move(S));
        Assert.Equal(SurfaceSettlement.Spawn.Position, world.Player.State.Position);
        Keys(world, A);
        Assert.Equal(CardinalDirection.West, world.Player.State.Facing);
        Assert.Equal(1, world.CurrentFloor);
    }

    [Fact]
    public void AutoWalkReachesAClickedSquare()
    {
        var world = TestWorld.Create();
        var destination = new GridPosition(6, 7);
        Assert.Equal(DiscoveredTile.Floor, world.Current.ExploredFloor.LayoutTileAt(destination));

        var walk = new AutoWalk(world);
        Assert.True(walk.Plan(destination));
        Assert.Equal(world.Player.State.Position, walk.Route[0]);
        Assert.Equal(destination, walk.Route[^1]);
        for (int tick = 0; tick < 20 && walk.Active; tick++) Assert.NotNull(walk.Advance());

        Assert.False(walk.Active);
        Assert.Equal("Destination reached.", walk.Message);
        Assert.Equal(destination, world.Player.State.Position);
    }

    [Fact]
    public void AutoWalkRefusesUnknownSquaresAndStopsWhenTheRouteIsLeft()
    {
        var world = TestWorld.Create();
        var walk = new AutoWalk(world);
        // (4, 1) is floor but not yet seen from the spawn.
        Assert.Equal(DiscoveredTile.Unknown, world.Current.ExploredFloor.LayoutTileAt(new(4, 1)));
        Assert.False(walk.Plan(new(4, 1)));
        Assert.Equal("No known safe route to that square.", walk.Message);
        Assert.Empty(walk.Route);
        Assert.False(walk.Plan(new(0, 0)));
        Assert.False(walk.Plan(world.Player.State.Position));
        Assert.Equal("Destination reached.", walk.Message);
        Assert.Null(walk.Advance());

        // A manual step off the planned row stops the walk.
        Assert.True(walk.Plan(new(1, 4)));
        Keys(world, S);
        Assert.Null(walk.Advance());
        Assert.False(walk.Active);
        Assert.Equal("Auto-Walk stopped: you left the route.", walk.Message);
    }

    [Fact]
    public void HuntWalksToARememberedCreature()
    {
        var world = TestWorld.Create();
        PressE(world);
        // Down the corridor and a peek into the rat's room: the rat notices and comes to the door.
        Keys(world, S, S, D, W, W, W, W, A, W, S);
        var target = Assert.Single(world.HuntTargets);
        Assert.Equal("giant_rat", target.Definition);
        Assert.Contains(target.Position, world.MarkersFor(2).RememberedCreatures);

        // Plan Hunt, then Begin Hunt, then one Refresh per turn and Advance per tick.
        var hunt = new CreatureHunt(world);
        Assert.True(hunt.CanBegin);
        Assert.Equal(target.Id, hunt.Target!.Id);
        Assert.True(hunt.Resume());
        Assert.Equal("Walking", hunt.State);
        var observed = -1;
        for (int tick = 0; tick < 20 && hunt.Walk!.Active; tick++)
        {
            if (observed != world.Current.TurnNumber) { observed = world.Current.TurnNumber; hunt.Refresh(); }
            hunt.Walk.Advance();
        }
        hunt.Refresh();

        // The walk ends facing the hunted creature, ready to attack.
        Assert.Equal(target.Id, world.Current.Target?.IdOnFloor(2));
        Assert.Equal("Paused", hunt.State);
    }
}
