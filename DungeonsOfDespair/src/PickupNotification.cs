/*
 * Shows short messages for collected loot, and the mouse passes through them. ShowRewards displays
 * the text at once, or queues it while a message is already showing. _Process counts down 2.7
 * seconds per message, then shows the next queued text or hides the panel. _Ready must run before
 * the other members, since it creates the panel and label they use.
 */
using DungeonsOfDespair.GameLogic;
using Godot;

namespace DungeonsOfDespair;

/// <summary>A mouse-transparent toast beneath the immovable HUD stats.</summary>
public partial class PickupNotification : CanvasLayer
{
    private PanelContainer panel;
    private Label label;
    /// <summary>
    /// Seconds left for the current message. The countdown only runs while the panel is visible.
    /// </summary>
    private double remaining;
    /// <summary>
    /// Holds at most three waiting messages.
    /// </summary>
    private readonly System.Collections.Generic.Queue<string> pending = new();

    public bool IsShowing => panel.Visible;
    public string CurrentText => label.Text;

    public override void _Ready()
    {
        Layer = 2;
        Control root = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
        AddChild(root);
        root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        panel = new() { Name = "PickupToast", MouseFilter = Control.MouseFilterEnum.Ignore };
        root.AddChild(panel);
        // The horizontal anchors meet at the middle. Offsets of ±350 give a 700-wide panel centred
        // across the screen, spanning 178 to 238 below the top edge.
        panel.AnchorLeft = panel.AnchorRight = .5f;
        panel.OffsetLeft = -350;
        panel.OffsetRight = 350;
        panel.OffsetTop = 178;
        panel.OffsetBottom = 238;
        panel.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(.04f, .08f, .07f, .96f),
            BorderColor = new Color(.63f, .55f, .29f),
            BorderWidthTop = 1,
            BorderWidthBottom = 1,
            ContentMarginLeft = 18,
            ContentMarginRight = 18,
            ContentMarginTop = 12,
            ContentMarginBottom = 12
        });
        label = MenuUi.Text("", 19, true);
        label.MouseFilter = Control.MouseFilterEnum.Ignore;
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.HorizontalAlignment = HorizontalAlignment.Center;
        panel.AddChild(label);
        panel.Hide();
    }

    public void ShowRewards(System.Collections.Generic.IReadOnlyList<LootStack> rewards)
    {
        // An empty list plays no sound and shows nothing.
        if (rewards.Count == 0)
            return;
        var audio = GameAudio.Instance;
        audio?.PlayEffect("loot");
        string text = "Collected " + RewardText.Describe(rewards);
        if (panel.Visible)
        {
            // With three messages waiting, a fourth drops the oldest, so at most three wait behind
            // the one showing.
            if (pending.Count == 3)
                pending.Dequeue();
            pending.Enqueue(text);
            return;
        }
        Display(text);
    }

    private void Display(string text)
    {
        label.Text = text;
        panel.Show();
        remaining = 2.7;
    }

    public override void _Process(double delta)
    {
        if (!panel.Visible)
            return;
        remaining -= delta;
        if (remaining > 0)
            return;
        // The next message restarts the 2.7-second timer without hiding the panel in between.
        if (pending.TryDequeue(out string next))
            Display(next);
        else
            panel.Hide();
    }
}
