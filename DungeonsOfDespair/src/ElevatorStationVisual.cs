/*
 * Builds a lift station: a wooden back panel, iron bars and crossbars, a side box and a "LIFT n"
 * label. From floor 11 up the label glows in a pulse. Build places the node only on floors that
 * own a station in the save.
 */
using System;
using System.Linq;
using DungeonsOfDespair.GameLogic;
using Godot;

namespace DungeonsOfDespair;

public partial class ElevatorStationVisual : Node3D
{
    [Export] public int Floor { get; set; } = 2;
    private Label3D indicator; private double clock;
    public override void _Ready()
    {
        // The iron darkens with depth, by at most 25 × 0.003 = 0.075.
        var iron = new StandardMaterial3D { AlbedoColor = new Color(.22f, .25f, .25f).Darkened(Math.Min(Floor, 25) * .003f), Metallic = .6f, Roughness = .85f };
        var wood = new StandardMaterial3D { AlbedoColor = new Color(.28f, .14f, .07f), Roughness = 1 };
        Helper(new Vector3(1.85f, 2.6f, .12f), new Vector3(0, 1.3f, -1.33f), wood);
        // Seven bars, at i = -3..3 with 0.24 spacing, span x from -0.72 to 0.72.
        for (int i = -3; i <= 3; i++) { Helper(new Vector3(.055f, 2.5f, .08f), new Vector3(i * .24f, 1.3f, -1.18f), iron); }
        foreach (float y in new[] { .15f, 1.3f, 2.55f }) { Helper(new Vector3(1.9f, .1f, .14f), new Vector3(0, y, -1.15f), iron); }
        Helper(new Vector3(.25f, .45f, .16f), new Vector3(1.1f, 1.3f, -1.12f), iron);
        var plate = new Label3D { Text = $"LIFT {Floor}\nE · destinations", Position = new Vector3(0, 2.8f, -1.1f), PixelSize = .006f, FontSize = 30, Modulate = new Color(.45f, .9f, .7f), NoDepthTest = false }; AddChild(plate); indicator = plate;
    }
    public override void _Process(double delta)
    {
        // Below floor 11 the label stays still. Above that, pulse swings between 0.66 and 0.90. It
        // runs at 2.1 rad/s, or 4.7 from floor 21.
        if (Floor < 11) return; clock += delta; float pulse = .78f + .12f * Mathf.Sin((float)clock * (Floor >= 21 ? 4.7f : 2.1f));
        indicator.Modulate = new Color(.45f * pulse, .9f * pulse, .7f * pulse);
    }
    private void Helper(Vector3 size, Vector3 p, Godot.Material m) { var n = new MeshInstance3D(); n.Mesh = new BoxMesh { Size = size, Material = m }; n.Position = p; AddChild(n); }
    public static void Build(Node3D parent, ElevatorSave network, int floor)
    {
        // It takes the first station with a matching floor. A null network or no match builds
        // nothing.
        var station = (network?.Stations ?? Enumerable.Empty<ElevatorStation>()).FirstOrDefault(s => s.Floor == floor); if (station == null) return;
        // Floor is set before AddChild, so _Ready sees it. Each step of facing rotates the node by
        // a further -π/2.
        var v = new ElevatorStationVisual { Floor = floor, Position = DungeonGeometry.WorldPosition(station.Access.Position), Rotation = new Vector3(0, -(int)station.Access.Facing * Mathf.Pi / 2, 0) };
        parent.AddChild(v);
    }
}
