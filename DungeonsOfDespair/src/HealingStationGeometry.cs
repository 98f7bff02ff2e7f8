/*
 * Places a wall-mounted aid station for each saved station on the given floor, and does nothing
 * when there are no feature records. Each station gets a node at its access tile, turned to the
 * access facing in the same way as the camera. Its boxes and placard are offset toward negative Z,
 * so they sit in front of a player standing there. The three materials are created once per call
 * and shared by every station built in it.
 */
using Godot;
using DungeonsOfDespair.GameLogic;

namespace DungeonsOfDespair;

public static class HealingStationGeometry
{
    public static void Build(Node3D parent, DungeonFeaturesSave? features, int floor)
    {
        if (features == null) return;
        var stone = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.22f, 0.27f, 0.28f, 1),
            Metallic = 0.7f,
            Roughness = 0.6f
        };
        var liquid = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.035f, 0.06f, 0.05f, 1),
            Roughness = 0.85f
        };
        var vial = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.16f, 0.95f, 0.42f, 1),
            EmissionEnabled = true,
            Emission = new Color(0.08f, 0.8f, 0.24f, 1),
            EmissionEnergyMultiplier = 1.4f
        };
        foreach (var station in features.Stations)
        {
            if (station.Floor != floor) continue;
            var node = new Node3D
            {
                Name = station.Id,
                Position = DungeonGeometry.WorldPosition(station.Access.Position),
                Rotation = new Vector3(0, -(int)station.Access.Facing * Mathf.Pi / 2, 0)
            };
            parent.AddChild(node);
            // Parts go from back to front: a stone backing at z -1.30, then a dark panel at -1.17,
            // then two crossed glowing bars at -1.12 forming a plus, with a dark ledge lower down.
            Part(new Vector3(0, 1.5f, -1.30f), new Vector3(0.95f, 1.25f, 0.22f), stone);
            Part(new Vector3(0, 1.7f, -1.17f), new Vector3(0.65f, 0.65f, 0.06f), liquid);
            Part(new Vector3(0, 1.7f, -1.12f), new Vector3(0.14f, 0.46f, 0.04f), vial);
            Part(new Vector3(0, 1.7f, -1.12f), new Vector3(0.46f, 0.14f, 0.04f), vial);
            Part(new Vector3(0, 1.18f, -1.15f), new Vector3(0.48f, 0.06f, 0.08f), liquid);
            DungeonSignGeometry.Placard(node, new Vector3(0, 2.35f, -1.25f),
                "ADVENTURER'S AID STATION\nHEALTH • MAGIC • COIN EXCHANGE • CURE AFFLICTIONS\nE · USE STATION",
                new Color(0.4f, 1f, 0.65f, 1f), 0.002f, 0, true);

            // Captures the current loop's node, so every part attaches to that station.
            void Part(Vector3 p, Vector3 size, Material material)
            {
                node.AddChild(new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = size, Material = material },
                    Position = p
                });
            }
        }
    }
}
