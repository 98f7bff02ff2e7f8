/*
 * Draws the dungeon map as a HUD layer. It has a small minimap and a full-screen overlay with a
 * larger map, hunt buttons and a route status line. Toggle shows one view or the other, never
 * both. Refresh is the single point where both views take the current route, hunt state and
 * markers and are then redrawn. It runs on each UI action and after every completed save. The save
 * hook is added in _Ready and removed in _ExitTree.
 */
using System;
using System.Collections.Generic;
using DungeonsOfDespair.GameLogic;
using Godot;

namespace DungeonsOfDespair;

public partial class DungeonMapPanel : CanvasLayer
{
    private readonly FloorExploration exploration;
    private readonly Func<MapMarkers> markers;
    /// <summary>
    /// autoWalkMessage keeps the last auto-walk text so the status label can fall back to it once a
    /// hunt ends.
    /// </summary>
    private Control root, overlay; private Label autoWalkStatus; private string autoWalkMessage = "";
    private HBoxContainer huntControls; private Button planHunt, beginHunt;
    public CreatureHunt Hunt { get; set; }
    public event Action<string> HuntRequested;
    public DungeonMapView Minimap { get; private set; }
    public DungeonMapView ExpandedMap { get; private set; }
    public bool IsOpen => overlay.Visible;
    /// <summary>
    /// markers may be null, and Refresh then uses empty marker lists.
    /// </summary>
    public DungeonMapPanel(FloorExploration exploration, Func<MapMarkers> markers = null) { this.exploration = exploration; this.markers = markers; Name = "DungeonMapPanel"; }
    public override void _Ready()
    {
        // The root ignores the mouse, so clicks pass through the minimap layer to the game
        // beneath.
        Layer = 3; root = new Control { MouseFilter = Control.MouseFilterEnum.Ignore }; AddChild(root); root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        Minimap = new DungeonMapView { Exploration = exploration }; root.AddChild(Minimap);
        // The overlay stops the mouse, so while it is open the world beneath gets no clicks.
        overlay = new Control { MouseFilter = Control.MouseFilterEnum.Stop }; root.AddChild(overlay); overlay.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        var shade = new ColorRect { Color = new Color(.005f, .008f, .012f, .88f), MouseFilter = Control.MouseFilterEnum.Stop }; overlay.AddChild(shade); shade.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        ExpandedMap = new DungeonMapView { Exploration = exploration, Expanded = true }; overlay.AddChild(ExpandedMap);
        huntControls = new HBoxContainer { Position = new Vector2(24, 4) }; overlay.AddChild(huntControls);
        // Each button raises HuntRequested with its spaced label, "Plan Hunt" or "Begin Hunt". Its
        // node name has the spaces removed.
        foreach (string action in new[] { "Plan Hunt", "Begin Hunt" }) { string name = action; var b = MenuUi.Button(name.Replace(" ", ""), action); b.AddThemeFontSizeOverride("font_size", 15); b.Pressed += () => HuntRequested?.Invoke(name); huntControls.AddChild(b); if (name == "Plan Hunt") planHunt = b; else beginHunt = b; }
        autoWalkStatus = new Label { Position = new Vector2(24, 145), MouseFilter = Control.MouseFilterEnum.Ignore }; autoWalkStatus.AddThemeFontSizeOverride("font_size", 16); autoWalkStatus.AddThemeColorOverride("font_color", new Color(.96f, .75f, .35f)); overlay.AddChild(autoWalkStatus);
        // Layout runs once here, before the first resize event. Refresh runs only after both
        // buttons exist, so its button checks pass.
        root.Resized += Layout; Layout(); overlay.Hide(); Refresh();
        SaveCoordinator.SaveCompleted += Refresh;
    }
    private void Layout()
    {
        Minimap.Size = new Vector2(244, 294); Minimap.Position = new Vector2(root.Size.X - Minimap.Size.X - 20, root.Size.Y - Minimap.Size.Y - 62);
        // The expanded map is a square fitted to the smaller margin. At 1280x720, side = min(1180,
        // 640) = 640, centred at (320, 40). Floor 33 instead stretches the width to 1180, placed
        // at (50, 40).
        float side = Mathf.Min(root.Size.X - 100, root.Size.Y - 80); ExpandedMap.Size = new Vector2(exploration.Floor == 33 ? root.Size.X - 100 : side, side); ExpandedMap.Position = (root.Size - ExpandedMap.Size) / 2;
    }
    public void SetAutoWalk(IReadOnlyList<GridPosition> route, string message) { Minimap.Route = route; ExpandedMap.Route = route; autoWalkStatus.Text = autoWalkMessage = message; Refresh(); }
    /// <summary>
    /// Toggle flips the overlay and shows the minimap only while the overlay is hidden.
    /// </summary>
    public void Toggle() { overlay.Visible = !overlay.Visible; Minimap.Visible = !overlay.Visible; Refresh(); }
    public void Close() { overlay.Hide(); Minimap.Show(); }
    public void Refresh()
    {
        // Plan Hunt is disabled when there is no world or it has no hunt targets.
        if (planHunt != null) planHunt.Disabled = (GameSession.World?.HuntTargets.Count ?? 0) == 0;
        // The hunt is refreshed before CanBegin is read. While the hunt is neither Cancelled nor
        // Completed, the expanded map shows its dotted walk route and status. Otherwise it shows
        // the minimap's auto-walk route and message.
        if (beginHunt != null) { Hunt?.Refresh(); beginHunt.Disabled = Hunt?.CanBegin != true; ExpandedMap.DottedHuntRoute = Hunt is { State: not "Cancelled" and not "Completed" }; if (ExpandedMap.DottedHuntRoute) { ExpandedMap.Route = Hunt.Walk?.Route ?? Array.Empty<GridPosition>(); autoWalkStatus.Text = Hunt.Status; } else { ExpandedMap.Route = Minimap.Route; autoWalkStatus.Text = autoWalkMessage; } }
        // The status label is pinned 30 px above the bottom on each refresh, replacing its initial
        // position.
        autoWalkStatus.Position = new Vector2(24, root.Size.Y - 30);
        var state = markers?.Invoke() ?? new(Array.Empty<GridPosition>(), Array.Empty<GridPosition>()); Minimap.Markers = state; ExpandedMap.Markers = state;
        Minimap.QueueRedraw(); ExpandedMap.QueueRedraw();
    }
    public override void _ExitTree() { SaveCoordinator.SaveCompleted -= Refresh; }
}
