/*
 * Shows a full-screen pulsing red border and a chip listing the player's afflictions, refreshed
 * every frame from the dungeon's encounter. AfflictionWarningText holds the pure rules: when the
 * warning shows, the pulse opacity curve and the label text. _Ready builds the controls that
 * Refresh later reads, so it must run first.
 */
using System;
using System.Linq;
using Godot;

namespace DungeonsOfDespair
{
    public partial class AfflictionWarning : Godot.CanvasLayer
    {
        private readonly DungeonController dungeon;
        private Godot.Control root;
        private Godot.Panel border;
        private Godot.Label text;
        private double phase;
        /// <summary>
        /// Holds the last list that was formatted; comparing against it element by element rebuilds
        /// the label only when afflictions change.
        /// </summary>
        private GameLogic.AfflictionState[] previous = Array.Empty<GameLogic.AfflictionState>();
        public bool WarningVisible => root.Visible;
        public string IndicatorText => text.Text;
        public float BorderOpacity => border.Modulate.A;

        /// <summary>
        /// ProcessMode Always keeps Refresh running while the tree is paused, so the warning can
        /// hide itself then.
        /// </summary>
        public AfflictionWarning(DungeonController owner) { dungeon = owner; Name = nameof(AfflictionWarning); Layer = 0; ProcessMode = ProcessModeEnum.Always; ProcessPriority = 100; }
        public override void _Ready()
        {
            // Every control here ignores the mouse, so the overlay does not take clicks from the
            // game below.
            root = new Control { Name = "WarningRoot", MouseFilter = Godot.Control.MouseFilterEnum.Ignore, Visible = false };
            AddChild(root);
            root.SetAnchorsAndOffsetsPreset(Godot.Control.LayoutPreset.FullRect);
            border = new Panel { Name = "AfflictionBorder", MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
            root.AddChild(border);
            border.SetAnchorsAndOffsetsPreset(Godot.Control.LayoutPreset.FullRect);
            border.AddThemeStyleboxOverride("panel", new StyleBoxFlat { DrawCenter = false, BorderColor = new Color(1, .08f, .04f), BorderWidthLeft = 6, BorderWidthRight = 6, BorderWidthTop = 6, BorderWidthBottom = 6 });
            PanelContainer chip = new() { Name = "AfflictionIndicator", MouseFilter = Godot.Control.MouseFilterEnum.Ignore, Position = new Vector2(20, 180) };
            root.AddChild(chip);
            chip.AddThemeStyleboxOverride("panel", new StyleBoxFlat { BgColor = new Color(.035f, .025f, .025f, .94f), BorderColor = new Color(.7f, .23f, .18f), BorderWidthLeft = 3, ContentMarginLeft = 12, ContentMarginRight = 12, ContentMarginTop = 7, ContentMarginBottom = 7 });
            text = new Label { MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
            text.AddThemeFontSizeOverride("font_size", 16); text.AddThemeColorOverride("font_color", new Color(1, .84f, .78f));
            chip.AddChild(text);
            Refresh(0);
        }
        public override void _Process(double delta) => Refresh(delta);
        private void Refresh(double delta)
        {
            GameLogic.PlayerCharacter player = dungeon.Encounter.Player; var current = player.Afflictions;
            // ToArray copies the list, so later changes to the player's list are detected rather
            // than shared.
            if (!current.SequenceEqual(previous)) { previous = current.ToArray(); text.Text = AfflictionWarningText.Format(current); }
            bool show = AfflictionWarningText.Visible(dungeon.WarningGameplayVisible, player.IsAlive, GetTree().Paused, current.Count);
            root.Visible = show;
            // With no afflictions the pulse restarts from zero next time; when only hidden, the
            // phase holds where it stopped.
            if (current.Count == 0) { phase = 0; return; }
            if (!show) return;
            // Phase stays in [0, 1) seconds, so one pulse lasts one second.
            phase = (phase + delta) % 1;
            border.Modulate = new Color(1, 1, 1, AfflictionWarningText.Opacity(phase));
        }
    }
    public static class AfflictionWarningText
    {
        /// <summary>
        /// All four must hold; a living player with two afflictions while paused gets false.
        /// </summary>
        public static bool Visible(bool gameplay, bool alive, bool paused, int count) => gameplay && alive && !paused && count > 0;
        /// <summary>
        /// Ranges from 0.3 to 0.8: at 0 s, 0.3 + 0.25 × 0 = 0.3; at 0.5 s, cos π = −1, so 0.3 +
        /// 0.25 × 2 = 0.8.
        /// </summary>
        public static float Opacity(double seconds) => (float)(.3 + .25 * (1 - Math.Cos(Math.PI * 2 * seconds)));
        /// <summary>
        /// Empty list gives empty text; otherwise a header line, then one line per affliction, with
        /// an AGI or STR penalty only for Venom or Disease.
        /// </summary>
        public static string Format(System.Collections.Generic.IReadOnlyList<GameLogic.AfflictionState> conditions) => conditions.Count == 0 ? "" : "AFFLICTED\n" + string.Join("\n", conditions.Select(a => $"{a.Kind} · {a.Remaining} actions" + (a.Kind == GameLogic.AfflictionKind.Venom ? $" · AGI −{a.Tier}" : a.Kind == GameLogic.AfflictionKind.Disease ? $" · STR −{a.Tier}" : "")));
    }
}
