/*
 * Builds a standalone marker for loot lying on a grid tile: a flattened brown sphere resting on
 * the floor, with a narrow gold cylinder on top as the tie. The caller must add the returned node
 * to the scene.
 */
using Godot;
using DungeonsOfDespair.GameLogic;

namespace DungeonsOfDespair;

public static class GroundLootVisual
{
    public static Node3D Create(GridPosition position)
    {
        // The name carries the tile coordinates, so loot on different tiles gets distinct node
        // names.
        var loot = new Node3D { Name = $"Loot_{position.X}_{position.Y}", Position = DungeonGeometry.WorldPosition(position) };
        var material = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.43f, 0.30f, 0.14f, 1),
            Roughness = 0.9f
        };
        var gold = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.77f, 0.64f, 0.31f, 1),
            Roughness = 0.7f
        };
        var bag = new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = 0.25f, Height = 0.38f, RadialSegments = 12, Rings = 6, Material = material },
            Position = Vector3.Up * 0.19f
        };
        loot.AddChild(bag);
        var tie = new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 0.12f, BottomRadius = 0.07f, Height = 0.13f, RadialSegments = 8, Material = gold },
            Position = Vector3.Up * 0.38f
        };
        loot.AddChild(tie);
        return loot;
    }
}
