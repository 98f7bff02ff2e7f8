/*
 * Runs the title screen. It starts the update check and menu music, waits for licensing, and
 * clears the current session and save-coordination flags. It then opens the save menu unless
 * launched with a smoke-test argument. Enter or the EnterDungeon button then reopens the save menu
 * or, when there is none, changes scene directly.
 */
using System;
using DungeonsOfDespair.GameLogic;
using Godot;

namespace DungeonsOfDespair;

public partial class Startup : Control
{
    private SaveMenu? saves;

    public override async void _Ready()
    {
        SaveMenu.StartUpdateCheck();
        GameAudio.Instance?.SetMenu(true);
        // Everything below runs only after this awaited call completes.
        await AdventureLicensing.EnsureAsync(this);
        SaveOperationGuard.Ensure(this);
        GameSession.Current = null;
        GD.Print($"Startup ready: {GetNode<Label>("Title").Text}");
        GetNode<Button>("EnterDungeon").Pressed += EnterDungeon;
        // These static flags are reset so the title screen begins with no slot selected and no
        // pending or authorized save.
        SaveCoordinator.RequireEmptyRescueSlot = false;
        SaveCoordinator.Slot = null;
        SaveCoordinator.PendingArrivalSave = false;
        SaveCoordinator.InitialOverwriteAuthorized = false;
        // Any argument ending in "-smoke", including "--phase1-smoke", leaves saves null so
        // EnterDungeon takes the direct path.
        if (!Array.Exists(LaunchArguments.Read(), arg => arg.EndsWith("-smoke")))
        {
            saves = new SaveMenu { Name = nameof(SaveMenu) };
            AddChild(saves);
            saves.Show(false);
        }
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        if (@event is InputEventKey key && key.Pressed && !key.Echo && key.Keycode == Key.Enter)
        {
            GetViewport().SetInputAsHandled();
            EnterDungeon();
        }
    }

    private void EnterDungeon()
    {
        // With a save menu present this never changes scene; it only reshows the menu if hidden.
        if (saves is not null)
        {
            if (!saves.IsOpen)
            {
                saves.Show(false);
            }
            return;
        }
        if (Array.Exists(LaunchArguments.Read(), arg => arg == "--phase1-smoke"))
        {
            // Fixed attributes, seed 1 and no creatures make the smoke-test run reproducible.
            var player = new PlayerCharacter(new CharacterAttributes(6, 6, 6, 6, 6, 6), TestDungeon.Spawn, null, null, false);
            GameSession.Current = new CombatEncounter(TestDungeon.CreateMap(), player, Array.Empty<Creature>(), new SeededRandom(1), null, null, 2, false, null);
            GetTree().ChangeSceneToFile("res://Scenes/Dungeon.tscn");
            return;
        }
        GetTree().ChangeSceneToFile("res://Scenes/CharacterCreation.tscn");
    }
}
