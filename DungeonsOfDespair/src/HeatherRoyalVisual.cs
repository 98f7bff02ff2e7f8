/*
 * Hosts a redeemed-appearance Heather rig as a child node and advances it every frame.
 */
using Godot;
using DungeonsOfDespair.GameLogic;

namespace DungeonsOfDespair;

public partial class HeatherRoyalVisual : Node3D
{
    public HeatherRig Rig { get; } = new(HeatherAppearance.Redeemed);

    public override void _Ready()
    {
        AddChild(Rig);
        Rig.Clock.Observe(0, 10000, new GridPosition(0, 0), false, false, false);
    }

    public override void _Process(double delta)
    {
        Camera3D cam = GetViewport().GetCamera3D();
        // The flag is true with no camera or one under 22 units away; comparing squared distances
        // avoids a square root.
        Rig.Step(delta, cam == null || GlobalPosition.DistanceSquaredTo(cam.GlobalPosition) < 22f * 22f);
    }
}
