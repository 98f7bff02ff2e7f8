/*
 * Shows the introduction scene and chooses the save slot its Continue button will write to. That
 * is the current coordinator slot or, when none is set, the first empty slot from 1 to 5.
 * Acknowledging clears the player's introduction flag, saves, and loads the dungeon. A failed save
 * restores the flag and shows the message instead.
 */
using System.Linq;
using System.Threading.Tasks;
using Godot;
using DungeonsOfDespair.GameLogic;

namespace DungeonsOfDespair;

/// <summary>The lore and orientation scene. Acknowledging it saves the character and enters the dungeon.</summary>
public partial class WelcomeScreen : Control
{
    private Button proceed = null!;
    private Label status = null!;
    private int? destination;
    private bool recovering;

    public override async void _Ready()
    {
        proceed = GetNode<Button>("Content/Continue");
        status = GetNode<Label>("Content/Status");
        proceed.Disabled = true;
        var back = GetNode<Button>("Content/Return");
        // Leaving is ignored while a save is in progress.
        back.Pressed += () => { if (!SaveCoordinator.Busy) GetTree().ChangeSceneToFile(
            "res://Scenes/Startup.tscn"); };
        destination = SaveCoordinator.Slot;
        recovering = destination is null;
        if (recovering)
        {
            // The five slot inspections run on a worker task. FirstOrDefault gives null when every
            // slot is occupied.
            destination = await Task.Run(() => Enumerable.Range(1, 5)
                .Where(slot => SaveCoordinator.Store.Inspect(slot).Status == "Empty")
                .Select(slot => (int?)slot).FirstOrDefault());
            status.Show();
            back.Show();
            status.Text = destination is null
                ? "An empty slot is needed to keep this recovered character. Return to character selection to manage slots."
                : $"Continue will keep this recovered character in empty slot {destination}.";
        }
        proceed.Pressed += Acknowledge;
        // With no destination, Continue stays disabled and only Return is usable.
        proceed.Disabled = destination is null;
        if (!proceed.Disabled) proceed.GrabFocus();
    }

    private async void Acknowledge()
    {
        // Disabling the button before the awaited save blocks a second press from starting another
        // save.
        if (proceed.Disabled || SaveCoordinator.Busy || GameSession.World is not { } world ||
            destination is not { } slot) return;
        proceed.Disabled = true;
        // Cleared before saving, so the stored character records the introduction as done.
        world.Player.IntroductionPending = false;
        var result = await SaveCoordinator.Save(
            slot, overwrite: !recovering);
        // Success is recognised only by the result text starting with "Saved slot ".
        if (!result.StartsWith("Saved slot ", System.StringComparison.Ordinal))
        {
            world.Player.IntroductionPending = true;
            status.Text = result;
            status.Show();
            proceed.Disabled = false;
            GetNode<Button>("Content/Return").Show();
            return;
        }
        GetTree().ChangeSceneToFile("res://Scenes/Dungeon.tscn");
    }
}
