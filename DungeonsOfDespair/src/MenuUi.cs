/*
 * Builds menu screens in code. Card fills a root control with a dark veil and a bordered panel
 * centred on it, and returns the inner vertical box where callers add rows. Text and Button create
 * labels and buttons with consistent font sizes and colours.
 */
using Godot;

namespace DungeonsOfDespair;

/// <summary>Shared, salvageable presentation helpers for the playable menus.</summary>
internal static class MenuUi
{
    public static VBoxContainer Card(Control root, Vector2 size, bool responsive = false)
    {
        // The root is stretched over its parent first, so the veil and the centred panel resolve
        // against that full rect.
        root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        var veil = new ColorRect { Color = new Color(.025f, .035f, .045f, .96f) };
        root.AddChild(veil);
        veil.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        var panel = new PanelContainer();
        root.AddChild(panel);
        // The Center preset puts every anchor at the middle. Offsets of ±half size then centre a
        // panel of exactly size, so 600×400 spans −300..300 by −200..200.
        panel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
        panel.OffsetLeft = -size.X / 2;
        panel.OffsetRight = size.X / 2;
        panel.OffsetTop = -size.Y / 2;
        panel.OffsetBottom = size.Y / 2;
        panel.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(.055f, .07f, .08f, 1),
            BorderColor = new Color(.53f, .43f, .27f),
            BorderWidthLeft = 1,
            BorderWidthRight = 1,
            BorderWidthTop = 1,
            BorderWidthBottom = 1
        });
        // In responsive mode the panel shrinks to leave 12 units free on each side. It never grows
        // past size or below zero, and Fit runs now and again on each root resize.
        if (responsive)
        {
            void Fit()
            {
                // A 500-wide root with size.X 600 leaves 476 available, so the panel becomes 476
                // wide.
                var available = root.Size - new Vector2(24, 24);
                var actual = new Vector2(Mathf.Min(size.X, Mathf.Max(0, available.X)),
                    Mathf.Min(size.Y, Mathf.Max(0, available.Y)));
                panel.OffsetLeft = -actual.X / 2;
                panel.OffsetRight = actual.X / 2;
                panel.OffsetTop = -actual.Y / 2;
                panel.OffsetBottom = actual.Y / 2;
            }
            root.Resized += Fit;
            Fit();
        }
        MarginContainer margin = new();
        // The margin adds 28 units of padding on every side, and the box puts 14 units between its
        // children.
        foreach (string side in new[] { "left", "right", "top", "bottom" })
            margin.AddThemeConstantOverride("margin_" + side, 28);
        panel.AddChild(margin);
        VBoxContainer box = new();
        box.AddThemeConstantOverride("separation", 14);
        margin.AddChild(box);
        return box;
    }

    public static Label Text(string text, int size = 18, bool gold = false)
    {
        Label label = new() { Text = text };
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", gold ? new Color(.92f, .79f, .53f) : new Color(.82f, .87f, .89f));
        return label;
    }

    public static Button Button(string name, string text)
    {
        Button button = new() { Name = name, Text = text };
        // Buttons are at least 44 tall and stretch across the container's width.
        button.CustomMinimumSize = new Vector2(0, 44);
        button.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        button.AddThemeFontSizeOverride("font_size", 18);
        return button;
    }
}
