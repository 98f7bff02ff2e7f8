/*
 * Builds wall signs in 3D as a dark stone quad with a text label just in front of it.
 */
using System.Collections.Generic;
using DungeonsOfDespair.GameLogic;
using Godot;

namespace DungeonsOfDespair;

public static class DungeonSignGeometry
{
    public static void Placard(Node3D parent, Vector3 position, string text, Color ink, float pixelSize = .0026f, float yaw = 0, bool billboard = true)
    {
        // With billboard set, both quad and text turn to face the camera. When it is false they
        // keep the given yaw.
        var stone = new StandardMaterial3D { AlbedoColor = new Color(.105f, .075f, .045f), Roughness = .9f, BillboardMode = billboard ? BaseMaterial3D.BillboardModeEnum.Enabled : BaseMaterial3D.BillboardModeEnum.Disabled };
        parent.AddChild(new MeshInstance3D { Position = position, Rotation = new Vector3(0, yaw, 0), Mesh = new QuadMesh { Size = new Vector2(1.45f, .62f), Material = stone } });
        // The text sits 0.015 units along the rotated forward axis, so it stays in front of the
        // quad.
        parent.AddChild(new Label3D { Position = position + new Basis(Vector3.Up, yaw) * new Vector3(0, 0, .015f), Rotation = new Vector3(0, yaw, 0), Text = text, FontSize = 32, PixelSize = pixelSize, Modulate = ink, OutlineSize = 3, Billboard = billboard ? BaseMaterial3D.BillboardModeEnum.Enabled : BaseMaterial3D.BillboardModeEnum.Disabled });
    }
    public static void Build(Node3D parent, IReadOnlyList<DungeonSign> signs)
    {
        // Each sign moves 1.38 units toward its wall and 1.8 up. It is yawed to match that wall,
        // and West falls to the default π/2. Billboarding is off, so the sign lies flat on the
        // wall.
        foreach (var sign in signs) { var offset = CardinalDirections.Step(sign.Wall); float yaw = sign.Wall switch { CardinalDirection.North => 0, CardinalDirection.East => -Mathf.Pi / 2, CardinalDirection.South => Mathf.Pi, _ => Mathf.Pi / 2 }; Placard(parent, DungeonGeometry.WorldPosition(sign.Position) + new Vector3(offset.X * 1.38f, 1.8f, offset.Y * 1.38f), sign.Text, new Color(.85f, .76f, .56f), .0024f, yaw, false); }
    }
}
