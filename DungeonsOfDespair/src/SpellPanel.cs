/*
 * Builds a hidden spellbook overlay with one button, description and status label per catalog
 * spell. Open refreshes the player's MP, HP, active effects and per-spell eligibility from the
 * encounter, then shows the overlay. Button presses and the 1–8 keys only raise CastRequested with
 * a spell id; the panel never casts anything itself. Outcomes come back through Result, which
 * shows the message, refreshes the labels and closes the overlay on success. The labels are
 * created in _Ready, so IsOpen, Open and Result depend on it having run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DungeonsOfDespair.GameLogic;
using Godot;

namespace DungeonsOfDespair;

/// <summary>Spellbook overlay; a successful cast closes it.</summary>
public partial class SpellPanel : CanvasLayer
{
    private CombatEncounter ig;
    private Control overlay = null!;
    private Label energy = null!;
    private Label effects = null!;
    private Label status = null!;
    /// <summary>
    /// Maps each spell id to the status label under its button, rewritten on every Refresh.
    /// </summary>
    private readonly Dictionary<string, Label> eligibility = [];
    /// <summary>
    /// Spell ids are captured once; the spell at index i gets button number i + 1 and key i + 1.
    /// </summary>
    private readonly string[] spells;

    public SpellPanel(CombatEncounter encounter)
    {
        ig = encounter;
        spells = SpellCatalog.Definitions.Keys.ToArray();
    }

    public bool IsOpen => overlay.Visible;
    public event Action<string>? CastRequested;

    public override void _Ready()
    {
        Name = nameof(SpellPanel);
        Layer = 6;
        overlay = new Control();
        AddChild(overlay);
        var box = MenuUi.Card(overlay, new Vector2(950, 640), false);
        box.AddChild(MenuUi.Text("Spellcasting", 27, true));
        energy = MenuUi.Text("", 19);
        box.AddChild(energy);
        effects = MenuUi.Text("", 15);
        box.AddChild(effects);
        var scroll = new ScrollContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        box.AddChild(scroll);
        var rows = new GridContainer { Columns = 2, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        scroll.AddChild(rows);
        rows.AddThemeConstantOverride("h_separation", 20);
        rows.AddThemeConstantOverride("v_separation", 18);
        for (int i = 0; i < spells.Length; i++)
        {
            var spell = SpellCatalog.Definitions[spells[i]];
            // For example, the third spell costing 4 MP is labelled "3 · name · 4 MP".
            var bind = MenuUi.Button($"Cast_{spell.Id}", $"{i + 1} · {spell.Name} · {spell.Cost} MP");
            // Keeps buttons from taking keyboard focus, which leaves key handling to _Input.
            bind.FocusMode = Control.FocusModeEnum.None;
            var cell = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            cell.AddThemeConstantOverride("separation", 8);
            rows.AddChild(cell);
            // spell is declared inside the loop, so each lambda captures its own spell and
            // requests that id.
            bind.Pressed += () => Request(spell.Id);
            cell.AddChild(bind);
            var description = MenuUi.Text(spell.Description, 15);
            description.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            cell.AddChild(description);
            var state = MenuUi.Text("", 14);
            state.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            cell.AddChild(state);
            eligibility.Add(spell.Id, state);
        }
        status = MenuUi.Text("Click a spell or press 1–8 to cast. A successful cast closes this menu. Transportation spends no enemy turn.", 15);
        status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        box.AddChild(status);
        var close = MenuUi.Button("CloseSpells", "Return · C / Escape");
        close.FocusMode = Control.FocusModeEnum.None;
        close.Pressed += Close;
        box.AddChild(close);
        // Starts hidden, so IsOpen stays false until Open.
        overlay.Hide();
    }

    public void Open()
    {
        Refresh();
        // Overwrites any message left by an earlier Result.
        status.Text = "Click a spell or press 1–8. Invalid casts spend no MP or time.";
        overlay.Show();
    }

    public void Close()
    {
        overlay.Hide();
    }

    public void Result(CastResult result)
    {
        status.Text = result.Message;
        // Refreshing after the message shows the MP and effects as they are after the attempt.
        Refresh();
        if (result.Success)
        {
            Close();
        }
    }

    private void Request(string id)
    {
        // Presses while hidden raise nothing.
        if (IsOpen)
        {
            CastRequested?.Invoke(id);
        }
    }

    private void Refresh()
    {
        var player = ig.Player;
        energy.Text = $"Magic Points {player.CurrentMagicPoints} / {player.MaximumMagicPoints}   ·   HP {player.CurrentHitpoints} / {player.MaximumHitpoints}\nNatural recovery: {player.MagicMovementSteps}/{player.StepsPerMagicPoint} dungeon steps toward +1 MP";
        // Lists each active spell with its remaining actions, or "None" when there are none.
        effects.Text = "Active: " + (player.ActiveSpells.Count == 0 ? "None" : string.Join(" · ", player.ActiveSpells.Select(effect => $"{SpellCatalog.Definitions[effect.Id].Name}: {effect.Remaining} actions")));
        var call = player.CreatureCall;
        if (call is not null)
        {
            // With no active spells but a creature call, the text becomes "Active: Creature Call:
            // 3 actions (2 targets)" rather than appending to "Active: None".
            effects.Text = (player.ActiveSpells.Count == 0 ? "Active: " : effects.Text + " · ") + $"Creature Call: {call.Remaining} actions ({call.Targets.Length} targets)";
        }
        foreach (var (id, label) in eligibility)
        {
            // A known spell shows the encounter's ineligibility reason, or "Ready to cast" when
            // that is null; an unknown one gets a hint chosen first by id, then by whether its
            // effect is transportation.
            label.Text = player.KnownSpells.Contains(id)
                ? "Known · " + (ig.SpellIneligibility(id) ?? "Ready to cast")
                : id == "creature_call"
                    ? "Unknown · buy its reusable spellbook at the Level 67 White Citadel"
                    : id == "super_illuminate"
                        ? "Unknown · buy its reusable spellbook at Level 34’s Archmage’s Library"
                        : Transportation.IsTransportation(SpellCatalog.Definitions[id].Effect) ? "Unknown · buy the reusable spellbook at the surface library" : "Unknown · learn from a spellbook (surface library / rare creature drops)";
        }
    }

    public override void _Input(InputEvent input)
    {
        if (!IsOpen || input is not InputEventKey key || !key.Pressed)
        {
            return;
        }
        // Marked handled before the echo check, so every key press is swallowed while the panel is
        // open, including held keys and unrelated keys.
        GetViewport().SetInputAsHandled();
        if (key.Echo)
        {
            return;
        }
        // Uses the physical key when set, so the number row works across keyboard layouts, and
        // falls back to the logical keycode otherwise.
        var code = key.PhysicalKeycode == Key.None ? key.Keycode : key.PhysicalKeycode;
        if (code == Key.C || code == Key.Escape)
        {
            Close();
            return;
        }
        // Key1 maps to index 0 and Key8 to index 7; any other key gives -1 and is ignored.
        int index = code switch
        {
            >= Key.Key1 and <= Key.Key8 => (int)(code - Key.Key1),
            _ => -1
        };
        if (index >= 0)
        {
            Request(spells[index]);
        }
    }
}
