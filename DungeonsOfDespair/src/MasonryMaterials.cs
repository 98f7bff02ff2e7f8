/*
 * Builds one shader material per masonry wear level and caches it. The shader and four textures
 * load on the first uncached request, and every material created afterwards shares them.
 */
using System;
using DungeonsOfDespair.GameLogic;
using Godot;

namespace DungeonsOfDespair;

/// <summary>Shader-blended PBR masonry. Intermediate levels remain distinct.</summary>
public static class MasonryMaterials
{
    /// <summary>
    /// Keyed by level number, or by 0 for any level whose age is 0.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, ShaderMaterial> materials = new();
    private static Shader shader;
    private static Texture2D[] textures;
    public static int CachedMaterials => materials.Count;

    public static Material ForFloor(int level, RestorationSave restoration)
    {
        // Non-regular levels throw here rather than falling through to the shared age-0 material.
        if (!MasonryAppearance.Regular(level))
            throw new ArgumentOutOfRangeException(nameof(level));
        float age = MasonryAppearance.Age(level, restoration);
        // With age 0 the key collapses to 0, so two restored regular levels return the same
        // instance. Every level with nonzero age keeps its own entry.
        int key = age == 0 ? 0 : level;
        if (materials.TryGetValue(key, out ShaderMaterial cached))
            return cached;
        shader ??= GD.Load<Shader>("res://Assets/Masonry/stone.gdshader");
        textures ??=
        [
            GD.Load<Texture2D>("res://Assets/Masonry/maintained.png"),
            GD.Load<Texture2D>("res://Assets/Masonry/neglected.png"),
            GD.Load<Texture2D>("res://Assets/Masonry/maintained-normal.png"),
            GD.Load<Texture2D>("res://Assets/Masonry/neglected-normal.png")
        ];
        ShaderMaterial result = new() { Shader = shader };
        result.SetShaderParameter("clean_color", textures[0]);
        result.SetShaderParameter("aged_color", textures[1]);
        result.SetShaderParameter("clean_normal", textures[2]);
        result.SetShaderParameter("aged_normal", textures[3]);
        result.SetShaderParameter("age", age);
        materials.Add(key, result);
        return result;
    }
}
