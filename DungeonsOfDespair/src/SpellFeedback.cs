/*
 * Flashes a translucent full-screen tint for a spell cast, chosen by spell id on success or red on
 * failure, and fades it out over 0.22 s. Each Play kills the previous tween, so a new cast
 * restarts the flash.
 */
using Godot;

namespace DungeonsOfDespair;

/// <summary>
/// Temporary, cast-specific presentation. No combat state or input handling.
/// </summary>
public partial class SpellFeedback : CanvasLayer
{
    private ColorRect? flash;
    private Tween? fade;

    public override void _Ready()
    {
        Layer = 8;
        flash = new ColorRect { MouseFilter = Control.MouseFilterEnum.Ignore, Color = Colors.Transparent };
        AddChild(flash);
        flash.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
    }

    public void Play(string id, bool success)
    {
        fade?.Kill();
        // A failed cast always gets the red tint regardless of id; unknown ids fall back to a pale
        // gold.
        Color tint = !success ? new Color(.8f, .18f, .12f, .09f)
            : id switch
            {
                "minor_healing" => new Color(.2f, .9f, .5f, .12f),
                "magic_bolt" => new Color(.3f, .5f, 1f, .16f),
                "stone_skin" => new Color(.7f, .65f, .5f, .12f),
                _ => new Color(1f, .9f, .5f, .12f),
            };
        flash!.Color = tint;
        fade = CreateTween();
        // Only the alpha is tweened down to 0, so the tint's hue stays fixed as it fades.
        fade.TweenProperty(flash, "color:a", 0, .22);
    }

    public override void _ExitTree() { fade?.Kill(); }
}
