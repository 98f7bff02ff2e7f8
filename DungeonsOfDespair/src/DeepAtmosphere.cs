/*
 * Adds one small translucent sphere per wall torch, 0.4 units out along the torch's facing, and
 * animates each as a repeating drip. Build picks the floor and Populate creates the drops once.
 * _Process then moves every drop each frame from a shared clock plus a per-torch phase, so nearby
 * drips fall out of step.
 */
using Godot;
using System.Collections.Generic;
using DungeonsOfDespair.GameLogic;

namespace DungeonsOfDespair;

/// <summary>
/// Falling drips beside wall torches on selected deep floors. On the deepest of
/// them a drip is only shown in explored cells close to the player.
/// </summary>
public partial class DeepAtmosphere : Node3D
{
    private readonly List<(Node3D Node, float Phase)> drops = new();
    private double clock;
    private bool limited;

    public static void Build(Node3D parent, DungeonMap map, int floor)
    {
        // Drips appear only on floors 21 to 32 and 83 upward; every other floor returns before any
        // node is added.
        if (floor < 21 || floor is (>= 33 and <= 34) || floor is >= 35 and < 83) return;
        var root = new DeepAtmosphere();
        parent.AddChild(root);
        root.Populate(map, floor);
    }

    private void Populate(DungeonMap map, int floor)
    {
        // Floors 26 to 32 and 83 upward hide a drop unless its cell is explored and within 4 of
        // the player.
        limited = floor >= 26;
        var material = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.45f, 0.65f, 0.7f, 0.5f),
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            Roughness = 0.15f
        };
        foreach (var torch in TorchPlacement.ForFloor(map, floor))
        {
            Vector3 basePosition = DungeonGeometry.WorldPosition(torch.Position);
            var step = CardinalDirections.Step(torch.Facing);
            Vector3 outward = new Vector3(step.X, 0, step.Y);
            var node = new MeshInstance3D
            {
                Mesh = new SphereMesh { Radius = .014f, Height = .1f, RadialSegments = 4, Rings = 2, Material = material },
                Position = basePosition + outward * .4f
            };
            AddChild(node);
            drops.Add((node, (torch.Position.X + torch.Position.Y) % 5));
        }
    }

    public override void _Process(double delta)
    {
        clock += delta;
        foreach (var drop in drops)
        {
            var node = drop.Node;
            if (limited)
            {
                var session = GameSession.Current;
                if (session is not null)
                {
                    // Drop X and Z never change after Populate, so dividing by 3 and rounding
                    // gives the same grid cell to test each frame.
                    var cell = new GridPosition(Mathf.RoundToInt(node.Position.X / 3f),
                        Mathf.RoundToInt(node.Position.Z / 3f));
                    const int ambientRadius = 4;
                    if (!session.ExploredFloor.IsVisible(cell) || DungeonAtmosphere.Distance(session.Player.State.Position, cell) > ambientRadius)
                    {
                        node.Visible = false;
                        continue;
                    }
                }
            }
            // The cycle is 3.7 seconds: the drop shows for the first 1.2 and falls as 3 - 2t², so
            // t = 1.2 gives 3 - 2.88 = 0.12, then it stays hidden for 2.5 seconds.
            float local = (float)((clock + drop.Phase) % 3.7);
            node.Visible = local < 1.2f;
            var position = node.Position;
            position.Y = 3.0f - 2.0f * local * local;
            node.Position = position;
        }
    }
}
