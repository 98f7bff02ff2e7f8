/*
 * Runs a modal overlay for five local character save slots and its side screens: loading, saving,
 * deleting, backups, world expansions, station upgrades, licensing, Hall of Fame submission,
 * update download, audio and accessibility. _Ready builds the card once, and Show,
 * OpenCompletionPrompt and ShowAdventureNotice suspend the gameplay clock before revealing it.
 * Every screen starts with Clear, which empties and refills the shared rows container, so only one
 * screen's controls exist at a time. A private busy flag is mirrored into
 * SaveCoordinator.MenuBusy, and nearly every entry point refuses to act while either side is busy.
 * File and network work is awaited on worker tasks, and a successful load or expansion ends by
 * swapping the scene.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DungeonsOfDespair.GameLogic;
using DungeonsOfDespair.GameLogic.Licensing;
using DungeonsOfDespair.GameLogic.Online;
using DungeonsOfDespair.GameLogic.Persistence;
using Godot;
using HttpClient = System.Net.Http.HttpClient;
namespace DungeonsOfDespair;

/// <summary>Modal save/load interface. F5 opens; gameplay clock and input pause while open.</summary>
public partial class SaveMenu : CanvasLayer
{
    /// <summary>
    /// Raised through NotifyCharacterChanged; the null-conditional invoke makes raising it a no-op
    /// when nothing is subscribed.
    /// </summary>
    public event Action? CharacterChanged;

    private void NotifyCharacterChanged() => CharacterChanged?.Invoke();
    /// <summary>
    /// Created in _Ready and never replaced; it holds the card, so hiding it hides the whole menu.
    /// </summary>
    private Control overlay = null!;
    /// <summary>
    /// Every screen builds its controls here. Clear empties it before each rebuild, while the Close
    /// and Return-to-title buttons live on the card outside it.
    /// </summary>
    private VBoxContainer rows = null!;
    private Label status = null!;
    /// <summary>
    /// Pending action from Ask. Escape reads it to return to the slot list instead of closing, and
    /// Confirm clears it before invoking so it can run only once.
    /// </summary>
    private Action? confirmation;
    private bool isBusy;
    public bool Processing => isBusy;
    /// <summary>
    /// Writing this flag also publishes it to SaveCoordinator.MenuBusy and toggles every Button
    /// that exists under the overlay at that moment. Buttons created later are not touched, which
    /// is why AddButton re-checks the flag on each press.
    /// </summary>
    private bool busy
    {
        get => isBusy;
        set
        {
            isBusy = value;
            SaveCoordinator.MenuBusy = value;
            // The setter can run before _Ready has created the overlay; the coordinator flag is
            // still updated in that case.
            if (overlay == null)
            {
                return;
            }

            foreach (Button button in overlay.FindChildren("*", "Button").OfType<Button>())
            {
                button.Disabled = value;
            }
        }
    }
    /// <summary>
    /// True when the menu was opened from active play. Slot rows then offer Save instead of New
    /// Game, and the license screen's first button closes the menu instead of returning to the slot
    /// list.
    /// </summary>
    private bool inGame;
    /// <summary>
    /// Reads the overlay's visibility, so it can only be queried after _Ready has run.
    /// </summary>
    public bool IsOpen => overlay.Visible;

    /// <summary>
    /// One update client is shared by every menu instance for the whole process. The handler
    /// neither follows redirects nor stores cookies.
    /// </summary>
    private static readonly GameUpdateService Updates = new(
        new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        }));
    /// <summary>
    /// Started at most once by StartUpdateCheck; each slot-list rebuild awaits the same task
    /// instead of issuing a new request.
    /// </summary>
    private static Task<GameUpdateService.Release?>? startupCheck;
    /// <summary>
    /// Makes the automatic update offer appear at most once per process, even though the menu is
    /// rebuilt many times.
    /// </summary>
    private static bool offeredAtStartup;
    /// <summary>
    /// Token source of the download in flight. Clear and Close cancel it, and a non-null value
    /// blocks a second download from starting.
    /// </summary>
    private CancellationTokenSource? download;

    /// <summary>
    /// Builds the audio screen from the shared GameAudio preferences; nothing happens without an
    /// audio instance or while a save or license operation is running.
    /// </summary>
    private void ShowAudioOptions()
    {
        if (busy || SaveCoordinator.Busy || GameAudio.Instance is not { } audio)
        {
            return;
        }

        confirmation = null;
        Clear();
        status.Text = "Audio · shared by all characters · changes apply immediately and save automatically.";
        CheckButton music = new() { Name = "MusicEnabled", Text = "Music On / Off", ButtonPressed = audio.Preferences.MusicEnabled };
        rows.AddChild(music);
        // Each toggle copies the preference record with one field changed and applies it at once,
        // using the default persistence of SetPreferences.
        music.Toggled += value => audio.SetPreferences(audio.Preferences with { MusicEnabled = value });

        CheckButton sound = new() { Name = "SoundEnabled", Text = "Sound Effects On / Off", ButtonPressed = audio.Preferences.SoundEnabled };
        rows.AddChild(sound);
        sound.Toggled += value => audio.SetPreferences(audio.Preferences with { SoundEnabled = value });

        // Builds a label and slider for one volume. The slider runs from 0 to 100 while
        // preferences hold 0 to 1. For example, an initial 0.75 shows "Master: 75%", and dragging
        // to 40 stores 0.4.
        void volume(string name, float initial, Func<AudioPreferences, float, AudioPreferences> update)
        {
            Label label = MenuUi.Text($"{name}: {initial * 100f:0}%", 18);
            rows.AddChild(label);
            // The node name drops spaces, so "Sound Effects" becomes SoundEffectsVolume.
            HSlider slider = new() { Name = name.Replace(" ", "") + "Volume", MinValue = 0, MaxValue = 100, Step = 1, Value = initial * 100f, CustomMinimumSize = new(0, 32) };
            rows.AddChild(slider);
            slider.ValueChanged += value =>
            {
                label.Text = $"{name}: {value:0}%";
                // Applied with persist: false while dragging, so the value is only written out
                // when the Back button below calls SavePreferences.
                audio.SetPreferences(update(audio.Preferences, (float)value / 100f), persist: false);
            };
        }
        volume("Master", audio.Preferences.Master, (p, v) => p with { Master = v });
        volume("Music", audio.Preferences.Music, (p, v) => p with { Music = v });
        volume("Sound Effects", audio.Preferences.Sound, (p, v) => p with { Sound = v });
        AddButton(rows, "AudioTest", "Preview sound effect", () => audio.PlayEffect("confirm"));
        // Saves the preferences once, then rebuilds the slot list.
        AddButton(rows, "AudioBack", "Back to save options", () =>
        {
            audio.SavePreferences();
            RefreshSlots();
        });
    }

    /// <summary>Shown when exploration begins outside the current free license.</summary>
    public void ShowAdventureNotice(string notice)
    {
        // The notice is skipped once the full adventure is licensed, and while any save or license
        // operation holds the menu.
        if (busy || SaveCoordinator.Busy || AdventureLicense.Current.FullAdventure)
        {
            return;
        }
        // Pauses the gameplay clock and marks the menu as in-game before showing, the same way
        // Show and OpenCompletionPrompt do.
        SaveOperationGuard.SuspendGameplayClock();
        inGame = true;
        overlay.Show();
        ShowFullAdventure();
        // Set after ShowFullAdventure because that method overwrites the status with its own
        // title.
        status.Text = "The Adventure Continues…\n" + notice;
    }

    /// <summary>
    /// Builds the license screen from two inputs: whether the current license unlocks the full
    /// adventure, and what the activation client reports. Locked, unlocked and previously-activated
    /// devices each see a different set of buttons.
    /// </summary>
    private void ShowFullAdventure()
    {
        Clear();
        status.Text = "Dungeons of Despair — Full Adventure";
        AdventureActivationClient client = AdventureLicensing.Client;
        bool unlocked = AdventureLicense.Current.FullAdventure;
        Label detail = MenuUi.Text(unlocked
            ? "Full Adventure Activated — Levels 1–100"
            : $"Unlock Levels 11–100 for a one-time payment of $9.95. Your existing characters, equipment and progress will be preserved.\n\n{client.Message}\n\nAfter purchase, enter the DODG key from your license email.", 18);
        detail.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        rows.AddChild(detail);
        // Inside a game this button closes the menu; from the title flow it goes back to the slot
        // list.
        AddButton(rows, "ContinueFreeAdventure", inGame
            ? (AdventureLicense.Current.FullAdventure ? "Continue Adventure" : "Continue Free Adventure")
            : "Back to New / Continue / Load",
            () => { if (inGame) { Close(); } else RefreshSlots(); });
        if (!unlocked)
        {
            AddButton(rows, "PurchaseFullAdventure", "Buy Full Adventure — $9.95", () => OS.ShellOpen(
                "https://bralavo.com/Products/DungeonsOfDespair"));
            // The key field is masked and capped at 160 characters.
            LineEdit key = new()
            {
                Name = "AdventureLicenseKey",
                PlaceholderText = "DODG license key from your purchase email",
                Secret = true,
                MaxLength = 160
            };
            rows.AddChild(key);
            Button activate = MenuUi.Button("ActivateFullAdventure", "Activate Existing License");
            // The enabled state is fixed when the screen is built. LicenseOperation rebuilds the
            // screen afterward, so the state is re-evaluated after each attempt.
            activate.Disabled = !client.Configured || AdventureLicensing.Busy;
            rows.AddChild(activate);
            activate.Pressed += async () =>
            {
                // The entered key is copied and the field emptied before the request is awaited,
                // so the masked text does not stay in the control while the request runs.
                string entered = key.Text;
                key.Text = "";
                await LicenseOperation(() => client.ActivateAsync(entered));
            };
        }
        // Refresh and deactivate are also offered to a device whose license currently reads as
        // locked but that still holds an activation.
        if (unlocked || client.HasActivation)
        {
            AddButton(rows, "RefreshAdventureLicense", "Refresh activation status", async () =>
                await LicenseOperation(() => client.RefreshAsync()));
            AddButton(rows, "DeactivateAdventureLicense", "Deactivate this device…", () =>
                Ask("Deactivate this device? Your saves stay intact. Gameplay will return to free Levels 1–10 until you activate again.", async () =>
                    await LicenseOperation(() => client.DeactivateAsync())));
        }
        if (!unlocked)
        {
            AddButton(rows, "RecoverAdventureLicense", "Purchase recovery / activation support", () =>
                OS.ShellOpen("https://bralavo.com/Contact"));
        }
        if (!unlocked)
        {
            // The note about a preserved deep save appears only while the license is locked and
            // the current world reports that it was relocated.
            if (GameSession.World?.EditionRelocated == true)
            {
                Label restoration = MenuUi.Text(
                    "Your original deep save is preserved. After activation, the original location is restored when safe. You can also load the original slot from F5. Saving this continuation still requires an empty slot.");
                restoration.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                rows.AddChild(restoration);
            }
        }
    }

    /// <summary>Runs a networked license operation under the same exclusion as character saves.</summary>
    private async Task LicenseOperation(Func<Task<bool>> operation)
    {
        // Waits for nothing: it returns immediately if the menu, a save or another license call is
        // already running.
        if (busy || SaveCoordinator.Busy || AdventureLicensing.Busy)
        {
            return;
        }
        // The coordinator's activity text is remembered so the finally block can restore it
        // whether the operation succeeds or throws.
        string previousActivity = SaveCoordinator.Activity;
        busy = true;
        SaveCoordinator.Activity = "Contacting Bralavo licensing…";
        status.Text = "Contacting Bralavo licensing… Your saves are unchanged.";
        bool activated;
        try
        {
            // An exception from OperateAsync propagates to the caller once the finally block has
            // cleared busy and restored the activity text.
            activated = await AdventureLicensing.OperateAsync(operation);
        }
        finally
        {
            busy = false;
            SaveCoordinator.Activity = previousActivity;
        }
        // The await may finish after the menu has been freed or removed by a scene change; in that
        // case no UI is touched.
        if (!GodotObject.IsInstanceValid(this) || !IsInsideTree())
        {
            return;
        }
        // A just-reactivated rescued player should return at the world they left.
        if (activated && GameSession.World is { } world && world.RestoreLicensedLocation())
        {
            SaveCoordinator.PendingArrivalSave = false;
            GetTree().ChangeSceneToFile("res://Scenes/Dungeon.tscn");
        }
        else
        {
            ShowFullAdventure();
        }
    }

    /// <summary>
    /// Builds the overlay once and leaves it hidden until Show. Layer 12 draws it above canvas
    /// layers with lower numbers.
    /// </summary>
    public override void _Ready()
    {
        Layer = 12;
        overlay = new();
        AddChild(overlay);

        VBoxContainer card = MenuUi.Card(overlay, new(1040, 650), true);
        Label title = MenuUi.Text("Dungeons of Despair · Character saves", 25, true);
        title.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        card.AddChild(title);
        status = MenuUi.Text("");
        status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        card.AddChild(status);
        // Horizontal scrolling is disabled so long labels wrap inside the card instead of widening
        // it.
        ScrollContainer scroll = new() { SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        card.AddChild(scroll);
        rows = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        scroll.AddChild(rows);
        rows.AddThemeConstantOverride("separation", 10);
        // These two buttons are added to the card rather than to rows, so Clear never removes them
        // and they stay on every screen.
        AddButton(card, "CloseSaves", "Close · Escape", Close);
        // Going back to the title discards the session only after an explicit Confirm.
        AddButton(card, "ReturnToTitle", "Return to title…", () => Ask("Return to title? Unsaved progress will be lost. Save first if needed.", () => GetTree().ChangeSceneToFile("res://Scenes/Startup.tscn")));
        overlay.Hide();
    }

    /// <summary>
    /// Opens straight onto the Hall of Fame preview and forces in-game mode, regardless of how the
    /// menu was last shown.
    /// </summary>
    public void OpenCompletionPrompt()
    {
        SaveOperationGuard.SuspendGameplayClock();
        inGame = true;
        overlay.Show();
        ShowHallPreview();
    }

    /// <summary>
    /// Needs a current world. The name field and its two buttons appear only when the world has a
    /// recorded royal completion.
    /// </summary>
    private void ShowHallPreview()
    {
        if (busy || SaveCoordinator.Busy || GameSession.World is not { } world)
        {
            return;
        }

        Clear();
        status.Text = "Hall of Fame · optional public display name. You can close this screen and return through F5.";
        // Created early so the apply handler can refresh its text, but added to rows after the
        // buttons, which places it below them.
        Label preview = MenuUi.Text(world.HallPreview(), 18);
        preview.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        if (world.Royal?.Completion is not null)
        {
            Label prompt = MenuUi.Text("Optional public name · Up to 20 ASCII letters and numbers. Leave blank to unset.");
            prompt.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            rows.AddChild(prompt);
            LineEdit input = new()
            {
                Name = "HallDisplayName",
                Text = world.HallDisplayName ?? "",
                PlaceholderText = "Optional public name"
            };
            rows.AddChild(input);
            AddButton(rows, "ApplyHallName", "Save name and completion locally", async () =>
            {
                // SetHallDisplayName validates the input. On rejection its message replaces the
                // status and nothing is saved.
                if (!world.SetHallDisplayName(input.Text, out string nameMessage))
                {
                    status.Text = nameMessage;
                    return;
                }
                preview.Text = world.HallPreview();
                // Only an already-bound world can be applied to its existing slot. A fresh or
                // relocated/rescued victory still needs a deliberately chosen empty slot.
                if (SaveCoordinator.Slot is not { } slot || !SaveCoordinator.IsBoundSlot(world, slot))
                {
                    status.Text = "Name kept in memory. Use F5 to save this completion in an empty slot.";
                    return;
                }
                // busy is held only around the awaited save; the finally block clears it even when
                // the save throws.
                busy = true;
                try
                {
                    status.Text = await SaveCoordinator.Save(slot, overwrite: true, fromMenu: true);
                }
                finally
                {
                    busy = false;
                }
            });
        }
        if (world.Royal?.Completion is not null)
        {
            AddButton(rows, "ReviewHallSubmission", "Review optional Hall of Fame submission…", () =>
            {
                // The input is looked up by node name, so the current text is used. The node
                // exists because the same completion condition created it above.
                LineEdit input = rows.GetNode<LineEdit>("HallDisplayName");
                if (!world.SetHallDisplayName(input.Text, out string nameMessage))
                {
                    status.Text = nameMessage;
                    return;
                }
                ReviewHallSubmission();
            });
        }
        rows.AddChild(preview);
        AddButton(rows, "HallBack", "Back to save slots", RefreshSlots);
    }

    /// <summary>
    /// Runs a read-only storage preview on a worker thread and shows its figures. busy is held for
    /// the whole inspection.
    /// </summary>
    private async void ShowStorageSummary()
    {
        if (busy || SaveCoordinator.Busy)
        {
            return;
        }
        busy = true;
        Clear();
        status.Text = "Inspecting recovery storage on demand…";
        try
        {
            StoragePlan plan = await Task.Run(() => SaveCoordinator.Store.PreviewMaintenance());
            status.Text = "Save Storage Summary";
            // Archive count is the number of files in both the remove and preserve lists whose
            // names contain ".recovery-" and end in ".bak". Sizes divide bytes by 1048576, so
            // 3,145,728 bytes prints as 3.00 MiB. A missing last cleanup prints "Not recorded".
            Label impact = MenuUi.Text($"This save folder: {plan.Characters} identified characters · {plan.Slots}/5 occupied slots\n{plan.Remove.Concat(plan.Preserve).Count(f => f.Name.Contains(".recovery-") && f.Name.EndsWith(".bak"))} recovery archives · {plan.TotalBytes / 1048576.0:F2} MiB total\nReclaimable: {plan.ReclaimableBytes / 1048576.0:F2} MiB ({plan.Remove.Length} verified candidates)\nLast cleanup: {plan.LastCleanupUtc?.ToLocalTime().ToString("g") ?? "Not recorded"}");
            impact.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            rows.AddChild(impact);
            Label policy = MenuUi.Text("Five recent recovery generations per identified character/slot are retained, in addition to primary and rotating backup. Unidentified, orphaned or corrupt history is preserved. This read-only review does not remove files. Historical review runs only when requested; normal F5 stays on its fixed five-slot path.");
            policy.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            rows.AddChild(policy);
        }
        catch (Exception exception)
        {
            // A failed inspection leaves the cleared screen with only this message and the Back
            // button added below.
            status.Text = "Storage review unavailable: " + exception.Message;
        }
        finally
        {
            busy = false;
            // Allow the read-only summary to be revisited; it never forces a maintenance pass.
            AddButton(rows, "StorageBack", "Back to save slots", RefreshSlots);
        }
    }

    public void Show(bool activeGame)
    {
        // The menu does not open at all while the current world has an active trial.
        if (GameSession.World?.TrialActive == true)
        {
            return;
        }
        SaveOperationGuard.SuspendGameplayClock();
        // The coordinator is initialized before the slot list reads from its store.
        SaveCoordinator.Initialize();
        // Times only the dispatch; the slot read itself continues asynchronously inside
        // RefreshSlots after this method returns.
        using var timing = SaveTimings.Measure("main-F5-show-dispatch");
        inGame = activeGame;
        overlay.Show();
        RefreshSlots();
    }

    public void Close()
    {
        // A close request while anything is busy is ignored rather than queued.
        if (busy || SaveCoordinator.Busy)
        {
            return;
        }

        confirmation = null;
        // Reviewed station and depth proposals are cancelled on close, so a plan cannot be
        // confirmed after the menu is reopened.
        GameSession.World?.CancelStationUpgrade();
        GameSession.World?.CancelDepthExpansion();
        download?.Cancel();
        overlay.Hide();
    }

    /// <summary>
    /// Runs only while the menu is open and only for key presses. The checks are ordered so focused
    /// checkboxes and text fields keep their keys before gameplay keys are swallowed and Escape is
    /// handled.
    /// </summary>
    public override void _Input(InputEvent input)
    {
        if (!IsOpen || input is not InputEventKey { Pressed: true } key)
        {
            return;
        }

        // Space toggles the focused checkbox. Do not let it close saves.
        if (key.Keycode == Key.Space && GetViewport().GuiGetFocusOwner() is CheckBox)
        {
            return;
        }
        // Enter/Space must still edit the public optional Hall of Fame name field.
        if (GetViewport().GuiGetFocusOwner() is LineEdit && key.Keycode != Key.Escape)
        {
            return;
        }

        switch (key.Keycode)
        {
            // Gameplay keys, and Space when no checkbox has focus, are consumed while the menu is
            // open so none of them reach the game underneath.
            case Key.Space or Key.A or Key.D or Key.E or Key.I or Key.K or Key.M or Key.Q or Key.S or Key.W or Key.F5:
                // Register the event as consumed so movement cannot use stale input after closing.
                GetViewport().SetInputAsHandled();
                return;
        }

        // Do not let key auto-repeat close the dialog immediately.
        if (key.Echo)
        {
            GetViewport().SetInputAsHandled();
            return;
        }
        if (key.Keycode == Key.Escape)
        {
            if (!busy && !SaveCoordinator.Busy)
            {
                // With a confirmation pending, Escape acts as Cancel and returns to the slot list;
                // otherwise it closes the menu.
                if (confirmation is not null)
                {
                    RefreshSlots();
                }
                else
                {
                    Close();
                }
            }
            // Always consume Escape; a refused close while busy must not leak to gameplay.
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Any screen change first cancels an in-flight download. Each child is detached before
    /// QueueFree so lookups and focus in the same frame no longer see the old screen's nodes.
    /// </summary>
    private void Clear()
    {
        download?.Cancel();
        foreach (Node child in rows.GetChildren())
        {
            rows.RemoveChild(child);
            child.QueueFree();
        }
    }

    /// <summary>
    /// Wraps the async rebuild in a void method so it can be passed wherever an Action is expected.
    /// </summary>
    public async void RefreshSlots() => await RefreshSlotsAsync();

    /// <summary>
    /// Rebuilds the main slot screen. An optional result message replaces the status once the rows
    /// are built. The call is ignored while anything is busy.
    /// </summary>
    private async Task RefreshSlotsAsync(string? result = null)
    {
        if (busy || SaveCoordinator.Busy)
        {
            return;
        }
        using var refreshTiming = SaveTimings.Measure("F5-refresh-until-buttons-ready");
        SaveCoordinator.Activity = "Checking save slots…";

        confirmation = null;
        // Rebuilding the list abandons any reviewed station or depth proposal, just as Close does.
        GameSession.World?.CancelStationUpgrade();
        GameSession.World?.CancelDepthExpansion();
        busy = true;
        Clear();
        status.Text = "Reading local slots…";
        try
        {
            SaveCoordinator.Initialize();
            SlotInfo[] slots;
            using (SaveTimings.Measure("await-slot-metadata-worker-5-slots"))
            {
                // Slots 1 to 5 are inspected on a worker thread; each index is passed straight to
                // Store.Inspect.
                slots = await Task.Run(() => Enumerable.Range(1, 5).Select(SaveCoordinator.Store.Inspect).ToArray());
            }
            using (SaveTimings.Measure("main-build-slot-controls"))
            {
                status.Text = inGame
                    ? "Save Game · Load Game · F5 opens this menu. Gameplay pauses while open."
                    : "New Game · Continue Game · Load Game · Five independent local characters.";
                if (inGame && GameSession.World is not null)
                {
                    AddButton(rows, "HallPreview", "Local completion statistics…", ShowHallPreview);
                }
                AddUpdateButton();
                AddButton(rows, "StorageSummary", "Save storage summary…", ShowStorageSummary);
                AddButton(rows, "FullAdventure",
                    AdventureLicense.Current.FullAdventure ? "License status / Deactivate…" : "Upgrade / Activate Full Game…",
                    ShowFullAdventure);
                AddButton(rows, "AudioOptions", "Audio settings…", ShowAudioOptions);
                AddButton(rows, "AccessibilityOptions", "Accessibility…", ShowAccessibilityOptions);
                if (inGame && GameSession.World is { } preferences)
                {
                    // Appends the autosave state, showing the bound slot number or "unassigned"
                    // when no slot is bound.
                    status.Text += preferences.Player.AutosaveEnabled
                        ? $" Autosave On · active slot {(SaveCoordinator.Slot is { } live ? live.ToString() : "unassigned")}."
                        : " Autosave Off · manual saving required.";
                    AddButton(rows, "ToggleAutosave", "Autosave: " + (preferences.Player.AutosaveEnabled ? "On" : "Off") + " · click to change", () =>
                    {
                        // Flips the flag on the live player, then rebuilds the list so the label
                        // and status show the new state.
                        preferences.Player.AutosaveEnabled = !preferences.Player.AutosaveEnabled;
                        RefreshSlots();
                    });
                    Label note = MenuUi.Text("Off: use F5 to save progress and this preference.\nOn: autosaves overwrite the active slot. Use another of the five slots for a manual rollback checkpoint.");
                    note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                    note.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                    rows.AddChild(note);
                }
                if (result is not null)
                {
                    // Assigning the result replaces every earlier status text, including the
                    // autosave line. The world and rescue notes below are appended after it.
                    status.Text = result;
                }
                if (inGame && GameSession.World is { } worldSummary)
                {
                    status.Text += $"\nWorld: {worldSummary.Floors.Count} Levels Available";
                }

                if (inGame && SaveCoordinator.RequireEmptyRescueSlot)
                {
                    // The rescue warning wording depends on whether the world was relocated for
                    // the free edition or changed by an upgrade.
                    status.Text += GameSession.World?.EditionRelocated == true
                        ? " First save after free-edition relocation MUST use an EMPTY slot to preserve the original deep-floor save."
                        : " First save after a world upgrade MUST use an EMPTY slot; then normal overwrites resume.";
                }
                if (inGame && GameSession.World is { } worldReviewResidence && worldReviewResidence.HasIvoryBazaar && worldReviewResidence.Residence is null)
                {
                    AddButton(rows, "ReviewIvoryResidence", "Review Ivory Residence Addition", ReviewResidenceAddition);
                }
                // Each expansion button keys on an exact floor count. At 45 floors two buttons
                // appear, one for the forsaken expansion and one for returning creatures.
                // ReviewDepthExpansion chooses the proposal from the count itself.
                if (inGame && GameSession.World?.Floors.Count == 66)
                {
                    AddButton(rows, "ReviewCitadelExpansion", "Review Level 67 · White Citadel", ReviewDepthExpansion);
                }
                if (inGame && GameSession.World?.Floors.Count == 65)
                {
                    AddButton(rows, "ReviewPrismaticExpansion", "Review Level 66 · Prismatic Sanctuary", ReviewDepthExpansion);
                }
                if (inGame && GameSession.World?.Floors.Count == 45)
                {
                    AddButton(rows, "ReviewForsakenExpansion", "Review Levels 46–65 Expansion", ReviewForsakenExpansion);
                }
                if (inGame && GameSession.World?.Floors.Count == 45)
                {
                    AddButton(rows, "ReviewReturningCreatures", "Review returning creatures · Levels 35–45", ReviewDepthExpansion);
                }
                if (inGame && GameSession.World?.Floors.Count == 99)
                {
                    AddButton(rows, "ReviewRoyalExpansion", "Review Level 100 — Royal Sanctuary", ReviewDepthExpansion);
                }
                if (inGame && GameSession.World?.Floors.Count == 98)
                {
                    AddButton(rows, "ReviewPrisonExpansion", "Review Level 99 Prison Expansion", ReviewDepthExpansion);
                }
                if (inGame && GameSession.World?.Floors.Count == 82)
                {
                    AddButton(rows, "ReviewFinalDepthsExpansion", "Review Levels 83–98 Expansion", ReviewDepthExpansion);
                }
                if (inGame && GameSession.World?.Floors.Count == 67)
                {
                    AddButton(rows, "ReviewLowerAbyssExpansion", "Review Levels 68–82 Expansion", ReviewDepthExpansion);
                }
                if (inGame && GameSession.World?.Floors.Count == 34)
                {
                    AddButton(rows, "ReviewForgottenExpansion", "Review Levels 35–45 Expansion", ReviewDepthExpansion);
                }
                if (inGame && GameSession.World?.Floors.Count == 33)
                {
                    AddButton(rows, "ReviewIvoryExpansion", "Review Level 34 Ivory Bazaar Expansion", ReviewDepthExpansion);
                }
                if (inGame && GameSession.World?.Floors.Count == 32)
                {
                    AddButton(rows, "ReviewSanctuaryExpansion", "Review Level 33 Golden Sanctuary Expansion", ReviewDepthExpansion);
                }
                if (inGame && GameSession.World?.Floors.Count == 25)
                {
                    AddButton(rows, "ReviewJadeExpansion", "Review Levels 26–32 Expansion", ReviewDepthExpansion);
                }
                if (inGame && GameSession.World?.Floors.Count == 20)
                {
                    AddButton(rows, "ReviewElevatorExpansion", "Review Levels 21–25 and Elevator Expansion", ReviewDepthExpansion);
                }
                if (inGame && GameSession.World?.Floors.Count == 15)
                {
                    AddButton(rows, "ReviewDeepExpansion", "Review Levels 16–20 expansion", ReviewDepthExpansion);
                }
                if (inGame && GameSession.World?.Floors.Count == 10)
                {
                    AddButton(rows, "ReviewDepthExpansion", "Review Levels 11–15 expansion (optional)", ReviewDepthExpansion);
                }

                // The station upgrade button depends only on the world reporting that an upgrade
                // is possible, not on the floor count.
                if (inGame && GameSession.World?.CanUpgradeStations == true)
                {
                    AddButton(rows, "ReviewStationUpgrade", "Review healing-station upgrade (optional)", ReviewStationUpgrade);
                }
                // Continue picks the most recently saved valid slot. OrderByDescending keeps slot
                // order on equal timestamps, so the lower slot wins a tie. Valid slots are assumed
                // to carry a save.
                SlotInfo? latest = slots.Where(slot => slot.Status == "Valid").OrderByDescending(slot => slot.Save!.SavedUtc).FirstOrDefault();
                if (latest is not null)
                {
                    AddButton(rows, $"ContinueGame", $"Continue Game · Slot {latest.Slot}", () => Load(latest.Slot));
                }
                foreach (SlotInfo slot in slots)
                {
                    // The maximum HP shown is 15 + 2 × Attributes[5] + Level − 1. For example,
                    // attribute value 3 at level 4 gives 15 + 6 + 3 = 24.
                    string header = $"Slot {slot.Slot} · {slot.Status}" + (slot.Save is { } invariant
                        ? $"\nWorld 1–{invariant.Floors.Length} · Character Lv {invariant.Player.Level} · Floor {invariant.CurrentFloor} · HP {invariant.Player.Hitpoints}/{15 + invariant.Player.Attributes[5] * 2 + invariant.Player.Level - 1} · XP {invariant.Player.Experience}\nSaved {invariant.SavedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss zzz}"
                        : "");
                    Label label = MenuUi.Text(header, 18);
                    label.Name = $"SlotMetadata{slot.Slot}";
                    label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                    rows.AddChild(label);
                    // Invalid slots and slots with a recovery available also show the store's
                    // detail text.
                    if (slot.Status is "Invalid" or "Recovery available")
                    {
                        Label detail = MenuUi.Text(slot.Detail, 14);
                        detail.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                        rows.AddChild(detail);
                    }
                    HBoxContainer actions = new();
                    rows.AddChild(actions);
                    // In a game every slot gets a Save button and RequestSave enforces the rules.
                    // Outside a game only empty slots offer New Game.
                    if (inGame)
                    {
                        AddButton(actions, $"SaveSlot{slot.Slot}", "Save Game", () => RequestSave(slot));
                    }
                    else if (slot.Status == "Empty")
                    {
                        AddButton(actions, $"NewSlot{slot.Slot}", "New Game", () => Ask(
                            $"Start a new character in slot {slot.Slot}? {(slot.Status != "Empty" ? "Its existing save will be overwritten when the new character is accepted; the previous valid save becomes a backup." : "")}",
                            () =>
                            {
                                // The chosen slot, a pending arrival save and one authorized
                                // initial overwrite are all set before character creation loads,
                                // so the new character is first saved into this slot.
                                SaveCoordinator.Slot = slot.Slot;
                                SaveCoordinator.PendingArrivalSave = true;
                                SaveCoordinator.InitialOverwriteAuthorized = true;
                                GetTree().ChangeSceneToFile("res://Scenes/CharacterCreation.tscn");
                            }));
                    }
                    if (slot.Status == "Valid")
                    {
                        AddButton(actions, $"LoadSlot{slot.Slot}", "Load Game", () => Load(slot.Slot));
                    }
                    // Backup loading depends only on a backup existing, so it is offered even for
                    // invalid or recovery-needed primaries.
                    if (slot.HasBackup)
                    {
                        AddButton(actions, $"RecoverSlot{slot.Slot}", "Load backup", () => ReviewBackup(slot.Slot));
                    }
                    if (slot.Status != "Empty")
                    {
                        // Delete always goes through Ask before any file is touched.
                        AddButton(actions, $"DeleteSlot{slot.Slot}", "Delete Save", () => Ask($"Permanently delete slot {slot.Slot} AND its recovery backup?", () => Delete(slot.Slot)));
                    }
                    rows.AddChild(new HSeparator());
                }
            } // main-build-slot-controls
        }
        catch (Exception exception)
        {
            // A failed refresh keeps any incoming result message in front of the error.
            status.Text = (result is null ? "" : result + " ") + "Cannot refresh slots: " + exception.Message;
        }
        finally
        {
            busy = false;
            // Runs even after a failure, so keyboard focus lands on the first button that was
            // built.
            FocusFirst();
        }
    }
    /// <summary>
    /// Replaces the screen with a question and Confirm and Cancel buttons. Confirm takes the
    /// pending action and nulls it before invoking, so an action that calls Ask again, as
    /// RequestSave does, installs its own confirmation without having it wiped.
    /// </summary>
    private void Ask(string text, Action action)
    {
        if (busy || SaveCoordinator.Busy)
        {
            return;
        }
        Clear();
        status.Text = text;
        confirmation = action;
        AddButton(rows, "ConfirmSaveAction", "Confirm", () => { Action? pending = confirmation; confirmation = null; pending?.Invoke(); });
        AddButton(rows, "CancelSaveAction", "Cancel", RefreshSlots);
        FocusFirst();
    }

    private void ReviewForsakenExpansion() => ReviewDepthExpansion(false, forsaken: true);
    private void ReviewResidenceAddition() => ReviewDepthExpansion(residence: true);
    private void ReviewDepthExpansion() => ReviewDepthExpansion(false);
    /// <summary>
    /// Requires a verified rollback in the bound slot and at least one empty slot before any
    /// proposal is built. Every failure, including exceptions from the preview calls, ends as a
    /// status message.
    /// </summary>
    private void ReviewDepthExpansion(bool residence, bool forsaken = false)
    {
        try
        {
            WorldSession world = GameSession.World!;
            if (SaveCoordinator.Slot is not { } slot || !SaveCoordinator.HasVerifiedRollback(world, slot))
            {
                status.Text = "Save this character to a valid rollback slot before reviewing the expansion.";
                return;
            }
            if (!Enumerable.Range(1, 5).Any(index => SaveCoordinator.Store.Inspect(index).Status == "Empty"))
            {
                status.Text = "Expansion needs an empty destination slot as well as a preserved rollback slot.";
                return;
            }
            // Capture the rollback before the player can overwrite it while reading an hours-old screen.
            string rollbackToken = SaveCoordinator.Store.Inspect(slot).Token;
            // Counts from 65 to 99 are tested first unless a residence was requested. After those
            // come forsaken, then residence, then the lower counts. For example, 45 floors with
            // neither flag gives returning creatures, and a count with no match, such as 10, falls
            // through to PreviewDepthExpansion.
            DepthExpansionProposal plan = world.Floors.Count == 99 && !residence ? world.PreviewRoyalExpansion(SaveCoordinator.Catalog)
                : world.Floors.Count == 98 && !residence ? world.PreviewPrisonExpansion(SaveCoordinator.Catalog)
                : world.Floors.Count == 82 && !residence ? world.PreviewFinalDepthsExpansion(SaveCoordinator.Catalog)
                : world.Floors.Count == 67 && !residence ? world.PreviewLowerAbyssExpansion(SaveCoordinator.Catalog)
                : world.Floors.Count == 66 && !residence ? world.PreviewCitadelExpansion(SaveCoordinator.Catalog)
                : world.Floors.Count == 65 && !residence ? world.PreviewPrismaticExpansion(SaveCoordinator.Catalog)
                : forsaken ? world.PreviewForsakenExpansion(SaveCoordinator.Catalog)
                : residence ? world.PreviewResidenceAddition(SaveCoordinator.Catalog)
                : world.Floors.Count == 45 ? world.PreviewReturningCreatures(SaveCoordinator.Catalog)
                : world.Floors.Count == 34 ? world.PreviewForgottenExpansion(SaveCoordinator.Catalog)
                : world.Floors.Count == 33 ? world.PreviewIvoryExpansion(SaveCoordinator.Catalog)
                : world.Floors.Count == 32 ? world.PreviewSanctuaryExpansion(SaveCoordinator.Catalog)
                : world.Floors.Count == 25 ? world.PreviewJadeExpansion(SaveCoordinator.Catalog)
                : world.Floors.Count == 20 ? world.PreviewElevatorExpansion(SaveCoordinator.Catalog)
                : world.Floors.Count == 15 ? world.PreviewDeepExpansion(SaveCoordinator.Catalog)
                : world.PreviewDepthExpansion(SaveCoordinator.Catalog);
            // For the returning-creatures review the question stays short, and the report is added
            // as a separate label further down.
            Ask(world.Floors.Count == 45 && !residence && !forsaken ? "Review population changes below. Rollback remains in slot " + slot + ". First save must use an empty slot." : $"Expand this world? Rollback remains in slot {slot}.\n" + string.Join("\n", plan.Report), () =>
            {
                // A rollback that is no longer verified, or whose token differs, cancels the
                // pending proposal instead of applying it.
                if (!SaveCoordinator.HasVerifiedRollback(world, slot)
                    || SaveCoordinator.Store.Inspect(slot).Token != rollbackToken)
                {
                    status.Text = "Rollback slot changed; expansion canceled. Save a verified rollback first.";
                    world.CancelDepthExpansion();
                    return;
                }
                // The expansion applies only if the session still holds the same world and the
                // plan token is accepted; in that case ConfirmDepthExpansion returns the expanded
                // world.
                if (GameSession.World != world || world.ConfirmDepthExpansion(plan.Token, SaveCoordinator.Catalog) is not { } expanded)
                {
                    status.Text = "Expansion expired; nothing changed.";
                    return;
                }
                GameSession.Begin(expanded);
                // The new world is unbound from any slot, so its first save goes through the
                // empty-slot rule enforced in RequestSave.
                SaveCoordinator.Slot = null;
                SaveCoordinator.PendingArrivalSave = false;
                SaveCoordinator.InitialOverwriteAuthorized = false;
                // The changed catalog requires a separate destination, preserving the rollback primary.
                SaveCoordinator.RequireEmptyRescueSlot = true;
                GetTree().ChangeSceneToFile("res://Scenes/Dungeon.tscn");
            });
            if (world.Floors.Count == 45 && !residence && !forsaken)
            {
                Label diff = MenuUi.Text(string.Join("\n\n", plan.Report), 15);
                diff.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                rows.AddChild(diff);
                // Moving the label to index 0 places the population report above the Confirm and
                // Cancel buttons.
                rows.MoveChild(diff, 0);
            }
        }
        catch (Exception exception)
        {
            status.Text = "Expansion unavailable: " + exception.Message;
        }
    }

    /// <summary>
    /// Previews healing stations to add. An empty preview is cancelled at once and only reported.
    /// </summary>
    private void ReviewStationUpgrade()
    {
        try
        {
            WorldSession world = GameSession.World!;
            StationUpgradeProposal plan = world.PreviewStationUpgrade(SaveCoordinator.Catalog);
            if (plan.Additions.Count == 0)
            {
                status.Text = "No stations added. " + string.Join(" ", plan.Report);
                world.CancelStationUpgrade();
                return;
            }
            Ask($"Add {plan.Additions.Count} healing station(s)?\n" + string.Join("\n", plan.Report) + "\nNo regeneration, movement, healing or changes to existing ladders, creatures or items. Save afterward to an EMPTY slot to preserve rollback. Cancel changes nothing.", () =>
            {
                // The stations are applied to the existing session object only if the plan token
                // is still accepted; no new session is started, unlike a depth expansion.
                if (!world.ConfirmStationUpgrade(plan.Token, SaveCoordinator.Catalog))
                {
                    status.Text = "Upgrade expired; nothing changed. Review again.";
                    return;
                }
                // As with depth expansions, the world is unbound and its next save must go to an
                // empty slot.
                SaveCoordinator.Slot = null;
                SaveCoordinator.PendingArrivalSave = false;
                SaveCoordinator.InitialOverwriteAuthorized = false;
                SaveCoordinator.RequireEmptyRescueSlot = true;
                GetTree().ChangeSceneToFile("res://Scenes/Dungeon.tscn");
            });
        }
        catch (Exception exception)
        {
            status.Text = "Station upgrade unavailable: " + exception.Message;
        }
    }

    private static string Describe(SessionSave s) => SavePresentation.Describe(s);

    /// <summary>
    /// Decodes the backup on a worker thread so its description can be shown before anything is
    /// replaced.
    /// </summary>
    private async void ReviewBackup(int slot)
    {
        if (busy || SaveCoordinator.Busy)
        {
            return;
        }
        SaveCoordinator.Activity = "Reading backup…";
        busy = true;
        try
        {
            SessionSave backup = await Task.Run(() => SaveCoordinator.Store.Load(slot, true));
            // busy is cleared before Ask because Ask refuses to open while busy; the finally block
            // clears it again for the failure path.
            busy = false;
            Ask($"Load BACKUP of slot {slot}?\n" + Describe(backup) + $"\nSaved {backup.SavedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss zzz}\nA backup may belong to a different character; slot number does not establish identity. Unsaved progress is replaced. Autosave will be disabled; primary stays unchanged.", () => LoadNow(slot, true));
        }
        catch (Exception exception)
        {
            status.Text = "Backup rejected: " + exception.Message;
        }
        finally
        {
            busy = false;
        }
    }
    /// <summary>
    /// Checks in order: the empty-slot rescue rule, unrecoverable primaries, direct empty writes,
    /// then an identity check against the occupied save. Each permit carries the slot token read
    /// during the last inspection.
    /// </summary>
    private void RequestSave(SlotInfo slot)
    {
        if (SaveCoordinator.RequireEmptyRescueSlot && slot.Status != "Empty")
        {
            status.Text = GameSession.World?.EditionRelocated == true
                ? "Choose an EMPTY slot for this free-edition continuation. The original deep-floor save remains recoverable."
                : "Overwrite unavailable: the FIRST save after rescue/station upgrade must use an EMPTY slot to protect rollback. After that succeeds, you may review an occupied slot again.";
            return;
        }
        // Empty writes need no content comparison. Only occupied primaries can threaten
        // a character and therefore require a bounded main-thread analysis.
        if (slot.Status is "Invalid" or "Recovery available")
        {
            status.Text = "This save cannot be overwritten. Load its backup or choose an empty slot.";
            return;
        }
        if (slot.Status == "Empty")
        {
            // An empty destination is saved at once with a non-overwriting permit and no
            // confirmation.
            SaveNow(slot.Slot, false, new SavePermit(slot.Token, false));
            return;
        }
        try
        {
            // Snapshots the live world on the main thread so it can be compared with the occupied
            // destination.
            SessionSave source = SaveSnapshots.Capture(GameSession.World!, SaveCoordinator.Catalog);
            SessionSave destination = slot.Save!;
            // When both saves carry character IDs and they differ, the overwrite is refused
            // outright rather than confirmed.
            if (source.Adventurer?.CharacterId is { } incomingId && destination.Adventurer?.CharacterId is { } existingId && incomingId != existingId)
            {
                status.Text = $"Slot {slot.Slot} · Different character. Overwrite is blocked to protect that character. Choose an empty slot.\n{Describe(destination)}\nLast saved {destination.SavedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss zzz}.";
                return;
            }
            // Validate rejects by throwing; the catch below turns that into a "Save rejected"
            // status.
            SaveIdentityPolicy.Validate(source, destination, true);

            // An unidentified current character needs a second, explicit confirmation.
            bool unknown = source.Adventurer?.CharacterId is null;
            string warning = SavePresentation.Overwrite(slot.Slot, source, destination);
            Ask(warning, () =>
            {
                // Without a character ID on the current save, a second Ask must be confirmed, and
                // only that one grants the permit its true flag.
                if (unknown)
                {
                    Ask($"REPLACE UNIDENTIFIED SAVE in slot {slot.Slot}?\nCURRENT: {Describe(source)}\nDESTINATION: {Describe(destination)}\nThese older saves do not let us verify whether they belong to the same character. This replaces the destination primary. Confirm only if you deliberately intend this replacement; otherwise cancel and use an empty slot. Your autosave preference will stay unchanged.",
                        () => SaveNow(slot.Slot, true, new SavePermit(slot.Token, true)));
                }
                else SaveNow(slot.Slot, true, new SavePermit(slot.Token, false));
            });
        }
        catch (Exception exception)
        {
            status.Text = "Save rejected: " + exception.Message;
        }
    }

    /// <summary>
    /// Clears the screen, saves, then rebuilds the slot list with the result message. busy is
    /// cleared before the rebuild because RefreshSlotsAsync refuses to run while busy.
    /// </summary>
    private async void SaveNow(int slot, bool overwrite, SavePermit permit)
    {
        if (busy || SaveCoordinator.Busy)
        {
            return;
        }
        busy = true;
        Clear();
        status.Text = "Saving…";
        string result = await SaveCoordinator.Save(slot, overwrite, permit: permit, fromMenu: true);
        busy = false;
        await RefreshSlotsAsync(result);
        // Added after the rebuild finishes, so it appears below the slot rows.
        AddButton(rows, "SaveResultBack", "Refresh slots", RefreshSlots);
    }

    /// <summary>
    /// In a game the candidate is decoded and described for confirmation first; from the title flow
    /// it is loaded directly.
    /// </summary>
    private async void Load(int slot, bool backup = false)
    {
        // Decode the candidate while the current character is not yet discarded and display facts.
        if (inGame)
        {
            if (busy || SaveCoordinator.Busy)
            {
                return;
            }
            SaveCoordinator.Activity = "Reading saved character…";
            busy = true;
            try
            {
                SessionSave candidate = await Task.Run(() => SaveCoordinator.Store.Load(slot, backup));
                // Cleared before Ask for the same reason as in ReviewBackup: Ask refuses to open
                // while busy.
                busy = false;
                Ask($"Load slot {slot} and replace unsaved progress?\n" + Describe(candidate) + $"\nLast saved {candidate.SavedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss zzz}", () => LoadNow(slot, backup));
            }
            catch (Exception exception)
            {
                status.Text = "Load rejected: " + exception.Message;
            }
            finally
            {
                busy = false;
            }
            return;
        }
        LoadNow(slot, backup);
    }

    /// <summary>
    /// Reads the file and restores the world on worker threads, then starts the session and swaps
    /// the scene. Failures in reading or restoring happen before GameSession.Begin, so the running
    /// session stays in place.
    /// </summary>
    private async void LoadNow(int slot, bool backup)
    {
        if (busy || SaveCoordinator.Busy)
        {
            return;
        }
        SaveCoordinator.Activity = "Loading…";
        busy = true;
        status.Text = "Loading and validating saved character…";
        try
        {
            SessionSave source;
            using (var loadFileTiming = SaveTimings.Measure("await-load-file-worker"))
                source = await Task.Run(() => SaveCoordinator.Store.Load(slot, backup));
            // Any launch argument starting with "--phase2" and ending in "-smoke" selects plain
            // Restore. Otherwise RestoreForPlay receives eight flags, each computed from the
            // launch arguments by the predicates below.
            bool legacyFixture = Array.Exists(LaunchArguments.Read(), argument => argument.StartsWith("--phase2") && argument.EndsWith("-smoke"));
            WorldSession restored;
            using (var restoreTiming = SaveTimings.Measure("await-restore-worker"))
                restored = await Task.Run(() => legacyFixture
                    ? SaveSnapshots.Restore(source, SaveCoordinator.Catalog)
                    : SaveSnapshots.RestoreForPlay(source, SaveCoordinator.Catalog,
                        !Array.Exists(LaunchArguments.Read(), a => a.StartsWith("--phase3a")),
                        !Array.Exists(LaunchArguments.Read(), a => a.Contains("-smoke") && !a.StartsWith("--phase3c")),
                        !Array.Exists(LaunchArguments.Read(), a => a.Contains("-smoke") && !a.StartsWith("--phase3c1")),
                        !Array.Exists(LaunchArguments.Read(), a => a.Contains("-smoke") && !a.StartsWith("--phase3d")),
                        !Array.Exists(LaunchArguments.Read(), a => a.Contains("-smoke") && !a.StartsWith("--phase3e")),
                        !Array.Exists(LaunchArguments.Read(), a => a.Contains("-smoke") && !a.StartsWith("--phase3e2")),
                        !Array.Exists(LaunchArguments.Read(), a => a.Contains("-smoke") && !a.StartsWith("--phase3e2b") && !a.StartsWith("--rescue-") && !a.StartsWith("--phase3e2c")),
                        !Array.Exists(LaunchArguments.Read(), a => a.Contains("-smoke"))
                        || Array.Exists(LaunchArguments.Read(), a => a.StartsWith("--learning-"))));
            // The introduction is skipped when another valid slot holds the same character with
            // its introduction done. A backup load also checks its own slot's primary. For
            // example, loading slot 2 while slot 4 holds that character past the introduction
            // opens the dungeon, not the welcome scene.
            if (source.Player.IntroductionPending && source.Adventurer?.CharacterId is { } characterId
                && await Task.Run(() => Enumerable.Range(1, 5)
                    .Where(index => backup || index != slot)
                    .Select(index => SaveCoordinator.Store.Inspect(index))
                    .Any(entry => entry.Status == "Valid"
                        && entry.Save?.Adventurer?.CharacterId == characterId
                        && !entry.Save.Player.IntroductionPending)))
            {
                restored.Player.IntroductionPending = false;
            }
            // Compatibility diagnostics from the restore are only printed to the log.
            foreach (string diagnostic in restored.CompatibilityDiagnostics)
            {
                GD.Print(diagnostic);
            }
            // busy is cleared before the session switch, and the finally block clears it again if
            // anything below throws.
            busy = false;
            // Scene teardown dominates after file/restore have already been timed separately.
            using (var returnTiming = SaveTimings.Measure("main-load-return-scene-dispatch"))
            {
                GameSession.Begin(restored);
                // The empty-slot rule is re-derived from the loaded world, so loading a relocated
                // save turns it on and any other load turns it off.
                SaveCoordinator.RequireEmptyRescueSlot = restored.EditionRelocated;
                SaveCoordinator.Loaded(restored, source, slot, backup);
                SaveCoordinator.PendingArrivalSave = false;
                GetTree().ChangeSceneToFile(restored.Player.IntroductionPending ? "res://Scenes/Welcome.tscn" : "res://Scenes/Dungeon.tscn");
            }
        }
        catch (Exception exception)
        {
            status.Text = "Load rejected; current session unchanged. " + exception.Message;
            AddButton(rows, "LoadErrorBack", "Back to slots", RefreshSlots);
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// Deletes on a worker thread and unbinds the coordinator if the deleted slot was the active
    /// one.
    /// </summary>
    private async void Delete(int slot)
    {
        if (busy || SaveCoordinator.Busy)
        {
            return;
        }
        SaveCoordinator.Activity = "Deleting save…";
        busy = true;
        try
        {
            await Task.Run(() => SaveCoordinator.Store.Delete(slot, true));
            if (SaveCoordinator.Slot == slot)
            {
                SaveCoordinator.Slot = null;
            }
        }
        catch (Exception exception)
        {
            // A failure returns without refreshing, so the error stays on screen.
            status.Text = "Delete failed: " + exception.Message + " Check folder permissions and retry.";
            busy = false;
            return;
        }
        finally
        {
            busy = false;
        }
        // The list is refreshed only after busy is cleared, since RefreshSlots ignores calls while
        // busy.
        RefreshSlots();
    }

    /// <summary>
    /// The busy check runs at press time, which covers buttons created while busy that the busy
    /// setter never disabled.
    /// </summary>
    private void AddButton(Node parent, string name, string text, Action action)
    {
        Button button = MenuUi.Button(name, text);
        button.AddThemeFontSizeOverride("font_size", 16);
        button.Pressed += () =>
        {
            if (!busy && !SaveCoordinator.Busy)
            {
                action();
            }
        };
        parent.AddChild(button);
    }

    /// <summary>
    /// Focuses the first Button anywhere under rows, including those nested in slot action boxes.
    /// Nothing is focused when there are none.
    /// </summary>
    private void FocusFirst() => rows.FindChildren("*", "Button").OfType<Control>().FirstOrDefault()?.GrabFocus();

    // Keeping the symbols in-process avoids shipping theme files for a checkbox;
    // unchecked is a box, checked is a box with a stroke.
    private static ImageTexture ConsentIcon(bool checkedState)
    {
        using Image image = new();
        // The tick path is included only for the checked state. The SVG is rasterized into the
        // image, which is disposed once the texture has been created from it.
        image.LoadSvgFromString("<svg xmlns='http://www.w3.org/2000/svg' width='24' height='24'>" +
                "<rect x='2' y='2' width='20' height='20' rx='3' fill='#20252b' stroke='#d6d9dd' stroke-width='2.5'/>" +
                (checkedState ? "<path d='M6.5 12l3.7 3.8L18 8' fill='none' stroke='white' stroke-width='3' stroke-linecap='round' stroke-linejoin='round'/>" : "") +
                "</svg>");
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// Builds the submission payload before changing the screen; an ArgumentException from HallWire
    /// shows its message and leaves the current screen in place.
    /// </summary>
    private void ReviewHallSubmission()
    {
        WorldSession? world = GameSession.World;
        if (world is null)
        {
            return;
        }
        string payload;
        try { payload = HallWire.Submission(world); }
        catch (ArgumentException exception) { status.Text = exception.Message; return; }
        Clear();
        status.Text = "Optional Hall of Fame submission";
        Label preview = MenuUi.Text(world.HallPreview() + $"\nPublic name: {world.HallDisplayName}\nCompleted UTC: {world.Royal!.Completion!.CompletedUtc:u}", 18);
        preview.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        rows.AddChild(preview);
        Label promise = MenuUi.Text("Send this frozen completion's statistics, public name and stable nonsecret reference to " + HallNetwork.DestinationHost + ". No save files or device details are sent. Server acceptance means pending review, not verification or publication. You can keep your completion locally while public submissions are closed.");
        promise.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        rows.AddChild(promise);
        CheckBox consent = new()
        {
            Name = "HallConsent",
            Text = "I consent to transmit this completion and public name to " + HallNetwork.DestinationHost + "."
        };
        consent.AddThemeIconOverride("unchecked", ConsentIcon(false));
        consent.AddThemeIconOverride("checked", ConsentIcon(true));
        rows.AddChild(consent);
        // Keep the consent checkbox scrolled into view when it receives focus.
        consent.FocusEntered += () => ((ScrollContainer)rows.GetParent()).EnsureControlVisible(consent);
        Button submit = MenuUi.Button("SubmitHall", "Save and submit for moderation");
        // Submit starts disabled and is enabled only by the consent toggle below.
        submit.Disabled = true;
        rows.AddChild(submit);
        Label result = MenuUi.Text("Nothing has been transmitted.");
        result.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        rows.AddChild(result);
        consent.Toggled += value => submit.Disabled = !value;
        submit.Pressed += async () =>
        {
            // The handler re-checks consent and the button state in case a press arrives after
            // either changed.
            if (!consent.ButtonPressed || submit.Disabled)
            {
                return;
            }
            submit.Disabled = true;
            consent.Disabled = true;
            result.Text = "Contacting " + HallNetwork.DestinationHost + "… You can return to exploration.";
            // First make the already-local completion durable in its bound slot. If no suitable
            // slot is chosen, do not transmit: the local completion remains available for retry.
            if (SaveCoordinator.Slot is not { } slot || !SaveCoordinator.IsBoundSlot(world, slot))
            {
                result.Text = "Choose a save slot in F5 first so you can retry this completion later.";
                consent.Disabled = false;
                submit.Disabled = false;
                return;
            }
            // Saves locally before any transmission, holding busy only for the save.
            busy = true;
            string local;
            try { local = await SaveCoordinator.Save(slot, overwrite: true, fromMenu: true); }
            finally { busy = false; }
            // Only a result beginning "Saved slot ", compared ordinally, counts as a successful
            // save; any other text is shown and nothing is sent.
            if (!local.StartsWith("Saved slot ", StringComparison.Ordinal))
            {
                result.Text = local;
                return;
            }
            submit.Disabled = true;
            consent.Disabled = true;
            HallSubmit receipt = await HallNetwork.Submit(payload, consent.ButtonPressed);
            // The submission may finish after this screen was cleared; results are shown only
            // while the label is still in the tree.
            if (!GodotObject.IsInstanceValid(result) || !result.IsInsideTree())
            {
                return;
            }
            result.Text = receipt.Status + (receipt.Accepted ? "" : " Your name and completion are saved. Retry through F5 → Local completion statistics.");
            // An accepted submission keeps both controls disabled; a refusal re-enables them so
            // the player can retry.
            submit.Disabled = receipt.Accepted;
            consent.Disabled = receipt.Accepted;
        };
        AddButton(rows, "DeclineHall", "Back without submitting", ShowHallPreview);
    }

    /// <summary>
    /// True only for a node that is still a live object, is in the scene tree and is visible
    /// through all its parents.
    /// </summary>
    private static bool VisibleControl(Control node) =>
        GodotObject.IsInstanceValid(node) && node.IsInsideTree() && node.IsVisibleInTree();

    public static void StartUpdateCheck()
    {
        // The startup check is skipped in the editor and started at most once, because the task
        // field stays assigned afterward.
        if (!OS.HasFeature("editor") && startupCheck is null)
        {
            startupCheck = CheckVersion();
        }
    }

    private static async Task<GameUpdateService.Release?> CheckVersion()
    {
        // The check is cancelled after six seconds; the token source is disposed once the awaited
        // check returns or throws.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(6));
        return await Updates.CheckAsync(timeout.Token);
    }

    /// <summary>
    /// Adds the update button, hooks a manual check to it, then awaits the shared startup check to
    /// relabel the button and possibly offer the download. Being async void, it returns control to
    /// the slot-list builder at its first await.
    /// </summary>
    private async void AddUpdateButton()
    {
        // The click remains responsive even if a preloaded check completed while the menu was closed.
        Button button = MenuUi.Button("CheckForUpdates", "Check for updates");
        rows.AddChild(button);
        button.Pressed += async () =>
        {
            button.Disabled = true;
            try
            {
                // A press always runs a fresh check rather than reusing the startup task.
                GameUpdateService.Release? release = await CheckVersion();
                if (!VisibleControl(button))
                {
                    return;
                }
                if (release is null)
                {
                    status.Text = $"Dungeons of Despair {GameUpdateService.Installed} is up to date.";
                }
                else
                {
                    OfferDownload(release);
                }
            }
            catch (Exception exception) when (
                exception is InvalidDataException
                or IOException
                or HttpRequestException
                or OperationCanceledException
                or JsonException)
            {
                if (GodotObject.IsInstanceValid(button) && button.IsInsideTree())
                {
                    status.Text = "Could not check for updates. Try again when connected.";
                }
            }
            finally
            {
                // Re-enabled only if the button still exists, since the screen may have changed
                // during the check.
                if (GodotObject.IsInstanceValid(button))
                {
                    button.Disabled = false;
                }
            }
        };
        if (startupCheck is null)
        {
            return;
        }
        try
        {
            // If the startup check already failed, every rebuild rethrows the same exception here,
            // and the filter below discards it silently.
            if (await startupCheck is { } release && GodotObject.IsInstanceValid(button) && button.IsInsideTree())
            {
                button.Text = "Update available · version " + release.Version;
                // Deferred so the offer runs after the slot-list build has finished and released
                // busy. If the menu is busy at that point, the offer is skipped without setting
                // offeredAtStartup, so a later rebuild can try again.
                Callable.From(() =>
                {
                    if (offeredAtStartup || !VisibleControl(button) || busy || SaveCoordinator.Busy)
                    {
                        return;
                    }
                    offeredAtStartup = true;
                    OfferDownload(release);
                }).CallDeferred();
            }
        }
        catch (Exception exception) when (
            exception is InvalidDataException
            or IOException
            or HttpRequestException
            or OperationCanceledException
            or JsonException) { }
    }

    /// <summary>
    /// Offers one release. Download replaces the screen with progress, and a verified download
    /// leads to an install button that quits the game.
    /// </summary>
    private void OfferDownload(GameUpdateService.Release release)
    {
        Clear();
        status.Text = "Dungeons of Despair " + release.Version + " is available for Windows x64.";
        AddButton(rows, "DownloadUpdate", "Download and Install", async () =>
        {
            // A second press cannot start a parallel download while one is in flight.
            if (download is not null)
            {
                return;
            }
            // Runs before the download field is assigned, so this Clear cannot cancel the new
            // download.
            Clear();
            string directory = ProjectSettings.GlobalizePath("user://updates");
            Label progress = MenuUi.Text("Starting download…");
            rows.AddChild(progress);
            using CancellationTokenSource cancel = new(TimeSpan.FromMinutes(10));
            download = cancel;
            AddButton(rows, "CancelDownload", "Cancel download", cancel.Cancel);
            int lastPercent = -1;
            Progress<long> callback = new(bytes =>
            {
                // Progress is ignored once the label is gone, the download is cancelled, or a
                // newer download has replaced this one.
                if (!VisibleControl(progress) || cancel.IsCancellationRequested || !ReferenceEquals(download, cancel))
                {
                    return;
                }
                // Computed in 64-bit arithmetic before narrowing. For example, 5,242,880 of
                // 10,485,760 bytes gives 50. The label text changes only when the whole percent
                // changes.
                int percent = (int)(100L * bytes / release.SizeBytes);
                if (percent != lastPercent)
                {
                    progress.Text = $"Downloading {release.Version} · {percent}%";
                }
                lastPercent = percent;
            });
            try
            {
                await Updates.DownloadAsync(release, directory, cancel.Token, callback);
                // A cancellation that DownloadAsync did not raise itself still ends in the
                // OperationCanceledException branch below.
                cancel.Token.ThrowIfCancellationRequested();
                if (!VisibleControl(progress))
                {
                    return;
                }
                Clear();
                status.Text = "Version " + release.Version
                    + " verified. Save any unsaved progress before closing the game.";
                AddButton(rows, "InstallUpdate", "Close game and install", () =>
                {
                    // Never close while a save is still in flight. The verified package is already in place.
                    if (SaveCoordinator.Busy || SaveCoordinator.PendingArrivalSave)
                    {
                        status.Text = "Wait for the current save to finish, then retry.";
                        return;
                    }
                    try
                    {
                        // The game quits with exit code 0 only after the installer has started; a
                        // start failure leaves the game open with the reason shown.
                        WindowsUpdateInstaller.Start(release, directory);
                        GetTree().Quit(0);
                    }
                    catch (Exception exception) when (
                        exception is System.ComponentModel.Win32Exception or IOException
                        or UnauthorizedAccessException or PlatformNotSupportedException)
                    {
                        status.Text = "Could not start Windows Installer. The game is still open. " +
                            exception.Message;
                    }
                });
                AddButton(rows, "InstallLater", "Later", RefreshSlots);
            }
            catch (Exception exception) when (
                exception is InvalidDataException
                or IOException
                or HttpRequestException
                or OperationCanceledException
                or UnauthorizedAccessException)
            {
                // Results are shown only while the progress label is still on screen; if another
                // screen replaced it, the failure is dropped silently.
                if (VisibleControl(progress))
                {
                    Clear();
                    status.Text = exception is OperationCanceledException
                        ? "Download cancelled or timed out."
                        : "Download or verification failed. The installer was not started.";
                    AddButton(rows, "RetryUpdate", "Retry", () => OfferDownload(release));
                    AddButton(rows, "UpdatesBack", "Back", RefreshSlots);
                }
            }
            finally
            {
                // Cleared only if the field still points at this download, so a newer download's
                // source is never dropped.
                if (ReferenceEquals(download, cancel))
                {
                    download = null;
                }
            }
        });
        AddButton(rows, "UpdatesBack", "Later", RefreshSlots);
    }

    /// <summary>
    /// Builds the accessibility screen. The flicker setting is global rather than per character and
    /// takes effect on toggle.
    /// </summary>
    private void ShowAccessibilityOptions()
    {
        if (busy || SaveCoordinator.Busy)
        {
            return;
        }
        confirmation = null;
        Clear();
        status.Text = "Accessibility · shared by all characters · changes apply immediately.";
        CheckButton flicker = new()
        {
            Name = "FlickeringLights",
            Text = "Flickering Lights On / Off",
            ButtonPressed = VisualSettings.FlickeringLights
        };
        rows.AddChild(flicker);
        flicker.Toggled += value =>
        {
            // A false return means saving the preference failed; the status text reports the
            // change as applied for this session only.
            if (!VisualSettings.SetFlickeringLights(value))
            {
                status.Text = "Applied for this session, but the visual preference could not be saved.";
            }
        };
        rows.AddChild(MenuUi.Text(
            "Off keeps flickering fixtures steady and freezes torch light variation. Broken fixtures still require electrical restoration."));
        AddButton(rows, "AccessibilityBack", "Back to save options", RefreshSlots);
    }
}
