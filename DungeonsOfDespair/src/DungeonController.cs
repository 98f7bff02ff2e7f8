/*
 * Drives one dungeon floor scene in Godot: on entry it builds geometry, camera, HUD, panels and
 * creature visuals from GameSession.Current and the optional GameSession.World. After that,
 * _Process checks session flags every frame for scene reloads and restoration changes, and it
 * ticks auto-walk and the cooldowns. _Input cancels hunts and auto-walk, and _UnhandledKeyInput
 * sends each key press through open overlays in a fixed priority before it reaches game actions.
 * Attacks, moves, consumables and spells each finish with the same refresh of HUD, map, lighting,
 * creature visuals and loot. The transitioning flag and the static SaveCoordinator flags are
 * shared across these paths to stop input once a scene reload has been requested and to hand an
 * arrival save to the next scene instance.
 */
using Godot;
using System;
using System.Collections.Generic;
using DungeonsOfDespair.GameLogic;
using System.Linq;
using InputEventKey = Godot.InputEventKey;

namespace DungeonsOfDespair;

public partial class DungeonController : Node3D
{
    /// <summary>
    /// Seconds between auto-walk steps. Every use clamps it to at least 0.1, so a value of 0.05
    /// still waits 0.1 seconds.
    /// </summary>
    [Export]
    public double AutoWalkInterval { get; set; } = 0.3;

    /// <summary>
    /// Assigned in _Ready from GameSession.Current. It stays null when _Ready redirects to
    /// character creation, which is why _UnhandledKeyInput checks it.
    /// </summary>
    public CombatEncounter Encounter { get; private set; } = null!;
    /// <summary>
    /// Read through Encounter on every access, so it reflects the position after each move.
    /// </summary>
    public PlayerState State => Encounter.Player.State;
    public GridCamera CameraRig { get; private set; } = null!;
    public CombatAudio Audio { get; private set; } = null!;

    private InteractionPanel service = null!;
    /// <summary>
    /// Starts at 0.4, so E presses in the first 0.4 seconds after the scene loads do nothing.
    /// _Process counts it down and no shown code raises it again.
    /// </summary>
    private double interactionCooldown = .4;
    /// <summary>
    /// Set just before a scene change is requested. From then on it blocks input, auto-walk and
    /// further scene changes for this instance, because the reloaded scene builds a new controller.
    /// </summary>
    private bool transitioning;
    /// <summary>
    /// Cached RestorationAppearance bitmask. _Process compares it to decide whether floor geometry
    /// needs a maintenance rebuild.
    /// </summary>
    private int restorationAppearance;
    /// <summary>
    /// Last restoration revision this scene has reacted to. It starts at the session's value, so
    /// only later changes trigger a refresh.
    /// </summary>
    private long restorationRevision;
    private AutoWalk? autoWalk;
    private CreatureHunt? hunt;
    /// <summary>
    /// Turn number at which the hunt was last refreshed. It is reset to -1 when a hunt is planned,
    /// so the next tick refreshes the hunt as long as TurnNumber is not -1.
    /// </summary>
    private int huntObservedTurn = -1;
    /// <summary>
    /// Counts down in seconds until the next auto-walk step. It may go negative while a step waits
    /// for animations or cooldown.
    /// </summary>
    private double autoWalkDelay;
    private TrialGateVisual? trialGate;
    private CreatureVisual? trialPreview;
    private SaveMenu saves = null!;
    private DungeonHud hud = null!;
    /// <summary>
    /// Attack, consumable and spell actions set it to 0.25 seconds. While it is positive, most
    /// actions and the panels that can start them are refused.
    /// </summary>
    private double attackCooldown;
    private InventoryPanel inventory = null!;
    private PickupNotification pickup = null!;
    private ResidenceVisual? residenceVisual;
    private SpellFeedback spellFeedback = null!;
    private PrisonStoryVisual? prisonVisual;
    private readonly List<CreatureVisual> creatures = [];
    /// <summary>
    /// Holds one marker per grid position with a non-empty pile. Keying by position lets
    /// RefreshLoot add and remove markers without creating duplicates.
    /// </summary>
    private readonly Dictionary<GridPosition, Node3D> lootMarkers = [];

    /// <summary>
    /// Bit value 1 means electrical restoration and 2 means structural. For example, structural
    /// alone gives 2 and both give 3. Only a change in this number rebuilds maintenance geometry.
    /// </summary>
    private int RestorationAppearance =>
        (RestorationRules.Electrical(Encounter.Floor, GameSession.World?.Restoration) ? 1 : 0)
        + (RestorationRules.Structural(Encounter.Floor, GameSession.World?.Restoration) ? 2 : 0);

    /// <summary>
    /// True only with no transition, no save in progress or pending, the save menu closed and no
    /// game over. Checking saves for null first also covers hud, which _Ready creates earlier.
    /// </summary>
    public bool CountsActiveGameplay =>
        !transitioning && !SaveCoordinator.Busy && !SaveCoordinator.PendingArrivalSave
        && saves is not null && !saves.IsOpen && !hud.GameOverVisible;

    /// <summary>
    /// Requires every overlay to be closed. It reads the panels without null checks, so it can only
    /// be evaluated after _Ready has created them all.
    /// </summary>
    public bool WarningGameplayVisible =>
        !transitioning && !SaveCoordinator.PendingArrivalSave
        && !SaveCoordinator.Busy && !hud.GameOverVisible && !inventory.IsOpen
        && !service.IsOpen && !saves.IsOpen && !Spells.IsOpen
        && !MapPanel.IsOpen && !SpecialTreasure.IsOpen;

    /// <summary>
    /// True while the trial gate, the camera or any creature visual is animating. Most actions, and
    /// automatic trial advancement, wait for it so game logic does not move ahead of what is on
    /// screen.
    /// </summary>
    private bool PresentationBusy =>
        trialGate?.IsAnimating == true || CameraRig.IsAnimating
        || creatures.Any(v => v.IsAnimating);

    public SpecialTreasurePanel SpecialTreasure { get; private set; } = null!;
    public SpellPanel Spells { get; private set; } = null!;
    public DungeonMapPanel MapPanel { get; private set; } = null!;

    /// <summary>
    /// With no current encounter, the scene switches to character creation. The switch is deferred
    /// so it runs after this node has finished entering the tree, and the early return leaves every
    /// other member unassigned.
    /// </summary>
    public override void _Ready()
    {
        if (GameSession.Current is null)
        {
            Callable.From(() => GetTree().ChangeSceneToFile("res://Scenes/CharacterCreation.tscn"))
                .CallDeferred();
            return;
        }
        Encounter = GameSession.Current;
        GameAudio.Instance?.SetMenu(false);
        restorationAppearance = RestorationAppearance;
        restorationRevision = GameSession.World?.RestorationRevision ?? 0L;
        // The node is named "Geometry" so _Process can find it again with GetNode when maintenance
        // geometry must be rebuilt.
        AddChild(new ContractorVisual { Name = "RestorationContractor" });
        var geometry = new Node3D { Name = "Geometry" };
        AddChild(geometry);
        // Floors 100 and 1 have their own builders and every other floor is built from its map.
        if (Encounter.Floor == 100) RoyalGeometry.Build(geometry);
        else if (Encounter.Floor == 1) SurfaceGeometry.Build(geometry, Encounter.Map);
        else DungeonGeometry.Build(geometry, Encounter.Map, Encounter.Floor);
        var session = GameSession.World;
        // Residence, trial gate, ladders, stations, elevators and signs all come from the world
        // session, so none of them are built without one.
        if (session is not null)
        {
            // The residence visual exists only on floor 34 when a residence is present. Later code
            // only refreshes it through null-conditional calls.
            if (Encounter.Floor == 34 && session.Residence is not null)
            {
                residenceVisual = new();
                AddChild(residenceVisual);
                residenceVisual.Build(session);
            }
            // The gate visual is built for an active trial that is not the sorcerer trial.
            if (session.TrialActive && !session.SorcererTrialActive)
            {
                trialGate = new(); AddChild(trialGate);
                trialGate.Build(session);
            }
            LadderGeometry.Build(geometry, session.Interactions, Encounter.Floor);
            HealingStationGeometry.Build(geometry, session.DungeonFeatures, Encounter.Floor);
            ElevatorStationVisual.Build(
                geometry, session.Elevators, Encounter.Floor);
            DungeonSignGeometry.Build(geometry, DungeonAtmosphere.Signs(
                Encounter.Map, Encounter.Floor, session.Interactions));
        }
        CameraRig = new GridCamera { Name = "Player" };
        AddChild(CameraRig);
        // Snap places the camera without animation. Movement later uses Animate instead.
        CameraRig.Snap(State);
        CameraRig.SetIlluminated(Encounter.Player.Illuminated);
        hud = new() { Name = "Hud" };
        AddChild(hud);
        hud.ShowEncounter(Encounter);
        // Floor 1 calls ShowEncounter a second time, this time with a welcome message.
        if (Encounter.Floor == 1)
            hud.ShowEncounter(Encounter, [
                "Welcome to the settlement. The stone entrance leads to Level 2. Face it and press E to descend; I opens inventory."
            ]);

        service = new() { Name = "InteractionPanel" };
        AddChild(service);
        // Any change from the interaction panel refreshes every view that depends on world state.
        // The handler reads MapPanel, which is assigned a few lines below, so it relies on the
        // event not firing before then.
        service.ContentsChanged += () =>
        {
            foreach (var v in creatures)
                v.Refresh(DungeonGeometry.WorldPosition(State.Position));
            MapPanel.Refresh();
            UpdateInteractionHint();
            residenceVisual?.Refresh();
            RefreshLoot();
            hud.ShowEncounter(Encounter);
        };
        Audio = new() { Name = "CombatAudio" };
        AddChild(Audio);
        UpdateInteractionHint();
        // The marker lambda runs on every map refresh and returns empty markers when no world
        // session exists.
        MapPanel = new(Encounter.ExploredFloor,
            () => GameSession.World?.MarkersFor(Encounter.Floor)
                ?? new MapMarkers(Array.Empty<GridPosition>(), Array.Empty<GridPosition>()));
        AddChild(MapPanel);
        MapPanel.ExpandedMap.DestinationSelected += StartAutoWalk;
        MapPanel.HuntRequested += HandleHunt;
        inventory = new(Encounter); AddChild(inventory);
        inventory.UseRequested += UseConsumable;
        Spells = new(Encounter); AddChild(Spells);
        Spells.CastRequested += CastSpell;
        spellFeedback = new(); AddChild(spellFeedback);
        saves = new() { Name = "SaveMenu" };
        AddChild(saves);
        saves.CharacterChanged += () => hud.ShowEncounter(Encounter);
        inventory.ContentsChanged += () =>
        {
            CameraRig.SetIlluminated(Encounter.Player.Illuminated);
            RefreshLoot();
            MapPanel.Refresh();
            hud.ShowEncounter(Encounter);
        };
        pickup = new() { Name = "PickupNotification" };
        AddChild(pickup);
        inventory.RewardsCollected += rewards =>
        {
            pickup.ShowRewards(rewards);
            hud.ShowEncounter(Encounter,
                ["Collected " + RewardText.Describe(rewards)]);
        };
        // One visual per creature, plus HeatherActor when it is present. The list is kept so later
        // refreshes and the sorcerer-trial sync can reach every visual.
        foreach (var c in Encounter.Creatures.Concat(Encounter.HeatherActor is null
            ? [] : new[] { Encounter.HeatherActor }))
        {
            var v = new CreatureVisual(c, false);
            AddChild(v);
            creatures.Add(v);
            v.Refresh(CameraRig.Position);
        }
        prisonVisual = new();
        AddChild(prisonVisual);
        SpecialTreasure = new(); AddChild(SpecialTreasure);
        AddChild(new AfflictionWarning(this));
        RefreshLoot();
        // Loading into an encounter that is already over shows the game-over screen at once.
        if (Encounter.IsGameOver) hud.ShowGameOver(Encounter.Player);
        // Each non-null session message goes to the HUD as its own call, in the order restoration,
        // fall, transportation.
        var restoration = GameSession.World?.TakeRestorationMessage();
        if (restoration is not null) hud.ShowEncounter(Encounter, [restoration]);
        var fall = GameSession.World?.LastFallMessage;
        if (fall is not null) hud.ShowEncounter(Encounter, [fall]);
        var transportation = GameSession.World?.TakeTransportationMessage();
        if (transportation is not null) hud.ShowEncounter(Encounter, [transportation]);
        // The previous scene sets PendingArrivalSave when a bound slot exists. SaveArrival calls
        // OfferHallName after its save, so the hall-name prompt never opens before the arrival
        // save ends.
        if (SaveCoordinator.PendingArrivalSave)
            Callable.From(SaveArrival).CallDeferred();
        else OfferHallName();
    }

    /// <summary>
    /// The checks run in a fixed order: edition boundary, trial replacement, trial advancement.
    /// Each returns after requesting a new scene, so later steps never run against a stale
    /// encounter.
    /// </summary>
    public override void _Process(double delta)
    {
        var session = GameSession.World;
        if (!transitioning && !SaveCoordinator.Busy && session is not null)
        {
            // Crossing the edition boundary reloads the scene, clears the arrival save and sets
            // RequireEmptyRescueSlot before the change is requested.
            if (session.ApplyEditionBoundary())
            {
                transitioning = true;
                SaveCoordinator.RequireEmptyRescueSlot = true;
                SaveCoordinator.PendingArrivalSave = false;
                GetTree().ChangeSceneToFile("res://Scenes/Dungeon.tscn");
                return;
            }
            // Edition notices are taken from the session only while no overlay is open, so a
            // notice is not drawn over another panel.
            if (WarningGameplayVisible)
            {
                var notice = session.TakeEditionNotice();
                if (notice is not null) saves.ShowAdventureNotice(notice);
            }
        }
        // A trial replacement session is started and the reload is deferred. Unlike the other
        // reloads, PendingArrivalSave is cleared, so no arrival save follows.
        if (!transitioning && GameSession.World?.TrialReplacement is { } trialFloor)
        {
            transitioning = true;
            SaveCoordinator.PendingArrivalSave = false;
            GameSession.Begin(trialFloor);
            Callable.From(() => GetTree().ChangeSceneToFile("res://Scenes/Dungeon.tscn"))
                .CallDeferred();
            return;
        }
        // Advancement waits until no animation is running and only while TrialStage is below 8.
        // For example, stage 7 advances here, but stage 8 never does.
        if (!transitioning && GameSession.World is { CanAdvanceTrial: true } advancingTrial
            && advancingTrial.TrialStage < 8 && !PresentationBusy)
        {
            advancingTrial.AdvanceTrial();
            transitioning = true;
            GameSession.Begin(advancingTrial);
            GetTree().ChangeSceneToFile("res://Scenes/Dungeon.tscn");
            return;
        }
        // Map and hint refresh on any new revision. For example, going from revision 5 to 6
        // without changing the electrical or structural state skips the geometry rebuild.
        if (GameSession.World?.RestorationRevision is { } revision && revision != restorationRevision)
        {
            restorationRevision = revision;
            MapPanel.Refresh();
            UpdateInteractionHint();
            if (restorationAppearance != RestorationAppearance)
            {
                restorationAppearance = RestorationAppearance;
                DungeonGeometry.RefreshMaintenance(GetNode<Node3D>("Geometry"),
                    Encounter.Map, Encounter.Floor, GameSession.World.Restoration);
            }
            var restored = GameSession.World.TakeRestorationMessage();
            if (restored is not null) hud.ShowEncounter(Encounter, [restored]);
        }
        // Auto-walk ticks before the cooldowns are reduced, so a step sees the cooldown left over
        // from the previous frame.
        TickAutoWalk(delta);
        attackCooldown = Math.Max(0, attackCooldown - delta);
        interactionCooldown = Math.Max(0, interactionCooldown - delta);
        // Polling here supports the release check in _Input: when neither the physical nor the
        // logical E key is down, the hold flag clears and the next press can interact.
        if (!Input.IsPhysicalKeyPressed(Key.E) && !Input.IsKeyPressed(Key.E))
            GameSession.InteractionHeld = false;
    }

    /// <summary>
    /// Deferred from _Ready. The flag is cleared first, so input and auto-walk, which check it, are
    /// not blocked by it while the save runs.
    /// </summary>
    private async void SaveArrival()
    {
        SaveCoordinator.PendingArrivalSave = false;
        // Rebind applies when the world is about to offer the ending hall name and the current
        // slot is already bound to this world.
        bool rebind = GameSession.World is { OfferEndingHallName: true }
            && SaveCoordinator.Slot is { } pendingSlot
            && SaveCoordinator.IsBoundSlot(GameSession.World, pendingSlot);
        // Binding confirmation is skipped for an authorized first overwrite or a rebind. The
        // authorization is used once and then cleared.
        bool confirmBind = !SaveCoordinator.InitialOverwriteAuthorized && !rebind;
        SaveCoordinator.InitialOverwriteAuthorized = false;
        if (SaveCoordinator.Slot is { } slot)
            hud.ShowEncounter(Encounter,
                [await SaveCoordinator.Save(slot, true, confirmBind)]);
        else hud.ShowEncounter(Encounter,
            ["No save slot assigned. Press F5 to save this character; autosave follows your F5 On/Off preference."]);
        OfferHallName();
    }

    /// <summary>
    /// Opens the completion prompt once. The offer flag is cleared before the prompt opens, so a
    /// second call does nothing.
    /// </summary>
    private void OfferHallName()
    {
        var session = GameSession.World;
        if (session is not { OfferEndingHallName: true }) return;
        session.OfferEndingHallName = false;
        saves.OpenCompletionPrompt();
    }

    /// <summary>
    /// Runs before _UnhandledKeyInput. Escape is consumed here so it does not also open the save
    /// menu. Any other key that stops auto-walk still goes on to normal handling, so W both stops
    /// the walk and moves.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        // Hunts in the "Cancelled" or "Completed" state count as finished. For any other hunt, a
        // movement, interaction, weapon or Escape key cancels it.
        if (hunt is { State: not ("Cancelled" or "Completed") } && @event is InputEventKey huntKey
            && huntKey.Pressed && !huntKey.Echo
            && (huntKey.PhysicalKeycode != Key.None ? huntKey.PhysicalKeycode : huntKey.Keycode) is
                Key.W or Key.A or Key.S or Key.D or Key.E or Key.Q or Key.Escape
                or Key.Up or Key.Down or Key.Left or Key.Right)
        {
            hunt.Cancel();
            MapPanel.SetAutoWalk([], hunt.Status);
            if (huntKey.Keycode == Key.Escape || huntKey.PhysicalKeycode == Key.Escape)
            { MapPanel.Close(); GetViewport().SetInputAsHandled(); return; }
        }
        // Any key press stops auto-walk, even a repeated one, because only Pressed is checked
        // here.
        if (autoWalk?.Active == true && @event is InputEventKey { Pressed: true } escapeKey)
        {
            StopAutoWalk();
            if (escapeKey.Keycode == Key.Escape || escapeKey.PhysicalKeycode == Key.Escape)
            {
                // Consume Escape so it doesn't open the save menu.
                GetViewport().SetInputAsHandled();
                return;
            }
        }
        // Releasing E re-arms a fresh interaction press.
        if (@event is InputEventKey release && !release.Pressed
            && (release.PhysicalKeycode == Key.E || release.Keycode == Key.E))
            GameSession.InteractionHeld = false;
    }

    /// <summary>
    /// Priority order: opening the trial gate, then the trial prompt, then an available interaction
    /// or bazaar display shown as "E · " plus its title. An empty string clears the hint.
    /// </summary>
    private void UpdateInteractionHint()
    {
        hud.ShowInteractionHint(
            GameSession.World is { CanOpenTrialGate: true } ? "Press E to open the gate."
            : GameSession.World is { CanAdvanceTrial: true } trial ? trial.TrialGatePrompt
            : (GameSession.World?.AvailableInteraction
                ?? (GameSession.World is { } bazaar ? BazaarHallDisplays.Available(bazaar) : null)) is { } in_ ? "E · " + in_.Title
            : "");
    }

    // Use physical key identity when available.
    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // Only fresh presses count. Key repeat is ignored, so holding a key does not repeat an
        // action through this method.
        if (@event is not InputEventKey { Pressed: true, Echo: false } key) return;
        // Encounter is null when _Ready redirected to character creation.
        if (Encounter is null) return;
        // A special treasure is an unconditional modal, including during
        // death; no later gameplay key may bypass it.
        if (SpecialTreasure?.IsOpen == true) { GetViewport().SetInputAsHandled(); return; }
        // Arrival saving owns input until it finishes.
        if (SaveCoordinator.Busy || SaveCoordinator.PendingArrivalSave || saves.IsOpen)
        { GetViewport().SetInputAsHandled(); return; }
        // The scene change is already authorized; do not reopen an overlay or move.
        if (transitioning) { GetViewport().SetInputAsHandled(); return; }
        // The physical keycode is used when the event has one, so WASD keeps its position on other
        // layouts. Otherwise the logical keycode is used.
        Key k = key.PhysicalKeycode != Key.None ? key.PhysicalKeycode : key.Keycode;
        // F5 is always consumed. During a trial it only shows the refusal, and otherwise the menu
        // opens only with no panel open, no animation and no cooldown.
        if (k == Key.F5)
        {
            if (Encounter.Player.TrialActive)
            { hud.ShowEncounter(Encounter, ["Saving is prohibited during the trial. Finish or abandon it first."]); GetViewport().SetInputAsHandled(); return; }
            GetViewport().SetInputAsHandled();
            if (!Spells.IsOpen && !service.IsOpen && !inventory.IsOpen
                && !MapPanel.IsOpen && !PresentationBusy && attackCooldown <= 0)
                saves.Show(true);
            return;
        }
        // The interaction panel is modal: every key is consumed, and only E or Escape closes it.
        if (service.IsOpen)
        { GetViewport().SetInputAsHandled(); if (k is Key.E or Key.Escape) service.Close(); return; }
        // Escape is handled before the game-over check, so the save menu stays reachable after
        // death. The chain closes the map, then the inventory, then shows the trial interaction,
        // and only then opens saves.
        if (k == Key.Escape)
        {
            GetViewport().SetInputAsHandled();
            if (MapPanel.IsOpen) MapPanel.Close();
            else if (inventory.IsOpen) inventory.Close();
            else if (GameSession.World?.TrialActive == true)
                service.Show(GameSession.World.TrialInteraction!);
            else saves.Show(true);
            return;
        }
        // After game over, keys below this point are ignored and left unhandled.
        if (Encounter.IsGameOver) return;
        // While the map is open, every key is consumed and only M closes it.
        if (MapPanel.IsOpen)
        {
            GetViewport().SetInputAsHandled();
            if (k == Key.M) MapPanel.Close();
            return;
        }
        if (k == Key.M)
        {
            GetViewport().SetInputAsHandled();
            if (!inventory.IsOpen && !PresentationBusy && attackCooldown <= 0) MapPanel.Toggle();
            return;
        }
        // E interacts only with a world session and a closed inventory. Otherwise it falls through
        // to the inventory toggle below.
        if (k == Key.E && !inventory.IsOpen
            && GameSession.World is { } world)
        {
            GetViewport().SetInputAsHandled();
            // E is a discrete trigger; requiring release between activations
            // keeps a held key from repeating.
            if (GameSession.InteractionHeld || PresentationBusy || attackCooldown > 0
                || interactionCooldown > 0) return;
            GameSession.InteractionHeld = true;
            // Opening the gate during the sorcerer trial can change the creature list. Visuals for
            // creatures that left are freed and new ones get visuals. ToArray takes a copy first
            // because the list is changed while it is being filtered.
            if (world.CanOpenTrialGate && world.OpenTrialGate())
            {
                GameAudio.Instance?.PlayEffect("gate");
                trialGate?.Refresh();
                if (GameSession.World?.SorcererTrialActive == true)
                {
                    foreach (var removed in creatures.Where(v =>
                        !Encounter.Creatures.Contains(v.Creature)).ToArray())
                    { creatures.Remove(removed); removed.QueueFree(); }
                    foreach (var created in Encounter.Creatures.Where(
                        c => !creatures.Any(v => v.Creature == c)))
                    {
                        var visual = new CreatureVisual(created);
                        creatures.Add(visual); AddChild(visual);
                        visual.Refresh(DungeonGeometry.WorldPosition(State.Position));
                    }
                }
                UpdateInteractionHint(); return;
            }
            // The trial replacement session is preferred when advancement creates one. The reload
            // is immediate and carries no arrival save.
            if (world.CanAdvanceTrial && world.AdvanceTrial())
            {
                transitioning = true; SaveCoordinator.PendingArrivalSave = false;
                GameSession.Begin(world.TrialReplacement ?? world); GetTree().ChangeSceneToFile("res://Scenes/Dungeon.tscn"); return;
            }
            var interaction = world.AvailableInteraction ?? BazaarHallDisplays.Available(world);
            // The residence gate toggles in place, without a panel, only when the residence is
            // owned.
            if (interaction is { Id: "residence-gate" } && world.Residence?.Owned == true)
            { hud.ShowEncounter(Encounter, [world.ToggleResidenceGate()]); GameAudio.Instance?.PlayEffect("gate"); residenceVisual?.Refresh(); return; }
            // With nothing to interact with, E toggles the inventory.
            if (interaction is null) { inventory.Toggle(); return; }
            // An interaction without a destination floor opens the service panel. One with a
            // destination is treated as travel.
            if (interaction.DestinationFloor is null) { service.Show(interaction); return; }
            // Travel passes the current TransitionRevision. On failure, the progression block
            // message is preferred over the generic weight message.
            if (world.TryTravel(interaction.Id, world.TransitionRevision))
            {
                GameAudio.Instance?.PlayEffect("gate");
                transitioning = true;
                if (SaveCoordinator.Slot is not null) SaveCoordinator.PendingArrivalSave = true;
                GetTree().ChangeSceneToFile("res://Scenes/Dungeon.tscn");
            }
            else hud.ShowEncounter(Encounter, [world.ProgressionTravelBlock(interaction.DestinationFloor.Value)
                ?? "Cannot travel: discard excess weight or clear the arrival square."]);
            return;
        }
        // Reached by I, or by E when there is no world session or the inventory is open. Either
        // key toggles the inventory.
        if (k is Key.E or Key.I)
        {
            GetViewport().SetInputAsHandled();
            if (!PresentationBusy && attackCooldown <= 0) inventory.Toggle();
            return;
        }
        // An open inventory swallows every remaining key.
        if (inventory.IsOpen) { GetViewport().SetInputAsHandled(); return; }
        if (k == Key.C)
        {
            GetViewport().SetInputAsHandled();
            // The return follows the if statement's single body, so C returns whether or not the
            // spell panel opens.
            if (!PresentationBusy && attackCooldown <= 0 && Encounter.Player.MagicRules is not null)
                Spells.Open(); return;
        }
        // Muting is not gated by animations or cooldown.
        if (k == Key.K)
        {
            GetViewport().SetInputAsHandled();
            Audio.ToggleMute();
            hud.ShowEncounter(Encounter, [GameSession.SoundMuted
                ? "Sound effects muted. K to restore." : "Sound effects on. K to mute."]);
            return;
        }
        if (k == Key.Q)
        {
            GetViewport().SetInputAsHandled();
            if (!PresentationBusy && attackCooldown <= 0)
                hud.ShowEncounter(Encounter, [Encounter.SwitchWeapon()
                    ? "Switched to " + Encounter.Player.Equipment.Weapon.Name + "."
                    : "No usable backup assigned. Open inventory (I) to assign one."]);
            return;
        }
        // Attacking sets the shared 0.25-second cooldown. The refresh follows the same order as
        // the other actions, and the game-over check comes last so the final state is already
        // drawn.
        if (k == Key.Space)
        {
            GetViewport().SetInputAsHandled();
            if (PresentationBusy || attackCooldown > 0) return;
            attackCooldown = 0.25;
            var messages = Encounter.Attack();
            CameraRig.SetIlluminated(Encounter.Player.Illuminated);
            MapPanel.Refresh();
            Audio.Play(Encounter.LastCombatEvents);
            foreach (var v in creatures)
                v.Refresh(DungeonGeometry.WorldPosition(State.Position));
            hud.ShowEncounter(Encounter, messages);
            RefreshLoot();
            if (Encounter.IsGameOver) hud.ShowGameOver(Encounter.Player);
            return;
        }
        // Keys with no movement command return unhandled.
        var command = k switch { Key.W or Key.Up => MovementCommand.Forward, Key.S or Key.Down => MovementCommand.Backward,
            Key.A or Key.Left => MovementCommand.StepLeft, Key.D or Key.Right => MovementCommand.StepRight, _ => (MovementCommand?)null };
        if (command is null) return;
        GetViewport().SetInputAsHandled();
        if (PresentationBusy || attackCooldown > 0) return;
        // Moves go through the world session when one exists, so floor changes are seen. Without
        // one, the encounter moves directly. Failure messages are chosen by priority: trial
        // prompt, overweight for forward or back, then blocked.
        if (!(GameSession.World?.Move(command.Value) ?? Encounter.Move(command.Value)))
            hud.ShowEncounter(Encounter, [
                GameSession.World is { CanAdvanceTrial: true } trial ? trial.TrialGatePrompt :
                Encounter.Player.IsOverencumbered
                    && command is MovementCommand.Forward or MovementCommand.Backward
                ? "Overweight: open inventory (I) and discard excess weight to walk. Turning and attacks still work."
                : "The way is blocked by stone or a living creature."]);
        else PresentMovement((MovementCommand)command);
    }

    /// <summary>
    /// When the world's current floor differs from this scene's floor, the move crossed floors: the
    /// scene reloads before any presentation, with an arrival save requested when a slot is bound.
    /// </summary>
    private void PresentMovement(MovementCommand command)
    {
        if (GameSession.World is { CurrentFloor: var moved } && moved != Encounter.Floor)
        {
            transitioning = true;
            // Floor entry requests an arrival save when a slot is bound.
            if (SaveCoordinator.Slot is not null) SaveCoordinator.PendingArrivalSave = true;
            GetTree().ChangeSceneToFile("res://Scenes/Dungeon.tscn");
            return;
        }
        var messages = new List<string>(Encounter.LastTurnMessages);
        // Pickup text is put before the turn messages, so "Collected ..." is shown first.
        if (Encounter.LastPickup.Count > 0)
            messages.Insert(0, "Collected " + RewardText.Describe(Encounter.LastPickup));
        hud.ShowEncounter(Encounter, messages);
        pickup.ShowRewards(Encounter.LastPickup);
        if (Encounter.LastEnemyActions.Any(a => a.Attacked))
            GameAudio.Instance?.PlayEffect("impact");
        // The map marker must refresh without requiring the map to be reopened.
        MapPanel.Refresh();
        UpdateInteractionHint();
        CameraRig.SetIlluminated(Encounter.Player.Illuminated);
        RefreshLoot();
        foreach (var v in creatures)
            v.Refresh(DungeonGeometry.WorldPosition(State.Position));
        // The camera animates after the creature visuals are refreshed. PresentationBusy then
        // blocks further actions until the animation ends.
        CameraRig.Animate(State, command);
        if (Encounter.IsGameOver) hud.ShowGameOver(Encounter.Player);
    }

    /// <summary>
    /// "Plan Hunt" replaces any walk or hunt with a new plan. "Begin Hunt" adopts the hunt's own
    /// walk as the active auto-walk. Either way the map is updated with the route and status, or
    /// with "Plan a hunt first." when no hunt exists.
    /// </summary>
    private void HandleHunt(string action)
    {
        var session = GameSession.World; if (session is null || transitioning
            || PresentationBusy || SaveCoordinator.Busy) return;
        if (action == "Plan Hunt")
        { autoWalk?.Cancel(); hunt = new(session); MapPanel.Hunt = hunt;
          huntObservedTurn = -1; autoWalk = null; }
        else if (action == "Begin Hunt" && hunt is { CanBegin: true } && hunt.Resume())
        {
            autoWalk = hunt.Walk; MapPanel.Close(); autoWalkDelay = Math.Max(.1, AutoWalkInterval);
        }
        MapPanel.SetAutoWalk(hunt?.Walk?.Route ?? [], hunt?.Status ?? "Plan a hunt first.");
    }

    /// <summary>
    /// A manual destination cancels any hunt. The first step waits a full interval because the
    /// delay is reset after planning.
    /// </summary>
    private void StartAutoWalk(GridPosition destination)
    {
        var session = GameSession.World; if (session is null || PresentationBusy || transitioning
            || SaveCoordinator.Busy || SaveCoordinator.PendingArrivalSave || saves.IsOpen
            || inventory.IsOpen || service.IsOpen || Spells.IsOpen || SpecialTreasure.IsOpen) return;
        hunt?.Cancel(); hunt = null; MapPanel.Hunt = null; autoWalk = new(session);
        if (!autoWalk.Plan(destination))
        { hud.ShowEncounter(Encounter, [autoWalk.Message]); MapPanel.SetAutoWalk([], autoWalk.Message); return; }
        MapPanel.SetAutoWalk(autoWalk.Route, $"Auto-Walking to ({autoWalk.Destination.X}, {autoWalk.Destination.Y}) — Esc to stop");
        MapPanel.Close(); autoWalkDelay = Math.Max(.1, AutoWalkInterval);
    }

    /// <summary>
    /// The hunt is paused rather than cancelled, so a later "Begin Hunt" can call Resume on the
    /// same hunt.
    /// </summary>
    private void StopAutoWalk(string message = "Auto-Walk cancelled.")
    {
        autoWalk?.Cancel(message); hunt?.Pause(); MapPanel.SetAutoWalk([], hunt?.Status ?? "");
        hud.ShowEncounter(Encounter, [message]);
    }

    private void TickAutoWalk(double delta)
    {
        // The hunt is refreshed once per game turn, not once per frame.
        if (hunt is not null && huntObservedTurn != Encounter.TurnNumber)
        {
            huntObservedTurn = Encounter.TurnNumber;
            hunt.Refresh();
            MapPanel.SetAutoWalk(autoWalk?.Active == true ? autoWalk.Route : [], hunt.Status);
        }
        if (autoWalk is not { Active: true }) return;
        // A save, dialogue, overlay, or floor transition owns control.
        if (transitioning || GameSession.Current != Encounter || SaveCoordinator.Busy
            || SaveCoordinator.PendingArrivalSave || saves.IsOpen || inventory.IsOpen
            || service.IsOpen || Spells.IsOpen || SpecialTreasure.IsOpen || MapPanel.IsOpen)
        { StopAutoWalk(); return; }
        // With an interval of 0.3 and frames of about 0.016 seconds, a step happens roughly every
        // 19 frames. Animations and cooldown delay a step further without stopping the walk.
        autoWalkDelay -= delta; if (autoWalkDelay > 0 || PresentationBusy || attackCooldown > 0) return;
        var step = autoWalk.Advance();
        if (step is { } command) PresentMovement(command);
        // When a walk ends inside a hunt, the hunt stays alive and only its status updates. A
        // plain walk is stopped with its final message.
        if (!autoWalk.Active && !transitioning)
        {
            if (hunt is not null)
            {
                hunt.Refresh();
                MapPanel.SetAutoWalk([], hunt.Status);
                hud.ShowEncounter(Encounter, [autoWalk.Message]);
            }
            else StopAutoWalk(autoWalk.Message);
        }
        autoWalkDelay = Math.Max(.1, AutoWalkInterval);
    }

    /// <summary>
    /// Unlike CastSpell, a blocked use reports back to the inventory, so its confirmation does not
    /// silently vanish.
    /// </summary>
    private void UseConsumable(long token)
    {
        if (!inventory.IsOpen || SaveCoordinator.Busy || SaveCoordinator.PendingArrivalSave
            || SpecialTreasure.IsOpen || PresentationBusy || attackCooldown > 0 || transitioning)
        { inventory.ConsumableResult(new ConsumableUseResult(false,
            "Wait until the current action finishes, then confirm again.", [])); return; }
        // The cooldown is set before the result is known, so even a failed use blocks actions for
        // 0.25 seconds.
        attackCooldown = 0.25;
        var result = Encounter.ConfirmConsumable(token);
        inventory.ConsumableResult(result);
        // A transported party may no longer be on this map; never run camera
        // or animation code against this stale scene instance.
        if (result.Transported)
        {
            transitioning = true;
            if (SaveCoordinator.Slot is not null) SaveCoordinator.PendingArrivalSave = true;
            GetTree().ChangeSceneToFile("res://Scenes/Dungeon.tscn");
            return;
        }
        // Spells have their own visual/audio feedback; everything else
        // uses the potion/error effect.
        if (result.SpellId is { } spell)
        {
            spellFeedback.Play(spell, result.Success);
            Audio.PlaySpell(spell, result.Success);
        }
        else GameAudio.Instance?.PlayEffect(result.Success ? "potion" : "error");
        hud.ShowEncounter(Encounter, result.Messages);
        MapPanel.Refresh();
        RefreshLoot();
        CameraRig.SetIlluminated(Encounter.Player.Illuminated);
        foreach (var visual in creatures)
            visual.Refresh(DungeonGeometry.WorldPosition(State.Position));
        if (Encounter.IsGameOver) hud.ShowGameOver(Encounter.Player);
    }

    /// <summary>
    /// Blocked casts return silently. The spell panel must be open, so a cast cannot come from a
    /// closed panel.
    /// </summary>
    private void CastSpell(string id)
    {
        if (SpecialTreasure.IsOpen || !Spells.IsOpen || SaveCoordinator.Busy
            || SaveCoordinator.PendingArrivalSave
            || PresentationBusy || attackCooldown > 0 || transitioning) return;
        attackCooldown = 0.25;
        var result = Encounter.Cast(id);
        Spells.Result(result);
        // After transport the scene reloads before any feedback, matching UseConsumable.
        if (result.Transported)
        {
            transitioning = true;
            if (SaveCoordinator.Slot is not null) SaveCoordinator.PendingArrivalSave = true;
            GetTree().ChangeSceneToFile("res://Scenes/Dungeon.tscn");
            return;
        }
        spellFeedback.Play(id, result.Success);
        Audio.PlaySpell(id, result.Success);
        hud.ShowEncounter(Encounter, result.Messages);
        MapPanel.Refresh();
        RefreshLoot();
        CameraRig.SetIlluminated(Encounter.Player.Illuminated);
        foreach (var visual in creatures)
            visual.Refresh(DungeonGeometry.WorldPosition(State.Position));
        if (Encounter.IsGameOver) hud.ShowGameOver(Encounter.Player);
    }

    /// <summary>
    /// Beyond loot markers, this keeps prison, hint, trial gate, sorcerer-trial creatures, the
    /// trial preview and special treasure in step with the encounter after every action.
    /// </summary>
    private void RefreshLoot()
    {
        prisonVisual?.Refresh();
        if (GameSession.World?.Prison is not null
            || Encounter.Floor == DeepNetherHeather.Floor
            || GameSession.World?.SorcererTrialActive == true)
            UpdateInteractionHint();
        trialGate?.Refresh();
        if (GameSession.World?.SorcererTrialActive == true)
        {
            foreach (var removed in creatures.Where(v =>
                !Encounter.Creatures.Contains(v.Creature)).ToArray())
            { creatures.Remove(removed); removed.QueueFree(); }
            foreach (var created in Encounter.Creatures.Where(
                c => !creatures.Any(v => v.Creature == c)))
            {
                var visual = new CreatureVisual(created);
                creatures.Add(visual); AddChild(visual);
                visual.Refresh(DungeonGeometry.WorldPosition(State.Position));
            }
        }
        // The trial preview visual is created once and is not recreated while the field holds it.
        if (trialPreview is null && GameSession.World?.TrialPreviewCreature is { } hidden)
        {
            trialPreview = new(hidden); AddChild(trialPreview);
            trialPreview.Refresh(DungeonGeometry.WorldPosition(State.Position));
        }
        // The treasure is taken only when the panel is not already open. Inventory and spells
        // close first so they do not stay open under the treasure panel.
        if (SpecialTreasure is not null && !SpecialTreasure.IsOpen
            && Encounter.TakeSpecialTreasure() is { } treasure)
        {
            inventory.Close(); Spells.Close();
            SpecialTreasure.Show(treasure);
        }
        // Markers are compared against the ground loot: a non-empty pile without a marker gets
        // one, and an empty pile with a marker has it removed and freed.
        foreach (var (position, pile) in Encounter.GroundLoot)
        {
            if (!pile.IsEmpty && !lootMarkers.ContainsKey(position))
            {
                var marker = GroundLootVisual.Create(position);
                lootMarkers[position] = marker; AddChild(marker);
            }
            else if (pile.IsEmpty && lootMarkers.Remove(position, out var marker)) marker.QueueFree();
        }
    }
}
