/*
 * Each frame, adds delta to the running time and sets both the light's energy and the glow
 * material's emission to AtmosphereVisualPolicy.Flicker's value; Light and Glow must be assigned
 * before the first frame.
 */
using Godot;
using DungeonsOfDespair.GameLogic;

namespace DungeonsOfDespair;

public partial class SubtleLampFlicker : Node
{
    double elapsed;
    public OmniLight3D Light { get; set; } = null!;
    public StandardMaterial3D Glow { get; set; } = null!;
    public double Phase { get; set; }

    public override void _Process(double delta)
    {
        elapsed += delta;
        float energy = AtmosphereVisualPolicy.Flicker(elapsed, Phase, VisualSettings.FlickeringLights);
        Light.LightEnergy = energy;
        Glow.EmissionEnergyMultiplier = energy;
    }
}
