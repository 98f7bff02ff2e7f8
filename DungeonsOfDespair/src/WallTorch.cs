/*
 * Builds a wall torch entirely in code when it enters the scene: an iron bracket, an arm, a cup, a
 * cone-shaped flame with a glowing core, and an orange point light. Each frame, the flame and
 * light are animated by sine waves driven by accumulated time plus a per-torch phase. When
 * flickering is switched off, the torch snaps back to its rest pose and base energy.
 */
using Godot;

namespace DungeonsOfDespair;

/// <summary>A wall-mounted flame with metal bracket geometry whose flicker can be turned off.</summary>
public partial class WallTorch : Node3D
{
    /// <summary>
    /// Added to the sine argument, so torches with different phases peak at different times.
    /// </summary>
    [Export] public float Phase { get; set; }
    /// <summary>
    /// Used as the light's starting energy and also re-read every frame as the base for flicker, so
    /// later changes still take effect.
    /// </summary>
    [Export] public float Energy { get; set; } = 1.7f;
    /// <summary>
    /// Read only in _Ready, so changing it afterwards does not resize the light.
    /// </summary>
    [Export] public float Range { get; set; } = 7.5f;
    private MeshInstance3D? flame;
    private OmniLight3D? light;
    /// <summary>
    /// Seconds of animation; it advances only while flickering is on, so the motion resumes where
    /// it paused.
    /// </summary>
    private double time;

    public override void _Ready()
    {
        var iron = new StandardMaterial3D {
            AlbedoColor = new(0.12f, 0.11f, 0.1f), Metallic = .7f, Roughness = .8f
        };
        var bracket = new MeshInstance3D { Mesh = new BoxMesh {
            Size = new(.16f, .4f, .08f), Material = iron } };
        bracket.Position = new(0, 0, -.1f); AddChild(bracket);
        var arm = new MeshInstance3D { Mesh = new BoxMesh {
            Size = new(.08f, .08f, .4f), Material = iron } };
        arm.Position = new(0, -.1f, .07f); AddChild(arm);
        var cup = new MeshInstance3D { Mesh = new CylinderMesh {
            TopRadius = .075f, BottomRadius = .045f, Height = .45f, Material = iron } };
        cup.Position = new(0, .08f, .25f); AddChild(cup);
        var fuel = new StandardMaterial3D {
            AlbedoColor = new(1,.35f,.04f), EmissionEnabled = true,
            Emission = new(1,.25f,.025f), EmissionEnergyMultiplier = 2.3f,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded };
        flame = new MeshInstance3D { Mesh = new CylinderMesh {
            TopRadius = 0, BottomRadius = .13f, Height = .4f, RadialSegments = 7,
            Rings = 2, Material = fuel }, Position = new(0, .46f, .25f) };
        AddChild(flame);
        var core = new MeshInstance3D { Mesh = new SphereMesh {
            Radius = .065f, Height = .21f, RadialSegments = 8, Rings = 4,
            Material = new StandardMaterial3D { AlbedoColor =
                new(1, .82f, .25f), ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded }
        }, Position = new(0, -.08f, .03f) };
        // Parented to the flame, so the core's position is relative to it and it scales and tilts
        // along with it.
        flame.AddChild(core);
        light = new OmniLight3D { Position = new(0, .48f, .42f), LightColor =
            new(1, .48f, .13f), LightEnergy = Energy, OmniRange = Range,
            ShadowEnabled = false };
        AddChild(light);
    }

    public override void _Process(double delta)
    {
        // The rest pose is reapplied every frame, so turning the setting off mid-flicker clears
        // any leftover scale, tilt or energy change.
        if (!VisualSettings.FlickeringLights)
        {
            flame!.Scale = Vector3.One;
            flame.Rotation = Vector3.Zero;
            light!.LightEnergy = Energy;
            return;
        }
        time += delta;
        // flicker ranges from -1 to 1. With the default Energy of 1.7, light energy swings between
        // 1.632 and 1.768, flame width between 0.95 and 1.05, and tilt within ±0.055 radians.
        var flicker = Mathf.Sin((float)time * 2.3f + Phase);
        flame!.Scale = new(1 + flicker * .05f,
            1 + Mathf.Sin((float)time * 3f + Phase) * .08f, 1);
        flame.Rotation = new(0, 0, flicker * .055f);
        light!.LightEnergy = Energy * (1 + flicker * .04f);
    }
}
