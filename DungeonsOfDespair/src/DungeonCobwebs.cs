/*
 * Places cobweb meshes in wall corners chosen by AtmosphereVisualPolicy and generates their
 * geometry. Build turns each site into an oriented, distance-faded MeshInstance3D. Pattern returns
 * the mesh for a variant, building it on first request and caching it in a static array with one
 * shared material, so later floors reuse it. Line appends each strand as a thin two-triangle
 * ribbon and advances the same random seed that Pattern uses.
 */
using Godot;
using DungeonsOfDespair.GameLogic;

namespace DungeonsOfDespair;

/// <summary>
/// Corner cobwebs drawn from thin generated strands. Each variant's mesh is built
/// once from a fixed seed and shared by every web that uses it.
/// </summary>
public partial class DungeonCobwebs : Node3D
{
    /// <summary>
    /// Holds one cached mesh for each variant index 0 to 7; an empty slot means that variant has
    /// not been generated yet.
    /// </summary>
    private static readonly Mesh[] variants = new Mesh[8];
    private static StandardMaterial3D material;
    public static int GeneratedVariants { get; private set; }

    public static void Build(Node3D parent, DungeonMap map, int floor, RestorationSave state)
    {
        var sites = AtmosphereVisualPolicy.Webs(map, floor, state, GameSession.World?.Interactions);
        if (sites.Count == 0) return;
        var root = new DungeonCobwebs { Name = "Cobwebs" };
        parent.AddChild(root);
        foreach (var site in sites)
        {
            var outward = CardinalDirections.Step(site.Wall);
            var tangent = CardinalDirections.Step(site.Side);
            var reading = new Vector3(-tangent.X, 0, -tangent.Y);
            // The corner sits 1.402 units along both the wall and side directions from the cell
            // centre, and 3.19 units up.
            var corner = DungeonGeometry.WorldPosition(site.Position) + new Vector3(outward.X + tangent.X, 0, outward.Y + tangent.Y) * 1.402f + Vector3.Up * 3.19f;
            var mesh = new MeshInstance3D
            {
                Mesh = Pattern(site.Variant),
                Transform = new Transform3D(new Basis(reading, Vector3.Up, reading.Cross(Vector3.Up)), corner),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                VisibilityRangeEnd = 24.0f,
                VisibilityRangeEndMargin = 5.0f,
                VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Self
            };
            root.AddChild(mesh);
        }
    }

    public static Mesh Pattern(int variant)
    {
        if (variants[variant] is Mesh existing) return existing;
        material ??= new StandardMaterial3D { AlbedoColor = new Color(.63f, .66f, .64f, .30f), Transparency = BaseMaterial3D.TransparencyEnum.Alpha, CullMode = BaseMaterial3D.CullModeEnum.Disabled, VertexColorUseAsAlbedo = true, Roughness = 1.0f, DisableReceiveShadows = true };
        var mesh = new ImmediateMesh();
        mesh.SurfaceBegin(Mesh.PrimitiveType.Triangles, material);
        // A fixed seed per variant plus a linear congruential step makes each variant's shape
        // identical every time; Next keeps the top 24 bits, giving values in [0, 1).
        uint seed = (uint)(173 + variant * 9829);
        float Next() { seed = unchecked(seed * 1664525u + 1013904223u); return (seed >> 8) / 16777216.0f; }
        // Variants give 6, 7 or 8 spokes by variant % 3, spread evenly over a quarter turn from +X
        // to straight down.
        int rayCount = 6 + variant % 3;
        var anchors = new Vector3[rayCount];
        float maxWidth = .58f + Next() * .27f, maxDrop = .40f + Next() * .19f;
        for (int i = 0; i < rayCount; i++)
        {
            float angle = i * Mathf.Pi * .5f / (rayCount - 1);
            anchors[i] = new Vector3(Mathf.Cos(angle) * maxWidth, -Mathf.Sin(angle) * maxDrop, 0.0f);
            Line(mesh, Vector3.Zero, anchors[i], .75f + Next() * .25f, ref seed);
        }
        for (int ring = 1; ring <= 4; ring++)
            for (int i = 0; i < rayCount - 1; i++)
            {
                if (Next() < .24f) continue; // irregular broken silk between spokes
                float scale = ring / 4.0f;
                var a = anchors[i] * scale;
                // The outer end is scaled by 0.93 to 1.05 of the ring fraction, so rings wobble
                // rather than forming exact arcs.
                var b = anchors[i + 1] * (scale * (.93f + Next() * .12f));
                // The midpoint sags 0.009 to 0.027 units, so each segment between spokes hangs
                // slightly.
                var middle = (a + b) * .5f + Vector3.Down * (.009f + Next() * .018f);
                Line(mesh, a, middle, .6f + Next() * .3f, ref seed);
                Line(mesh, middle, b, .6f + Next() * .3f, ref seed);
            }
        if (variant % 3 == 0)
        {
            var stray = anchors[rayCount / 2] * .8f;
            Line(mesh, stray, stray + new Vector3(.02f, -.16f, 0.0f), .45f, ref seed);
        }
        mesh.SurfaceEnd();
        variants[variant] = mesh;
        GeneratedVariants++;
        return mesh;
    }

    private static void Line(ImmediateMesh mesh, Vector3 a, Vector3 b, float opacity, ref uint seed)
    {
        float Next(ref uint value) { value = unchecked(value * 1664525u + 1013904223u); return (value >> 8) / 16777216.0f; }
        var direction = b - a;
        // A near-zero segment returns before drawing anything or consuming a random value.
        if (direction.LengthSquared() < .000001f) return;
        // The half-width is the segment's perpendicular in the XY plane, scaled to 0.00065 to
        // 0.0013; the six vertices form two triangles covering the ribbon.
        direction = new Vector3(-direction.Y, direction.X, 0).Normalized() * (.00065f + Next(ref seed) * .00065f);
        mesh.SurfaceSetNormal(Vector3.Back);
        mesh.SurfaceSetColor(new Color(1, 1, 1, opacity));
        foreach (var p in new[] { a - direction, a + direction, b + direction, a - direction, b + direction, b - direction })
            mesh.SurfaceAddVertex(p);
    }
}
