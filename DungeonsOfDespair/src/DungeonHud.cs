/*
 * Builds a heads-up overlay for the dungeon view in _Ready, then rewrites its labels from a
 * CombatEncounter on each ShowEncounter call. The label fields are only assigned in _Ready, so
 * that must run before ShowEncounter or ShowInteractionHint. Log messages build up in a queue that
 * keeps the newest 40 lines, and the whole queue is joined into the combat log on each refresh.
 * ShowGameOver adds a single card whose button loads the startup scene. It reports the floor
 * recorded by the most recent ShowEncounter.
 */
using System.Collections.Generic;
using Godot;
using DungeonsOfDespair.GameLogic;

namespace DungeonsOfDespair;

public partial class DungeonHud : CanvasLayer
{
    /// <summary>
    /// Set only by ShowGameOver and never cleared here. It stops a second game-over card from being
    /// added.
    /// </summary>
    public bool GameOverVisible { get; private set; }
    /// <summary>
    /// Keeps log lines across ShowEncounter calls. Only lines beyond the newest 40 are dropped.
    /// </summary>
    private readonly Queue<string> history = new();
    /// <summary>
    /// All of these are assigned in _Ready. The null! initialisers only silence nullable warnings,
    /// so using them before _Ready throws.
    /// </summary>
    private Label position = null!, compass = null!, stats = null!, attributes = null!, target = null!, carrying = null!, equipment = null!, floorTitle = null!, interactionHint = null!;
    /// <summary>
    /// Holds the floor from the last ShowEncounter call and stays 0 if none was made.
    /// </summary>
    private int currentFloor;
    private RichTextLabel combatLog = null!;
    public override void _Ready()
    {
        // Ignoring the mouse keeps the full-screen overlay from swallowing clicks meant for
        // whatever lies beneath it.
        var overlay = new Control { Name = "Overlay", MouseFilter = Control.MouseFilterEnum.Ignore };
        AddChild(overlay);
        overlay.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);

        // The top panel is anchored to both horizontal edges, so it stretches with the window,
        // inset 20 px on each side and spanning y 16 to 136.
        var panel = Panel(overlay, new Vector2(20, 16), new Vector2(-20, 136));
        var box = new VBoxContainer();
        panel.AddChild(box);

        var header = new HBoxContainer();
        box.AddChild(header);

        var titleColumn = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        header.AddChild(titleColumn);
        titleColumn.AddChild(Text("DUNGEONS OF DESPAIR", 23, new Color(.92f, .79f, .53f)));
        floorTitle = Text("", 13, new Color(.62f, .69f, .73f));
        titleColumn.AddChild(floorTitle);

        var positionColumn = new VBoxContainer();
        header.AddChild(positionColumn);
        position = Text("", 17, Godot.Colors.White);
        position.Name = "Position";
        position.HorizontalAlignment = HorizontalAlignment.Right;
        compass = Text("", 15, new Color(.92f, .79f, .53f));
        compass.HorizontalAlignment = HorizontalAlignment.Right;
        positionColumn.AddChild(position);
        positionColumn.AddChild(compass);

        var statRow = new HBoxContainer();
        stats = Text("", 17, new Color(.9f, .78f, .53f));
        stats.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        attributes = Text("", 15, new Color(.75f, .81f, .84f));
        statRow.AddChild(stats);
        statRow.AddChild(attributes);
        box.AddChild(statRow);
        carrying = Text("", 14, new Color(.62f, .69f, .73f));
        box.AddChild(carrying);
        equipment = Text("", 14, new Color(.92f, .79f, .53f));
        box.AddChild(equipment);

        // Panel returns the inner margin, so the following line reaches the PanelContainer through
        // GetParent. It moves the right anchor to 0 while keeping the offset, so the log spans x
        // 20 to 430 from the left edge instead of stretching.
        var logPanel = Panel(overlay, new Vector2(20, -204), new Vector2(430, -62), true);
        ((Control)logPanel.GetParent()).SetAnchor(Side.Right, 0, true);
        var logBox = new VBoxContainer();
        logPanel.AddChild(logBox);
        target = Text("", 17, new Color(.92f, .79f, .53f));
        logBox.AddChild(target);
        // ScrollFollowing keeps the newest line in view as the log grows.
        combatLog = new RichTextLabel { CustomMinimumSize = new Vector2(0, 68), ScrollActive = true, ScrollFollowing = true, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        combatLog.AddThemeFontSizeOverride("normal_font_size", 15);
        logBox.AddChild(combatLog);

        var help = Panel(overlay, new Vector2(20, -48), new Vector2(-20, -12), true);
        var controls = Text("W/S ↑/↓ Step   A/D ←/→ Turn   Space Attack   Q Switch   C Spells   I Inventory   E Interact/loot   M Map   K Mute   F5 Save/Load   Esc Title", 13, new Color(.62f, .69f, .73f));
        controls.HorizontalAlignment = HorizontalAlignment.Center;
        help.AddChild(controls);

        // Bottom-anchored between the log panel's right edge (450) and 280 px from the right, just
        // above the help bar. It wraps long hints.
        interactionHint = Text("", 16, new Color(1, .85f, .52f));
        overlay.AddChild(interactionHint);
        interactionHint.AnchorTop = interactionHint.AnchorBottom = 1;
        interactionHint.AnchorRight = 1;
        interactionHint.OffsetLeft = 450; interactionHint.OffsetRight = -280; interactionHint.OffsetTop = -128; interactionHint.OffsetBottom = -62;
        interactionHint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        interactionHint.HorizontalAlignment = HorizontalAlignment.Center;
        interactionHint.AddThemeColorOverride("font_shadow_color", Godot.Colors.Black);
        interactionHint.AddThemeConstantOverride("shadow_offset_x", 2);
        interactionHint.AddThemeConstantOverride("shadow_offset_y", 2);
    }
    /// <summary>
    /// An empty string blanks the hint.
    /// </summary>
    public void ShowInteractionHint(string text) => interactionHint.Text = text;
    public void ShowEncounter(CombatEncounter encounter, IReadOnlyList<string>? messages = null)
    {
        var player = encounter.Player;
        currentFloor = encounter.Floor;
        // Exact floors 100 and 99 are tested before the ranges, so floor 99 never gets the >= 83
        // label. For example, 70 gives "THE LOWER ABYSS", 67 the citadel, and 50 falls through to
        // "THE STONE HALLS".
        floorTitle.Text = encounter.Floor == 100 ? "LEVEL 100 / THE ROYAL SANCTUARY" : encounter.Floor == 99 ? "LEVEL 99 / THE WARRIOR'S PRISON" : encounter.Floor >= 83 ? $"LEVEL {encounter.Floor}   /   THE FINAL DEPTHS" : encounter.Floor >= 68 ? $"LEVEL {encounter.Floor}   /   THE LOWER ABYSS" : encounter.Floor == 67 ? "LEVEL 67   /   THE WHITE CITADEL" : encounter.Floor == 66 ? "LEVEL 66   /   THE PRISMATIC SANCTUARY" : encounter.Floor == 34 ? "LEVEL 34   /   THE IVORY BAZAAR" : encounter.Floor == 33 ? "LEVEL 33   /   THE GOLDEN SANCTUARY" : encounter.Floor == 1 ? "LEVEL 1   /   THE SETTLEMENT" : $"LEVEL {encounter.Floor}   /   THE STONE HALLS";
        var state = player.State;
        var gear = player.Equipment;
        equipment.Visible = player.EquipmentEnabled;
        // Appended after the title is chosen, so it follows any floor name.
        if (GameSession.World?.Royal?.Completion != null) floorTitle.Text += " · DUNGEONS OF DESPAIR COMPLETED";
        // With no primary item the weapon shows "(unlimited)". An indestructible item shows that
        // word, and otherwise durability reads like "12/40", followed by " LOW" when IsLow.
        equipment.Text = $"Weapon: {gear.Weapon.Name}{(gear.Primary is { } p ? $" ({(p.Definition.Indestructible ? "indestructible" : $"{p.Durability}/{p.Definition.MaximumDurability}")})" + (p.IsLow ? " LOW" : "") : " (unlimited)")}    ·    Backup: {gear.Backup?.Definition.Name ?? "None"}    ·    Armor: {gear.Body?.Definition.Name ?? "None"}    ·    Q to switch";

        position.Text = $"GRID  {state.Position.X}, {state.Position.Y}   ·   {state.Facing}";
        var directions = new[] { "N", "E", "S", "W" };
        // (int)state.Facing indexes this array, so values 0–3 map to N, E, S, W. A value of 1
        // yields "N     [ E ]     S     W".
        directions[(int)state.Facing] = $"[ {directions[(int)state.Facing]} ]";
        compass.Text = string.Join("     ", directions);
        // The MP segment appears only when MagicRules is set.
        stats.Text = $"HP {player.CurrentHitpoints} / {player.MaximumHitpoints}{(player.MagicRules is null ? "" : $"    MP {player.CurrentMagicPoints}/{player.MaximumMagicPoints}")}    RINGS {player.EquippedRingCount}/10    CHAR LV {player.CharacterLevel}    XP {player.Experience} / {player.NextLevelExperience}";
        // The sight countdown is left out while a trial is active.
        if (player.CreatureSight is { } sightSave && !player.TrialActive) stats.Text += $"    SIGHT L{sightSave.Floor}: {sightSave.Turns}";
        // The prefixes are applied in order, so a god-mode trial reads "GOD MODE · TRIAL · …".
        // Floor 66 drops the physical-combat note.
        if (player.TrialActive)
            stats.Text = (encounter.Floor == 66 ? "TRIAL · " : "TRIAL · physical combat only   ·   ") + stats.Text;
        if (player.GodModeBenefits)
            stats.Text = "GOD MODE   ·   " + stats.Text;
        var effective = player.EffectiveAttributes;
        attributes.Text = $"STR {effective.Strength}   WIS {effective.Wisdom}   LCK {effective.Luck}   AGI {effective.Agility}   MAG {effective.Magica}   VIT {effective.Vitality}";

        // Weights use N0 grouping. The overweight notice takes priority over the dropped-loot
        // notice, which takes priority over the default tip.
        carrying.Text = $"CARRY {player.Inventory.WeightGrams:N0} / {(player.GodModeBenefits ? "UNLIMITED" : player.CarryingCapacityGrams.ToString("N0"))} g" +
            (player.IsOverencumbered ? "    ·    OVERWEIGHT — I to discard excess weight; turning and attacks still work"
             : encounter.LootAtPlayer is not null && !encounter.LootAtPlayer.IsEmpty ? "    ·    Dropped loot here — E to collect explicitly, or leave and re-enter"
            : "    ·    Loot collects automatically on entry · I for inventory");
        // The colour is set on every call, so it reverts once the player is no longer
        // overencumbered.
        carrying.AddThemeColorOverride("font_color", player.IsOverencumbered ? new Color(1, .48f, .35f) : new Color(.62f, .69f, .73f));
        target.Text = encounter.Target is { } nearby ? $"Ahead: {nearby.Definition.Name}   ·   HP {nearby.CurrentHitpoints} / {nearby.MaximumHitpoints}" : "No creature directly ahead";

        if (messages is not null)
            foreach (var message in messages) history.Enqueue(message);
        // A tip is queued only while history is empty. Since lines leave only above 40, once
        // anything is queued the tip never reappears, and it scrolls away like any other line.
        if (history.Count == 0)
            history.Enqueue(encounter.Floor == 66 && player.TrialActive
                ? "Attacks and turns let each surviving opponent retaliate once. Stay in the arena; E shows all opponents."
                : encounter.AiRules is null
                    ? "Space spends a combat turn. Adjacent creatures retaliate; movement and turning are safe."
                    : "Steps, turns and attacks advance creatures. Break sight and gain distance to escape; inventory and map pause actions.");
        while (history.Count > 40) history.Dequeue();
        combatLog.Text = string.Join("\n", history);
    }

    public void ShowGameOver(PlayerCharacter player)
    {
        // Defeats during a trial never show the game-over card.
        if (player.TrialActive) return;
        if (GameOverVisible) return;
        GameOverVisible = true;
        var screen = new Control { Name = "GameOver" };
        AddChild(screen);
        var box = MenuUi.Card(screen, new Vector2(650, 360));
        box.AddChild(MenuUi.Text("GAME OVER", 38, true));
        box.AddChild(MenuUi.Text("Your journey ends in the stone halls.", 22));
        box.AddChild(MenuUi.Text($"Character level {player.CharacterLevel}   ·   {player.Experience} XP   ·   Dungeon Level {currentFloor}", 18));
        box.AddChild(MenuUi.Text("Return to the title to roll a new character.", 18));
        var returnButton = MenuUi.Button("ReturnToTitle", "Return to Title");
        // Changing the scene replaces the current one, and this HUD goes with it.
        returnButton.Pressed += () => GetTree().ChangeSceneToFile("res://Scenes/Startup.tscn");
        box.AddChild(returnButton);
        GD.Print("Game Over screen shown.");
    }

    /// <summary>
    /// Each label ignores the mouse and gets its own font-size and colour overrides.
    /// </summary>
    private static Label Text(string text, int size, Color color)
    {
        var label = new Label
        {
            Text = text,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", color);
        return label;
    }

    /// <summary>
    /// Bottom panels anchor top and bottom to 1, so negative offsets measure upward from the
    /// screen's bottom edge. Top panels measure from the top. The returned MarginContainer pads 18
    /// px left and right and 10 px top and bottom. Callers add content to it, not to the panel.
    /// </summary>
    private static MarginContainer Panel(Control root, Vector2 start, Vector2 end, bool bottom = false)
    {
        var panel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        root.AddChild(panel);
        panel.AnchorRight = 1;
        panel.AnchorTop = panel.AnchorBottom = bottom ? 1 : 0;
        panel.OffsetLeft = start.X;
        panel.OffsetTop = start.Y;
        panel.OffsetRight = end.X;
        panel.OffsetBottom = end.Y;
        panel.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(.025f, .035f, .045f, .9f),
            BorderColor = new Color(.38f, .34f, .24f, .75f),
            BorderWidthBottom = 1,
            BorderWidthTop = 1,
            CornerRadiusTopLeft = 4,
            CornerRadiusTopRight = 4,
            CornerRadiusBottomLeft = 4,
            CornerRadiusBottomRight = 4,
        });
        var margin = new MarginContainer();
        foreach (var side in new[] { "left", "right", "top", "bottom" })
            margin.AddThemeConstantOverride($"margin_{side}", side is "left" or "right" ? 18 : 10);
        panel.AddChild(margin);
        return margin;
    }
}
