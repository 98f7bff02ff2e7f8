/*
 * Builds four Godot 3D panels on the hub walls, each made of a frame box, a dark unshaded screen
 * box and a text label. Each label first shows a loading message. _Ready then awaits one
 * HallNetwork.Fetch and rewrites every label with a preview from the result.
 */
using System.Linq;
using DungeonsOfDespair.GameLogic;
using DungeonsOfDespair.GameLogic.Online;
using Godot;

namespace DungeonsOfDespair;

/// <summary>
/// Four fixed displays around the central hub. They show a preview of the
/// public rankings and the E prompt.
/// </summary>
public partial class BazaarHallScreenVisuals : Node3D
{
    readonly Label3D[] labels = new Label3D[4];
    public override async void _Ready()
    {
        // All four panels share these two meshes and their materials instead of creating new ones
        // for each panel.
        var frameMesh = new BoxMesh { Size = new Vector3(2.8f, 1.6f, 0.09f) };
        frameMesh.Material = new StandardMaterial3D { AlbedoColor = new Color(0.22f, 0.29f, 0.34f), Metallic = 0.5f, Roughness = 0.55f };
        var screenMesh = new BoxMesh { Size = new Vector3(2.65f, 1.45f, 0.02f) };
        screenMesh.Material = new StandardMaterial3D { AlbedoColor = new Color(0.015f, 0.035f, 0.065f), ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded };
        for (var i = 0; i < 4; i++)
        {
            // The panel is raised 1.8 and pushed 1.56 along z from the wall's world position.
            var r = new Node3D { Name = "HallScreen" + i, Position = DungeonGeometry.WorldPosition(BazaarHallDisplays.Walls[i]) + new Vector3(0, 1.8f, 1.56f) };
            AddChild(r);
            r.AddChild(new MeshInstance3D { Mesh = frameMesh });
            r.AddChild(new MeshInstance3D { Mesh = screenMesh, Position = new Vector3(0, 0, 0.06f) });
            labels[i] = new Label3D { FontSize = 28, PixelSize = 0.0026f, OutlineSize = 0, Position = new Vector3(0, 0, 0.08f), Modulate = new Color(0.78f, 0.9f, 1f), Text = Heading(i) + "\nRetrieving public rankings…\n\nE · VIEW TOP 10" };
            r.AddChild(labels[i]);
        }
        // A server failure leaves a clear offline state; the Hall remains usable.
        var response = await HallNetwork.Fetch(false);
        // The node may be freed or leave the tree during the await, and this check stops label
        // writes in that case.
        if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
        for (var i = 0; i < 4; i++)
        {
            // A response with no Data leaves rows null, and the label shows the offline text.
            var rows = response.Data?.Lists[i].Rows;
            var preview = rows is null ? "Offline · rankings unavailable" :
                rows.Count == 0 ? "No approved completions yet" :
                string.Join("\n", rows.Take(3).Select(r => HallWire.PreviewRow(i, r)));
            labels[i].Text = Heading(i) + "\n" + preview + "\n\nE · VIEW TOP 10 · PUBLIC RANKINGS";
        }
    }
    static string Heading(int i) => "DUNGEONS OF DESPAIR · HALL OF FAME\n" + HallWire.DisplayTitles[i] + "\nPLAYERS WHO COMPLETED LEVEL 100\n";
}
