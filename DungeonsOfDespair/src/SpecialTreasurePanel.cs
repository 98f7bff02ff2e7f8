/*
 * Shows a modal card that plays a special chest's TreasureReveal line by line. Show starts the
 * reveal and places the card near the chest's screen position. Each frame, _Process advances the
 * reveal and redraws the text. The panel hides itself once Reveal stops being active. While open
 * it consumes every input event, and Enter or Space calls Skip.
 */
using DungeonsOfDespair.GameLogic;
using Godot;

namespace DungeonsOfDespair;

/// <summary>
/// Runs the special chest as a fast, modal, sequential reveal and only restores
/// controls after the player continues through the last line.
/// </summary>
public partial class SpecialTreasurePanel : CanvasLayer
{
    public TreasureReveal Reveal { get; } = new();
    public bool IsOpen => Reveal.Active;

    private Control? root;
    private PanelContainer? card;
    private Label? text;

    public override void _Ready()
    {
        Layer = 19;
        // A full-rect root with MouseFilter Stop blocks mouse clicks from reaching controls
        // underneath.
        root = new Control { MouseFilter = Control.MouseFilterEnum.Stop };
        AddChild(root);
        root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        card = new PanelContainer();
        root.AddChild(card);
        card.CustomMinimumSize = new Vector2(460, 70);
        text = MenuUi.Text("", 22, true);
        card.AddChild(text);
        root.Hide();
    }

    public void Show(SpecialTreasure treasure)
    {
        Reveal.Begin(treasure);
        Camera3D camera = GetViewport().GetCamera3D();
        Vector3 point = DungeonGeometry.WorldPosition(treasure.Position) + Vector3.Up * 1.5f;
        Vector2 size = GetViewport().GetVisibleRect().Size;
        // When there is no camera or the point is behind it, the card is centered on the screen
        // instead.
        Vector2 screen = camera != null && !camera.IsPositionBehind(point)
            ? camera.UnprojectPosition(point) : size / 2;
        // The 460-wide card is centered on the point and kept inside fixed margins. For example,
        // on a 1280x720 screen with the point at (1250,100), X becomes 810 and Y becomes 150; Max
        // keeps each upper bound at least as large as its lower bound.
        card!.Position = new Vector2(
            Mathf.Clamp(screen.X - 230, 10, Mathf.Max(10, size.X - 470)),
            Mathf.Clamp(screen.Y - 60, 150, Mathf.Max(150, size.Y - 130)));
        root!.Show();
        Refresh();
    }

    private void Refresh()
    {
        text!.Text = Reveal.Text + "\nEnter / Space to continue";
        // Visibility follows Reveal.Active, which is how the panel closes once the reveal
        // finishes.
        root!.Visible = Reveal.Active;
    }

    public override void _Process(double delta)
    {
        if (!IsOpen) return;
        Reveal.Advance(delta);
        Refresh();
    }

    public override void _Input(InputEvent input)
    {
        if (!IsOpen) return;
        GetViewport().SetInputAsHandled();
        // Echo repeats are ignored so a held key does not skip repeatedly; both physical and
        // layout keycodes are accepted.
        if (input is InputEventKey key && key.Pressed && !key.Echo && (key.PhysicalKeycode == Key.Space || key.PhysicalKeycode == Key.Enter || key.Keycode == Key.Space || key.Keycode == Key.Enter))
        {
            Reveal.Skip();
            Refresh();
        }
    }
}
