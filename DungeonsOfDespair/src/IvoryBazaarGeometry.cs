/*
 * Builds the bazaar scenery under the given parent. For each shop interaction it adds a stall node
 * near the shop's world position, made of box meshes and a title label. It then adds an entrance
 * sign and a hall display node. Every stall's boxes share the three materials created at the start
 * of each call.
 */
using DungeonsOfDespair.GameLogic;
using Godot;

namespace DungeonsOfDespair;

/// <summary>Level 34 stalls, sign posts, hall displays, and interaction markers.</summary>
public static class IvoryBazaarGeometry
{
    public static void Build(Node3D parent)
    {
        Material warmStone = new StandardMaterial3D { AlbedoColor = new Color(.85f, .83f, .74f, 1f), Roughness = .85f };
        Material blue = new StandardMaterial3D { AlbedoColor = new Color(.16f, .28f, .38f, 1), Roughness = .8f };
        Material gold = new StandardMaterial3D { AlbedoColor = new Color(.65f, .5f, .24f, 1), Metallic = .3f, Roughness = .65f };
        foreach (WorldInteraction shop in IvoryBazaar.Shops)
        {
            // The stall sits 1.95 units along +Z from the shop's world position, and its children
            // are placed relative to it.
            Node3D stall = new() { Name = shop.Id, Position = DungeonGeometry.WorldPosition(shop.Position) + new Vector3(0, 0, 1.95f) };
            parent.AddChild(stall);
            // Counter, trim rail and top beam are centred at heights 0.48, 1 and 2.65. The counter
            // is 0.96 tall with its centre at 0.48, so its base rests at y 0.
            Box(stall, new Vector3(0, .48f, -.16f), new Vector3(2.5f, .96f, .3f), warmStone);
            Box(stall, new Vector3(0, 1, -.12f), new Vector3(2.7f, .12f, .38f), gold);
            Box(stall, new Vector3(0, 2.65f, -.12f), new Vector3(2.8f, .22f, .35f), blue);
            // Posts stand at x ±1.3. Each is 1.6 tall and centred at 1.75, so it spans y 0.95 to
            // 2.55, below the beam.
            foreach (float x in new[] { -1.3f, 1.3f })
                Box(stall, new Vector3(x, 1.75f, -.1f), new Vector3(.09f, 1.6f, .12f), gold);
            // Invariant upper-casing keeps the title the same whatever the player's locale.
            stall.AddChild(new Label3D
            {
                Text = shop.Title.ToUpperInvariant() + "\nE · VISIT",
                Position = new Vector3(0, 2.3f, .02f),
                FontSize = 35,
                PixelSize = .0023f,
                Modulate = new Color(1f, .95f, .8f),
                OutlineSize = 5
            });
        }
        Label3D entrance = new()
        {
            Text = "THE IVORY BAZAAR\nA PEACEFUL REFUGE · LEVEL 34",
            Position = DungeonGeometry.WorldPosition(new(9, 11)) + Vector3.Up * 2.7f,
            FontSize = 38,
            PixelSize = .004f,
            Modulate = new Color(.8f, .9f, 1f)
        };
        parent.AddChild(entrance);
        parent.AddChild(new BazaarHallScreenVisuals { Name = "HallDisplays" });
    }

    private static void Box(Node3D stall, Vector3 p, Vector3 size, Material material)
        => stall.AddChild(new MeshInstance3D { Position = p, Mesh = new BoxMesh { Size = size, Material = material } });
}
