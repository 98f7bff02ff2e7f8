/*
 * Places a ladder shaft under the parent for each site on the given floor that has a destination
 * floor. A destination number lower than the current floor counts as going up. That choice sets
 * the wood colour and metalness, the rail height, an extra dark panel overhead and the placard
 * wording. Each site gets new materials and box meshes, placed relative to a node at the site's
 * world position.
 */
using System.Collections.Generic;
using DungeonsOfDespair.GameLogic;
using Godot;

namespace DungeonsOfDespair;

/// <summary>Hatches and ladders leading to other levels.</summary>
public static class LadderGeometry
{
    public static void Build(Node3D parent, IReadOnlyList<WorldInteraction> sites, int floor)
    {
        foreach (var s in sites)
        {
            // Sites on other floors are skipped, and so are sites whose DestinationFloor is null.
            // The pattern also binds the non-null value to dest.
            if (s.Floor != floor || s.DestinationFloor is not int dest)
                continue;
            // From floor 10, dest 9 builds an up ladder and dest 11 a down ladder. Equal numbers
            // count as down.
            bool goingUp = dest < floor;
            Node3D node = new() { Name = s.Id, Position = DungeonGeometry.WorldPosition(s.Position) };
            parent.AddChild(node);
            Material wood = new StandardMaterial3D
            {
                AlbedoColor = goingUp ? new Color(.55f, .33f, .14f) : new Color(.27f, .48f, .64f),
                Metallic = goingUp ? 0 : .65f,
                Roughness = .7f
            };
            Material stone = new StandardMaterial3D { AlbedoColor = new Color(.24f, .25f, .25f), Roughness = .95f };
            Material pit = new StandardMaterial3D
            {
                AlbedoColor = new Color(.008f, .012f, .016f),
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded
            };
            // The dark unshaded plate at y −1.35 is the shaft bottom. The curbs and walls below
            // frame a square centred at x 0.75, z −0.75.
            Box(node, new Vector3(.75f, -1.35f, -.75f), new Vector3(1.2f, .05f, 1.2f), pit);
            foreach (float x in new[] { .12f, 1.38f })
            {
                Box(node, new Vector3(x, 0.07f, -.75f), new Vector3(.12f, .14f, 1.38f), stone);
                // Each wall is 1.3 tall and centred at −0.65, so it reaches from y 0 down to −1.3.
                Box(node, new Vector3(x, -.65f, -.75f), new Vector3(.1f, 1.3f, 1.3f), stone);
            }
            foreach (float z in new[] { -1.38f, -.12f })
            {
                Box(node, new Vector3(.75f, .07f, z), new Vector3(1.38f, .14f, .12f), stone);
                Box(node, new Vector3(.75f, -.65f, z), new Vector3(1.3f, 1.3f, .1f), stone);
            }
            // The rails span from −1.3 up to lift. With lift 3.65, a rail is 4.95 tall and centred
            // at 1.175.
            float lift = goingUp ? 3.65f : 1.55f;
            foreach (float x in new[] { .38f, 1.12f })
                Box(node, new Vector3(x, (lift - 1.3f) / 2, -1.05f), new Vector3(.1f, lift + 1.3f, .12f), wood);
            // Rungs start at −1.15 and step 0.3 while y stays below lift − 0.1. A down ladder
            // (lift 1.55) gets nine rungs, the last near 1.25.
            for (float y = -1.15f; y < lift - .1f; y += .3f)
                Box(node, new Vector3(.75f, y, -1.05f), new Vector3(.84f, .08f, .14f), wood);
            // Up ladders also get a dark panel at y 3.75, just above the rail tops at 3.65.
            if (goingUp)
                Box(node, new Vector3(.75f, 3.75f, -.75f), new Vector3(1.2f, .05f, 1.2f), pit);
            // The post is 1.8 tall and centred at 0.9, so the placard at 1.85 sits just above its
            // top.
            Box(node, new Vector3(-.6f, .9f, -.85f), new Vector3(.09f, 1.8f, .09f), stone);
            DungeonSignGeometry.Placard(node,
                new Vector3(-.6f, 1.85f, -.85f),
                $"LEVEL {floor}\n{(goingUp ? "UP" : "DOWN")} TO LEVEL {dest}\nE · {(goingUp ? "CLIMB" : "DESCEND")}",
                goingUp ? new Color(1, .81f, .48f) : new Color(.61f, .85f, 1f),
                .003f,
                0,
                true);
        }
    }

    private static void Box(Node3D parent, Vector3 pos, Vector3 size, Material material)
        => parent.AddChild(new MeshInstance3D { Position = pos, Mesh = new BoxMesh { Size = size, Material = material } });
}
