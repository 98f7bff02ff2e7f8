/*
 * Keeps the window open while a save is running and shows a gold notice on top of the screen. On a
 * close request it waits up to ten seconds for SaveCoordinator to stop being busy, then quits; if
 * the save is still busy, it postpones the close. Each frame it also samples the gameplay clock,
 * reporting whether play currently counts as active. Ensure adds a single instance under the tree
 * root, _Ready registers it as the static instance that SuspendGameplayClock uses, and _ExitTree
 * clears it.
 */
using System;
using System.Diagnostics;
using DungeonsOfDespair.GameLogic;
using Godot;

namespace DungeonsOfDespair;

/// <summary>
/// Owns native close, cancels premature close while serialization is active,
/// then closes after completion.
/// </summary>
public partial class SaveOperationGuard : CanvasLayer
{
    private readonly ActiveGameplayClock gameplayClock = new();
    private Label? label;
    private static SaveOperationGuard? instance;
    private bool closing;

    public static void SuspendGameplayClock() => instance?.gameplayClock.Suspend();
    public static void Ensure(Node scene)
    {
        // Existence is checked by node name, so this string must match the Name assigned below.
        if (scene.GetTree().Root.HasNode("SaveOperationGuard")) return;
        SaveOperationGuard guard = new() { Name = "SaveOperationGuard" };
        // The add is deferred so Ensure can be called while the root is still busy setting up
        // children.
        scene.GetTree().Root.CallDeferred(Node.MethodName.AddChild, guard);
    }

    public override void _Ready()
    {
        instance = this;
        // Layer 100 draws this label above lower-numbered layers such as the treasure panel (19)
        // and the spell flash (8).
        Layer = 100;
        // Godot's default quit request closes immediately. Intercept it centrally,
        // including while a world or Hall-pilgrimage save is in flight.
        ProcessMode = ProcessModeEnum.Always;
        // With auto-accept off, Godot sends NotificationWMCloseRequest instead of quitting, and
        // _Notification routes it to RequestClose.
        GetTree().AutoAcceptQuit = false;
        label = new Label { Position = new Vector2(24, 24), Text = "", MouseFilter = Control.MouseFilterEnum.Ignore };
        label.AddThemeColorOverride("font_color", Colors.Gold);
        label.AddThemeFontSizeOverride("font_size", 22);
        AddChild(label);
    }
    public override void _Process(double delta)
    {
        // Play time is counted only when no close is pending, the tree is unpaused, the window is
        // focused and not minimized, and the current scene is a DungeonController that reports
        // CountsActiveGameplay.
        gameplayClock.Sample(GameSession.World, (long)Time.GetTicksMsec(), !closing && !GetTree().Paused && GetWindow().HasFocus()
            && GetWindow().Mode != Window.ModeEnum.Minimized && GetTree().CurrentScene is DungeonController c && c.CountsActiveGameplay);
        // While closing, RequestClose owns the label text, so this frame update must not overwrite
        // it.
        if (closing) return;
        label!.Visible = SaveCoordinator.Busy;
        label.Text = SaveCoordinator.Activity + " Please wait; Esc and Close are paused.";
    }
    public override void _Input(InputEvent input)
    {
        // Key presses are swallowed while a save is busy, so keys such as Esc never reach later
        // input handlers.
        if (SaveCoordinator.Busy && input is InputEventKey { Pressed: true })
            GetViewport().SetInputAsHandled();
    }

    public override void _Notification(int what)
    {
        if (what == NotificationApplicationFocusOut || what == NotificationApplicationFocusIn)
            gameplayClock.Suspend();
        if (what != NotificationWMCloseRequest) return;
        RequestClose();
    }

    public override void _ExitTree()
    {
        HallNetwork.Shutdown();
        instance = null;
    }

    /// <summary>
    /// async void is needed here because Godot notifications cannot await.
    /// </summary>
    private async void RequestClose()
    {
        // The flag makes repeated close requests no-ops while one is already being handled.
        if (closing) return;
        closing = true;
        try
        {
            label!.Show();
            label.Text = "Finishing save operation before closing…";
            Stopwatch elapsed = Stopwatch.StartNew();
            // The loop polls every 0.1 s, capping the wait at about 100 polls over 10 s.
            while (SaveCoordinator.Busy && elapsed.Elapsed < TimeSpan.FromSeconds(10))
                await ToSignal(GetTree().CreateTimer(0.1), SceneTreeTimer.SignalName.Timeout);
            if (!SaveCoordinator.Busy) { GetTree().Quit(); return; }
            label.Text = "Close postponed: saving is still running. Please retry Close after it completes.";
            // The flag stays set during this 3 s pause so _Process leaves the message visible; the
            // finally block then clears it so Close can be retried.
            await ToSignal(GetTree().CreateTimer(3), SceneTreeTimer.SignalName.Timeout);
        }
        finally
        {
            closing = false;
        }
    }
}
