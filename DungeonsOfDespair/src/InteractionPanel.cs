/*
 * A modal Godot panel that shows whichever service, story scene or trial belongs to the world site
 * the player is using. Show stores the site and calls Refresh. Refresh releases any pending
 * confirmation, clears the body, redraws the status line and then picks a builder by the site's
 * Id. Most actions take two steps: a Prepare call returns a quote whose token or Id is kept in a
 * field, and a Confirm button spends and clears it. Cancel drops every such token when the panel
 * is rebuilt or closed. After state changes the panel raises ContentsChanged, and trials,
 * elevators and the royal passage switch to the dungeon scene.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using DungeonsOfDespair.GameLogic;
using DungeonsOfDespair.GameLogic.Online;
using Godot;
using Vector2 = Godot.Vector2;

namespace DungeonsOfDespair;

public partial class InteractionPanel : CanvasLayer
{
    /// <summary>
    /// The selected merchant tab survives Refresh calls while merchantId matches the open site;
    /// ShowMerchantTabs resets it to the first tab when another site is opened.
    /// </summary>
    private string merchantTab = "";
    private string merchantId = "";

    /// <summary>
    /// These control fields are assigned in _Ready; anything that reads them before _Ready has run
    /// would hit null.
    /// </summary>
    private Control overlay = null!;
    private Label title = null!, balances = null!, message = null!;
    private VBoxContainer body = null!;
    private WorldInteraction? site;
    /// <summary>
    /// Id of the pending economy quote; 0 means none. Cancel passes a non-zero value to
    /// Economy.Cancel and then zeroes it.
    /// </summary>
    private long confirmation;
    /// <summary>
    /// World-side confirmation tokens, where Guid.Empty means nothing is pending. trialToken is
    /// shared by the Wizard Knight trial and the Great Sorcerer trial, since only one of them can
    /// be on screen at a time.
    /// </summary>
    private Guid elevatorConfirmation;
    private Guid trialToken;
    private Guid bladeToken;
    private Guid diceToken;
    /// <summary>
    /// Shows Heather's dialogue with two choices. "Help her" asks the world for a payment quote
    /// and, if it is valid, swaps the body for a confirm-or-back screen. Both the confirm path and
    /// the refuse path end in HeatherResult.
    /// </summary>
    private void ShowHeather()
    {
        HeatherRig.Dialogue(GetTree());
        var world = GameSession.World!;
        body.AddChild(Text(world.MeetHeather(), 18));
        AddButton(body, "HeatherGive", "Help her…", () =>
        {
            // If the quote is invalid, only the message line changes and the original choices stay
            // on screen.
            var quote = world.PrepareHeatherPayment();
            if (!quote.Valid) { message.Text = quote.Message; return; }
            Clear();
            body.AddChild(Text(quote.Message, 20));
            // The token is captured in the closure rather than stored in a field. A pending
            // payment is still released by CancelHeatherPayment in Cancel whenever the panel
            // refreshes or closes.
            AddButton(body, "HeatherConfirmPayment", "Give her the coins", () => HeatherResult(world.ConfirmHeatherPayment(quote.Token)));
            AddButton(body, "HeatherCancelPayment", "Let me think", Refresh);
        });
        AddButton(body, "HeatherRefuse", "Leave her behind", () => HeatherResult(world.RefuseHeather()));
    }

    /// <summary>
    /// If the decision left Heather hostile, the result stays on screen with a button that only
    /// closes the panel, so the fight can begin outside. Otherwise the site is rebuilt. The message
    /// line is set after Refresh so that the rebuild does not overwrite it.
    /// </summary>
    private void HeatherResult(EconomyResult result)
    {
        if (GameSession.World!.HeatherHostile)
        {
            Clear(); Balance();
            body.AddChild(Text(result.Message, 21));
            AddButton(body, "HeatherBattle", "Face Heather", Close);
        }
        else Refresh();
        GameAudio.Instance?.PlayEffect(result.Success ? "confirm" : "error");
        message.Text = result.Success ? "Decision recorded." : result.Message;
        ContentsChanged?.Invoke();
    }


    /// <summary>
    /// Open state is simply the overlay's visibility; nothing else tracks it.
    /// </summary>
    public bool IsOpen => overlay.Visible;
    public event Action? ContentsChanged;
    /// <summary>
    /// Null when there is no world or the world has no economy. Refresh then shows only the site
    /// description for every site id not matched before that check.
    /// </summary>
    private SurfaceEconomy? Economy => GameSession.World?.Economy;

    /// <summary>
    /// Builds the layout once: a card holding the title, the balance line, a vertical scroll area
    /// for the body, the message line and a close button. The overlay starts hidden. Layer 7 places
    /// the panel above canvas layers with lower numbers.
    /// </summary>
    public override void _Ready()
    {
        Layer = 7;
        overlay = new Control();
        AddChild(overlay);
        var card = MenuUi.Card(overlay, new Vector2(1040, 650));
        title = Text("", 25);
        card.AddChild(title);
        balances = Text("", 15);
        card.AddChild(balances);
        // Horizontal scrolling is disabled so that long labels wrap through the WordSmart autowrap
        // set in Text instead of widening the body.
        var scroll = new ScrollContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        card.AddChild(scroll);
        body = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        body.AddThemeConstantOverride("separation", 12);
        scroll.AddChild(body);
        message = Text("", 16); message.Name = "ServiceMessage";
        card.AddChild(message);
        var close = MenuUi.Button("CloseService", "Return to exploration · Esc");
        close.FocusMode = Control.FocusModeEnum.All;
        close.Pressed += Close;
        card.AddChild(close);
        overlay.Hide();
    }
    /// <summary>
    /// The default message is set before Refresh because Refresh does not reset the message line;
    /// individual builders may replace it afterwards.
    /// </summary>
    public void Show(WorldInteraction interaction)
    {
        site = interaction;
        message.Text = site.Id == "library" ? "Encyclopedia access is free. Books and scrolls require confirmed payment." : "Choose a service. Every transaction requires confirmation.";
        Refresh();
        overlay.Show();
    }
    /// <summary>
    /// Cancelling before hiding means no prepared quote or token outlives the visible panel.
    /// </summary>
    public void Close() { Cancel(); overlay.Hide(); }
    public override void _Input(InputEvent @event)
    {
        // Reacts only to a fresh Escape press, not to key repeat, and only while open. The event
        // is marked handled so other _Input handlers do not also act on it.
        if (IsOpen && @event is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape }) { Close(); GetViewport().SetInputAsHandled(); }
    }

    /// <summary>
    /// Releases every kind of pending confirmation, whichever screen created it, because the panel
    /// has no record of which one is active. The world calls are null-conditional for the case
    /// where there is no world. The fields are reset so that stale Confirm buttons find nothing to
    /// spend.
    /// </summary>
    private void Cancel()
    {
        GameSession.World?.CancelHeatherPayment();
        GameSession.World?.CancelResidence();
        GameSession.World?.CancelIvoryDice();
        diceToken = Guid.Empty;
        GameSession.World?.CancelTrialConfirmation();
        GameSession.World?.CancelEternalBlade();
        trialToken = bladeToken = Guid.Empty;
        GameSession.World?.CancelElevator();
        elevatorConfirmation = Guid.Empty;
        if (confirmation != 0) Economy?.Cancel(confirmation);
        confirmation = 0;
    }
    /// <summary>
    /// Each child is detached immediately and then queued for freeing. Controls added to body in
    /// the same frame therefore never sit beside old ones that are still waiting to be deleted.
    /// </summary>
    private void Clear() { foreach (Node child in body.GetChildren(false)) { body.RemoveChild(child); child.QueueFree(); } }
    /// <summary>
    /// Composes the status line from the per-denomination coin balances plus total coin value,
    /// carried weight against capacity, HP and MP. " · OVERWEIGHT" is appended only when the player
    /// is overencumbered.
    /// </summary>
    private void Balance()
    {
        var player = GameSession.Current.Player;
        balances.Text = SurfaceEconomy.Describe(CoinTransactions.Balances(player.Inventory)) + $"\nCoin value: {player.Inventory.CoinValueLead} lead · Weight {player.Inventory.WeightGrams}/{player.CarryingCapacityGrams} g · HP {player.CurrentHitpoints}/{player.MaximumHitpoints} · MP {player.CurrentMagicPoints}/{player.MaximumMagicPoints}" + (player.IsOverencumbered ? " · OVERWEIGHT" : "");
    }
    /// <summary>
    /// Cancel runs before Clear so pending tokens are released before their buttons disappear. Site
    /// ids that do not need the economy are tested first, so story and trial sites still work when
    /// Economy is null. Only after that null check are elevators, merchants and the service switch
    /// reached.
    /// </summary>
    private void Refresh()
    {
        Cancel();
        Clear(); Balance();
        title.Text = site!.Title;
        // The prefix is 13 characters long, and ShowHallBoard parses what follows as the ranking
        // list index; for example, "hall-display-2" selects list 2.
        if (site.Id.StartsWith("hall-display-", StringComparison.Ordinal))
        {
            ShowHallBoard();
        }
        else if (site.Id.StartsWith("royal-", StringComparison.Ordinal))
        {
            ShowRoyalStory();
        }
        else if (site.Id is "prison-warrior" or "prison-hatch" or "heather-apology")
        {
            ShowPrisonStory();
        }
        else if (site.Id == "deep-nether-heather")
        {
            ShowHeather();
        }
        else if (site.Id.StartsWith("residence-", StringComparison.Ordinal))
        {
            ShowResidence();
        }
        else if (site.Id == "wizard-knight")
    {
        ShowKnight();
    }
    else if (site.Id == "great-sorcerer")
    {
        ShowSorcerer();
    }
    else if (site.Id == "sorcerer-trial")
    {
        body.AddChild(Text(GameSession.World!.SorcererStatus, 20));
        body.AddChild(Text("Turn to face an opponent, then attack. Combat cannot be left or saved. Defeat safely restores your pre-trial state.", 17));
    }
    else if (site.Id == "wizard-trial")
    {
        ShowTrial();
    }
    else if (site.Id is "sanctuary-challenge" or "sanctuary-exit")
    {
        body.AddChild(Text(site.Description, 17));
        message.Text = "Speak to the Wizard Knight · F5 offers the Level 34 expansion for older worlds";
    }        else if (Economy is null) body.AddChild(Text(site.Description, 17));
        else if (site.Id.StartsWith("elevator-", StringComparison.Ordinal)) ShowElevator();
        else if (site.Id == "citadel-shop" || IvoryBazaar.Service(site.Id) is "smith" or "library" or "healer" or "exchange") ShowMerchantTabs();
        else switch (IvoryBazaar.Service(site.Id))
        {
            // The prices computed here are for the labels only. The amount actually charged comes
            // from Economy.Prepare when Quote is called.
            case var station when station.StartsWith("healing-station-", StringComparison.Ordinal):
                var rules = Economy.Rules;
                var healingMultiplier = GameSession.World!.DungeonFeatures.Rules.HealingMultiplier(GameSession.World.CurrentFloor);
                // The unit cost is lead per HP times the floor's healing multiplier, computed as a
                // BigInteger. For example, 10 lead per HP with a multiplier of 2 gives 20; with 30
                // HP missing and a partial cap of 25, the partial button shows min(30, 25) × 20 =
                // 500 lead.
                var healingUnit = (BigInteger)rules.LeadPerHitpoint * healingMultiplier;
                var missingHitpoints = GameSession.Current.Player.MaximumHitpoints - GameSession.Current.Player.CurrentHitpoints;
                body.AddChild(Text($"HEALTH • MAGIC • COIN EXCHANGE • CURE AFFLICTIONS\nMissing HP: {missingHitpoints} · base {healingUnit} lead per HP · full healing adds 10% per character level after level 1\nSafe use only: no creature within detection/disengagement range and no active pursuit or search. No turns or spell duration pass. "));
                // Station requests carry no item id, an empty amount and a quantity of 1; the
                // action alone tells the economy what to price.
                AddButton(body, "StationHealPartial", $"Heal up to {rules.PartialHealHitpoints} HP · {Math.Min(missingHitpoints, rules.PartialHealHitpoints) * healingUnit} lead…", () => Quote(new EconomyRequest(EconomyAction.StationHeal, null, Denomination.Copper, Denomination.Lead, default, 1)));
                AddButton(body, "StationHealFull", $"Heal all {missingHitpoints} missing HP · {rules.FullHealingPrice(missingHitpoints, GameSession.Current.Player.CharacterLevel, GameSession.World.DungeonFeatures.Rules.HealingMultiplier(GameSession.World.CurrentFloor))} lead…", () => Quote(new EconomyRequest(EconomyAction.StationHealFull, null, Denomination.Copper, Denomination.Lead, default, 1)));
                var player = GameSession.Current.Player;
                var missingMagic = player.MaximumMagicPoints - player.CurrentMagicPoints;
                var magicPrice = rules.StationMagicUnitPrice(GameSession.World.DungeonFeatures.Rules.HealingMultiplier(GameSession.World.CurrentFloor));
                body.AddChild(Text($"MAGIC · Missing MP: {missingMagic} · {magicPrice} lead per MP", 17));
                AddButton(body, "StationMagicPartial", $"Restore affordable MP (up to {rules.PartialHealHitpoints})…", () => Quote(new EconomyRequest(EconomyAction.StationMagic, null, Denomination.Copper, Denomination.Lead, default, 1)));
                AddButton(body, "StationMagicFull", $"Restore all {missingMagic} MP · {(BigInteger)missingMagic * magicPrice} lead…", () => Quote(new EconomyRequest(EconomyAction.StationMagicFull, null, Denomination.Copper, Denomination.Lead, default, 1)));
                AddButton(body, "StationConsolidate", "COIN EXCHANGE · consolidate carried coins free · preview…", () => Quote(new EconomyRequest(EconomyAction.Consolidate, null, Denomination.Copper, Denomination.Lead, default, 1)));
                body.AddChild(Text("CURE AFFLICTIONS · " + player.AfflictionSummary, 17));
                // Each current affliction gets its own cure button, and its Kind is sent as the
                // request's id string.
                foreach (var condition in player.Afflictions)
                    AddButton(body, "StationCure_" + condition.Kind, $"Cure {condition.Kind} · 750 lead…", () => Quote(new EconomyRequest(EconomyAction.Cure, condition.Kind.ToString(), Denomination.Copper, Denomination.Lead, default, 1)));
                AddButton(body, "StationCureAll", "Cure all current afflictions · 2,000 lead…", () => Quote(new EconomyRequest(EconomyAction.CureAll, null, Denomination.Copper, Denomination.Lead, default, 1)));
                break;
            // Restoration contracts unlock in stages. Electrical is offered until it is bought.
            // Structural needs the electrical work on levels 2–32 to be completed. Abyss needs
            // floor 98 and rehabilitation needs floor 65 to exist in Floors. Each test uses "!=
            // true", so a null Restoration counts as not purchased.
            case "restoration-base" or "restoration-worker":
                var restoration = GameSession.World!;
                body.AddChild(Text(restoration.RestorationDialogue, 18));
                if (restoration.Restoration?.ElectricalPurchased != true)
                    AddButton(body, "RestoreElectrical", "Review electrical contract · 5,000 copper total…", () => Quote(new EconomyRequest(EconomyAction.RestoreElectrical, null, Denomination.Copper, Denomination.Lead, default, 1)));
                if (restoration.ElectricalRestorationLevels2To32Completed && restoration.Restoration?.StructuralPurchased != true)
                    AddButton(body, "RestoreStructural", "Review structural contract · 10,000 copper total…", () => Quote(new EconomyRequest(EconomyAction.RestoreStructural, null, Denomination.Copper, Denomination.Lead, default, 1)));
                if (restoration.Floors.ContainsKey(98) && restoration.Restoration?.AbyssPurchased != true)
                    AddButton(body, "RestoreAbyss", "Review Levels 68–98 rehabilitation · 50,000 copper total…", () => Quote(new EconomyRequest(EconomyAction.RestoreAbyss, null, Denomination.Copper, Denomination.Lead, default, 1)));
                if (restoration.Floors.ContainsKey(65) && restoration.Restoration?.RehabilitationPurchased != true)
                    AddButton(body, "RestoreRehabilitation", "Review complete rehabilitation · 30,000 copper total…", () => Quote(new EconomyRequest(EconomyAction.RestoreRehabilitation, null, Denomination.Copper, Denomination.Lead, default, 1)));
                break;
            case "games":
                ShowDice();
                break;
            case "guild" or "future":
                body.AddChild(Text(site.Description, 20));
                message.Text = "Informational only · no transaction";
                break;
        }
    }    private void TrialScene(WorldSession world)
    {
        SaveCoordinator.PendingArrivalSave = false;
        GameSession.Begin(world.TrialReplacement ?? world);
        GetTree().ChangeSceneToFile("res://Scenes/Dungeon.tscn");
    }
    /// <summary>
    /// The gesture and the offered action both depend on TrialCompleted. Before completion the
    /// Knight offers the trial; afterwards he offers the Eternal Blade, unless it has already been
    /// bought. Dialogue lines are split on newlines and blank lines are dropped.
    /// </summary>
    private void ShowKnight()
    {
        var world = GameSession.World!;
        StoryNpcRig.Dialogue(GetTree(), "wizard-knight", world.TrialCompleted ? StoryGesture.Welcome : StoryGesture.Bow);
        foreach (var response in world.WizardKnightDialogue().Split('\n', StringSplitOptions.RemoveEmptyEntries))
            body.AddChild(Text(response, 18));
        message.Text = "No action occurs until you review and confirm.";
        if (world.TrialCompleted)
        {
            // Once the blade is bought, only the dialogue remains.
            if (world.BladePurchased) return;
            AddButton(body, "ReviewEternalBlade", "Review Eternal Blade purchase…", () =>
            {
                var proposal = world.PrepareEternalBlade();
                if (!proposal.Valid) { message.Text = proposal.Message; return; }
                bladeToken = proposal.Token;
                Clear();
                body.AddChild(Text(proposal.Message, 19));
                // The token is cleared before Refresh, and the result message is written after it
                // so that the rebuilt screen shows the outcome.
                AddButton(body, "ConfirmEternalBlade", "Confirm purchase", () => { var result = world.ConfirmEternalBlade(bladeToken); bladeToken = Guid.Empty; Refresh(); message.Text = result.Message; ContentsChanged?.Invoke(); });
                AddButton(body, "CancelEternalBlade", "Not now", Refresh);
            });
        }
        else AddButton(body, "ReviewWizardTrial", "Review the trial…", () =>
        {
            var proposal = world.PrepareTrial();
            // A failed qualification message longer than 300 characters is replaced by a short
            // note pointing back to the per-floor rows already shown in the dialogue.
            if (!proposal.Valid) { message.Text = proposal.Message.Length > 300 ? "Qualification incomplete. Review the floor rows above." : proposal.Message; return; }
            trialToken = proposal.Token;
            Clear();
            body.AddChild(Text(proposal.Message, 19));
            AddButton(body, "ConfirmWizardTrial", "I accept · begin the trial", () =>
            {
                // Returns the world to play the trial in, or null when the token was not accepted.
                // In the null case nothing has changed and the Knight screen is rebuilt.
                var trialWorld = world.ConfirmTrial(trialToken, SaveCoordinator.Catalog);
                trialToken = Guid.Empty;
                if (trialWorld is null) { Refresh(); message.Text = "Confirmation expired; nothing changed."; return; }
                TrialScene(trialWorld);
            });
            AddButton(body, "CancelWizardTrial", "Cancel · keep preparing", Refresh);
        });
    }
    /// <summary>
    /// Before the trial, the Sorcerer offers a review-and-confirm flow like the Knight's. After
    /// completion, the merchant tabs are built below the dialogue, followed by one line for each
    /// ring already bought.
    /// </summary>
    private void ShowSorcerer()
    {
        var world = GameSession.World!;
        StoryNpcRig.Dialogue(GetTree(), "great-sorcerer", world.SorcererCompleted ? StoryGesture.Rings : StoryGesture.Bow);
        body.AddChild(Text(world.SorcererDialogue(), 18));
        if (world.SorcererCompleted)
        {
            ShowMerchantTabs();
            foreach (var ringId in world.PurchasedSorcererRings)
                body.AddChild(Text(RingCatalog.Definitions[ringId].Name + " · already purchased", 17));
        }
        else AddButton(body, "ReviewSorcererTrial", "Review the Great Sorcerer's Trial…", () =>
        {
            var proposal = world.PrepareSorcererTrial();
            // Every invalid proposal shows the same fixed text, unlike the Knight flow, which can
            // show the proposal's own message.
            if (!proposal.Valid) { message.Text = "Qualification incomplete. Review the requirements above."; return; }
            StoryNpcRig.Dialogue(GetTree(), "great-sorcerer", StoryGesture.Initiation);
            Clear();
            trialToken = proposal.Token;
            body.AddChild(Text(proposal.Message, 18));
            AddButton(body, "ConfirmSorcererTrial", "I accept · begin combat", () =>
            {
                var trialWorld = world.ConfirmSorcererTrial(trialToken, SaveCoordinator.Catalog);
                trialToken = Guid.Empty;
                if (trialWorld is null) { Refresh(); message.Text = "Confirmation expired; nothing changed."; return; }
                TrialScene(trialWorld);
            });
            AddButton(body, "CancelSorcererTrial", "Cancel · keep preparing", Refresh);
        });
    }
    /// <summary>
    /// Shows progress through the nine-stage trial, named by the species at the current stage
    /// index.
    /// </summary>
    private void ShowTrial()
    {
        var world = GameSession.World!;
        body.AddChild(Text($"Trial · {world.TrialVictories}/9 defeated · {WizardTrial.Species[world.TrialStage].Name}", 22));
if (world.CanOpenTrialGate) body.AddChild(Text("Close this panel and press E to open the gate."));
            body.AddChild(Text("Physical combat only · No consumables or saving. Returning through an opened gate leads to the next chamber; all nine are required."));
            // The gate opens only when no creature in the current chamber is alive; an empty
            // creature list also counts as cleared.
            if (world.Current.Creatures.All(c => !c.IsAlive))
            {
                body.AddChild(Text($"Gate ready. Walk east to ({world.TrialGate.X},{world.TrialGate.Y}), then press E to continue."));
                // Stage 8 is the last of nine zero-based stages, so its button completes the
                // trial. The scene reloads only if AdvanceTrial reports success.
                if (world.CanAdvanceTrial) AddButton(body, "NextTrialChamber", world.TrialStage == 8 ? "Complete trial · return to Wizard Knight" : "Enter next chamber", () => { if (world.AdvanceTrial()) TrialScene(world); });
            }
            else body.AddChild(Text("Defeat this opponent before the next chamber opens."));
            AddButton(body, "AbandonTrial", "Abandon attempt…", () =>
            {
                Clear();
                body.AddChild(Text("Abandon this trial and restore your exact pre-trial resources at the sanctuary entrance? No save will be written."));
                // After abandoning, the same TrialScene path reloads the dungeon, using the
                // world's TrialReplacement if one is set.
                AddButton(body, "ConfirmAbandonTrial", "Confirm abandonment", () => { world.AbandonTrial(); TrialScene(world); });
                AddButton(body, "CancelAbandonTrial", "Continue trial", Refresh);
            });
            message.Text = "Trial active · God Mode, ring and spell effects suspended";
    }    private void ShowDice()
    {
        var rules = IvoryDiceRules.Default;
        body.AddChild(Text("Ivory Dice · optional fictional-coin game", 22));
        // Under 7 covers sums 2–6, which is 1+2+3+4+5 = 15 of 36 outcomes; at 2× the expected
        // return is 30/36. Exactly 7 is 6/36 at 5×, which is also 30/36. The house edge on every
        // bet is therefore 6/36 ≈ 16.67%.
        body.AddChild(Text($"Two fair six-sided dice. Stake {rules.MinimumStake}–{rules.MaximumStake} lead-equivalent.\nUnder 7 (2–6) or Over 7 (8–12): 15/36 chance (41.67%), 2× total payout.\nExactly 7: 6/36 chance (16.67%), 5× total payout.\nPayouts include the original stake. House advantage: 16.67% on every bet. No real money, cash-out or prizes."));
        var choice = new OptionButton { Name = "DiceBet" };
        // Items are added in enum order, and the review step casts the selected index back to
        // IvoryBet, which assumes the enum values match the item positions.
        foreach (IvoryBet bet in Enum.GetValues<IvoryBet>()) choice.AddItem(IvoryDice.Name(bet));
        body.AddChild(choice);
        body.AddChild(Text("Wager in lead-equivalent"));
        var stake = new LineEdit { Name = "DiceStake", Text = rules.MinimumStake.ToString(), PlaceholderText = "Whole number of lead-equivalent" };
        body.AddChild(stake);
        AddButton(body, "ReviewDice", "Review wager…", () =>
        {
            // Any earlier pending wager or quote is released before a new one is prepared.
            Cancel();
            // NumberStyles.None accepts digits only, so signs, spaces and separators such as
            // "1,000" fail to parse. Zero parses and is left to PrepareIvoryDice to judge.
            if (!BigInteger.TryParse(stake.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var amount))
            { message.Text = "Enter a positive whole amount. Nothing rolled."; return; }
            var quote = GameSession.World!.PrepareIvoryDice((IvoryBet)choice.Selected, amount);
            if (!quote.Valid) { message.Text = quote.Message; return; }
            diceToken = quote.Token;
            Clear();
            body.AddChild(Text(quote.Message, 18));
            AddButton(body, "ConfirmDice", "Confirm wager and roll once", () =>
            {
                // The token is copied and cleared before the world call, so a second press, or a
                // Cancel triggered by the following Refresh, cannot spend it again.
                if (diceToken == Guid.Empty) return;
                var token = diceToken;
                diceToken = Guid.Empty;
                var result = GameSession.World!.ConfirmIvoryDice(token);
                Clear(); Balance();
                body.AddChild(Text(result.Message, 21));
                message.Text = result.Success ? "Wager resolved. Returning here does not repeat it." : "Nothing wagered.";
                AddButton(body, "DiceBack", "Back to Hall of Games", Refresh);
                ContentsChanged?.Invoke();
            });
            AddButton(body, "CancelDice", "Cancel · keep coins", Refresh);
        });
        message.Text = "Nothing is rolled until you confirm.";
    }
    /// <summary>
    /// Lists one fare-labelled button for each visited elevator destination. A chosen destination
    /// goes through a quote and a confirm screen before the dungeon scene reloads.
    /// </summary>
    private void ShowElevator()
    {
        var world = GameSession.World!;
        body.AddChild(Text("Select a previously visited floor. Fare is confirmed before departure. Malfunctions can only carry you deeper than your selection.", 18));
        foreach (var destination in world.ElevatorDestinations)
            AddButton(body, "ElevatorTo_" + destination, $"Level {destination} · {world.Elevators.Rules.Fare(world.CurrentFloor, destination)} lead…", () =>
            {
                Cancel();
                var quote = world.PrepareElevator(destination);
                if (!quote.Valid) { message.Text = quote.Message; return; }
                elevatorConfirmation = quote.Token;
                Clear();
                body.AddChild(Text(quote.Message, 19));
                AddButton(body, "ConfirmElevator", "Confirm departure", () =>
                {
                    var token = elevatorConfirmation;
                    elevatorConfirmation = Guid.Empty;
                    var result = world.ConfirmElevator(token);
                    // On failure the message is set before Refresh; Refresh leaves the message
                    // line alone, so the reason stays visible.
                    if (!result.Success) { message.Text = result.Message; Refresh(); return; }
                    // An arrival save is requested only when a save slot is active.
                    if (SaveCoordinator.Slot is not null) SaveCoordinator.PendingArrivalSave = true;
                    GetTree().ChangeSceneToFile("res://Scenes/Dungeon.tscn");
                });
                AddButton(body, "CancelElevator", "Cancel", Refresh);
            });
        if (world.ElevatorDestinations.Count == 0) body.AddChild(Text("No other visited elevator floors yet. Explore using ladders or transportation magic first."));
    }
    /// <summary>
    /// Lists carried stacks whose consumable effect teaches a spell and that have a purchase price,
    /// offering half that price for one copy. A sale goes through Quote like any other transaction.
    /// </summary>
    private void ShowBooksForSale()
    {
        Cancel(); Clear(); Balance();
        body.AddChild(Text("Sell Books · learned spells are retained", 22));
        foreach (var stack in GameSession.Current.Player.Inventory.Stacks.Where(s => ConsumableCatalog.Definitions.TryGetValue(s.Definition.Id, out var definition) && definition.Effect == ConsumableEffect.LearnSpell))
            if (Economy!.Rules.PurchasePrices.TryGetValue(stack.Definition.Id, out var price))
            {
                body.AddChild(Text($"{stack.Definition.Name} · owned {stack.Quantity} · receive {price / 2} lead for ONE copy"));
                AddButton(body, "SellBook_" + stack.Definition.Id, "Review sale of one copy…", () => Quote(new EconomyRequest(EconomyAction.SellBook, stack.Definition.Id, Denomination.Copper, Denomination.Lead, default, 1)));
            }
        AddButton(body, "LibraryBack", "Back to library", Refresh);
    }
    /// <summary>
    /// Adds a price label, a quantity spinner and a review button for one offer. Exclusive sorcerer
    /// rings are capped at a quantity of 1; everything else allows 1–100.
    /// </summary>
    private void AddPurchase(Node parent, string id, BigInteger unitPrice)
    {
        var controls = new HFlowContainer { Name = "PurchaseControls_" + id, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        parent.AddChild(controls);
        controls.AddThemeConstantOverride("h_separation", 16);
        controls.AddThemeConstantOverride("v_separation", 8);
        var price = Text($"Unit: {unitPrice} lead · Total: {unitPrice} lead", 17);
        price.Name = "PurchasePrice_" + id;
        price.AutowrapMode = TextServer.AutowrapMode.Off;
        controls.AddChild(price);
        var row = new HBoxContainer();
        controls.AddChild(row);
        var label = Text("Quantity", 17);
        label.AutowrapMode = TextServer.AutowrapMode.Off;
        row.AddChild(label);
        var quantity = new SpinBox
        {
            Name = "PurchaseQuantity_" + id,
            MinValue = 1,
            MaxValue = SorcererRings.IsExclusive(id) ? 1 : 100,
            Step = 1,
            Value = 1,
            CustomMinimumSize = new Vector2(95, 44)
        };
        row.AddChild(quantity);
        // The total is recomputed on every spinner change; for example, a unit price of 120 at
        // quantity 3 shows "Total: 360 lead".
        quantity.ValueChanged += value => price.Text = $"Unit: {unitPrice} lead · Total: {unitPrice * (int)value} lead";
        AddButton(controls, "Buy_" + id, "Review purchase…", () => Quote(new EconomyRequest(EconomyAction.Buy, id, Denomination.Copper, Denomination.Lead, default, (int)quantity.Value)));
    }
    /// <summary>
    /// Shared two-step flow for every economy action. An invalid quote plays the error sound, shows
    /// its description and leaves the current screen as it was. A valid one stores its Id and swaps
    /// the body for a confirm screen that has cancel and confirm buttons.
    /// </summary>
    private void Quote(EconomyRequest request)
    {
        Cancel();
        var quote = Economy!.Prepare(request);
        if (!quote.Valid) { GameAudio.Instance?.PlayEffect("error"); message.Text = quote.Description; return; }
        confirmation = quote.Id;
        message.Text = "Review the amounts below. Nothing changes until you confirm.";
        Clear(); body.AddChild(Text("Confirm transaction", 23));
        body.AddChild(Text(quote.Description, 18));
        AddButton(body, "ConfirmTransaction", "Confirm once", () =>
        {
            // The confirmation Id is copied and zeroed before Confirm, so double presses and the
            // Cancel in a later Refresh cannot act on a quote that has already been spent.
            if (confirmation == 0) return;
            var id = confirmation; confirmation = 0;
            var result = Economy!.Confirm(id);
            GameAudio.Instance?.PlayEffect(result.Success ? "coins" : "error");
            // Successful item and gem sales go straight back to the rebuilt service list. A sale
            // quote carries a negative Price, so it is negated for display; for example, a Price
            // of -450 reads "received 450 lead".
            if (result.Success && request.Action is EconomyAction.SellItem or EconomyAction.SellGem)
            { Refresh(); message.Text = $"Sale completed · received {-quote.Price} lead. Inventory and balance updated."; ContentsChanged?.Invoke(); }
            else
            {
                // All other outcomes, including failed sales, leave the result on its own screen
                // with a button back to the service.
                Clear(); Balance(); body.AddChild(Text(result.Message, 18));
                message.Text = result.Success ? "Transaction completed." : "Transaction rejected; nothing changed.";
                AddButton(body, "ServiceBack", "Back to service", Refresh);
                ContentsChanged?.Invoke();
            }
        });
        AddButton(body, "CancelTransaction", "Cancel", Refresh);
    }
    /// <summary>
    /// Wraps MenuUi.Text with word-smart autowrap so that long descriptions fit the fixed-width
    /// card.
    /// </summary>
    private static Label Text(string value, int size = 17)
    {
        var label = MenuUi.Text(value, size);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        return label;
    }
    /// <summary>
    /// Every button the panel adds can take keyboard focus, so the panel can be used without a
    /// mouse.
    /// </summary>
    private static void AddButton(Node parent, string name, string caption, Action action)
    {
        var button = MenuUi.Button(name, caption);
        button.FocusMode = Control.FocusModeEnum.All;
        button.Pressed += action;
        parent.AddChild(button);
    }

    /// <summary>
    /// Shows one ranking list from the Hall of Fame service; the index comes from the site id
    /// suffix, for example "hall-display-0" gives 0. The method is async void, so it returns to
    /// Refresh at its first await while loading continues.
    /// </summary>
    private async void ShowHallBoard()
    {
        int index = int.Parse(site!.Id[13..]);
        balances.Text = "Dungeons of Despair Hall of Fame · Players who completed Level 100 · PUBLIC RANKINGS";
        message.Text = "Read-only rankings. Client-reported statistics are not independently tamper-proof.";
        var list = Text("Retrieving rankings…", 19);
        list.Name = "HallTop10";
        body.AddChild(list);
        var refresh = MenuUi.Button("RefreshHall", "Refresh rankings");
        body.AddChild(refresh);
        // The refresh button is disabled while a fetch is running, which prevents overlapping
        // loads from this screen.
        async Task Load(bool manual)
        {
            refresh.Disabled = true;
            list.Text = "Retrieving rankings…";
            var result = await HallNetwork.Fetch(manual);
            // After the await, the label may have been freed by a Clear, or left the tree when the
            // panel was rebuilt or the scene changed. The update is skipped in that case.
            if (!GodotObject.IsInstanceValid(list) || !list.IsInsideTree()) return;
            // A null Data means no result was retrieved, which is shown as offline; an empty row
            // list means the service has no completions yet.
            var rows = result.Data?.Lists[index].Rows;
            list.Text = rows is null ? "Rankings unavailable offline." : rows.Count == 0 ? "No approved completions yet." :
                string.Join("\n\n", rows.Select(r => $"{r.Rank}. {r.Name} — {HallWire.FormatValue(index, r.Value)}" + (index == 2 ? " · Original donations: " + r.Donations + " lead" : "") + $" · Completed {r.CompletedUtc:yyyy-MM-dd}"));
            // The status and retrieval time ("u" format, or "Never") are appended under the rows
            // in every case.
            list.Text += "\n\n" + result.Status + "\nRetrieved: " + (result.RetrievedUtc?.ToString("u") ?? "Never");
            refresh.Text = result.Data is null ? "Retry rankings" : "Refresh rankings";
            refresh.Disabled = false;
        }
        // A button press passes manual = true, while the automatic first load passes false.
        refresh.Pressed += async () => await Load(true);
        await Load(false);
    }

/// <summary>
/// Builds the tab bar and the offers for the current tab. Picking another tab stores its name and
/// calls Refresh, which rebuilds the whole screen with the new tab selected.
/// </summary>
private void ShowMerchantTabs()
    {
        var economy = Economy!;
        var tabs = MerchantTabs.For(economy).ToList();
        if (site!.Id == "library") tabs.Add("Services");
        if (tabs.Count == 0) { body.AddChild(Text("All exclusive rings have been purchased.")); return; }
        if (merchantId != site.Id) { merchantTab = ""; merchantId = site.Id; }
        // A tab that is no longer offered, or the empty name after a reset, falls back to the
        // first available tab.
        if (!tabs.Contains(merchantTab)) merchantTab = tabs.FirstOrDefault() ?? "Rings";
        var bar = new TabBar { Name = "MerchantTabs", ScrollingEnabled = true, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        body.AddChild(bar);
        foreach (var name in tabs) bar.AddTab(name);
        // Math.Max keeps the index at 0 if the stored tab is not found.
        bar.CurrentTab = Math.Max(0, tabs.IndexOf(merchantTab));
        bar.TabChanged += index =>
        {
            merchantTab = tabs[(int)index];
            Refresh();
        };
        // Only priced items the economy can offer whose category matches the selected tab are
        // listed.
        foreach (var pair in economy.PurchasePrices.Where(p => economy.CanOffer(p.Key) && MerchantTabs.Category(p.Key) == merchantTab))
        {
            // Consumables show their description. Equipment shows ring properties, a weapon's
            // damage range or, for other kinds, defense.
            if (ConsumableCatalog.Definitions.TryGetValue(pair.Key, out var c)) body.AddChild(Text(c.Item.Name + " · " + c.Description));
            else { var e = EquipmentCatalog.Definitions[pair.Key]; body.AddChild(Text(e.Name + " · " + (e.Kind is EquipmentKind.Ring ? e.MagicalProperties : e.Kind is EquipmentKind.Weapon ? $"Damage {e.MinimumDamage}–{e.MaximumDamage}" : $"Defense {e.Defense}"))); }
            AddPurchase(body, pair.Key, pair.Value);
        }
        if (merchantTab == "Sell")
        {
            var eligible = economy.SaleInventory;
            // The "nothing to sell" note appears only where item sales are allowed at all.
            if (economy.CanUse(EconomyAction.SellItem) && eligible.Count == 0)
            {
                var empty = Text("No eligible weapons, armor or tradable rings to sell.");
                empty.Name = "EmptyEquipmentSales";
                body.AddChild(empty);
            }
            foreach (var item in eligible)
            {
                body.AddChild(Text(item.Description));
                AddButton(body, "Sell_" + item.InstanceId, $"Sell · {economy.Rules.Resale(item)} lead…", () => Quote(new EconomyRequest(EconomyAction.SellItem, item.InstanceId, Denomination.Copper, Denomination.Lead, default, 1)));
            }
            foreach (var gem in economy.GemSaleInventory)
            {
                body.AddChild(Text($"{gem.Definition.Name} · owned {gem.Quantity} · {economy.Rules.GemResale(gem.Definition)} lead each"));
                var quantity = new LineEdit { Name = "GemQuantity_" + gem.Definition.Id, Text = "1", PlaceholderText = "Whole quantity to sell" };
                body.AddChild(quantity);
                AddButton(body, "SellGem_" + gem.Definition.Id, "Review gem sale…", () =>
                {
                    // Gem sales send the count as the request amount with quantity 1; zero is
                    // rejected here before any quote.
                    if (!BigInteger.TryParse(quantity.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
                    { message.Text = "Enter a positive whole gem quantity."; return; }
                    Quote(new EconomyRequest(EconomyAction.SellGem, gem.Definition.Id, Denomination.Copper, Denomination.Lead, amount, 1));
                });
            }
            if (economy.CanUse(EconomyAction.SellBooks))
                AddButton(body, "SellBooks", "Sell books · one copy at 50%…", ShowBooksForSale);
        }
        if (merchantTab == "Repairs / Exchange")
        {
            // Only non-ring equipment below maximum durability can be repaired, with one button
            // per item instance.
            if (economy.CanUse(EconomyAction.Repair))
                foreach (var item in GameSession.Current.Player.Inventory.Stacks.Select(s => s.Equipment).Where(i => i is not null && i.Definition.Kind != EquipmentKind.Ring && i!.Durability < i.Definition.MaximumDurability)!)
                    AddButton(body, "Repair_" + item!.InstanceId, $"Repair {item.Definition.Name} · {economy.Rules.RepairPrice(item)} lead…", () => Quote(new EconomyRequest(EconomyAction.Repair, item.InstanceId, Denomination.Copper, Denomination.Lead, default, 1)));
            if (economy.CanUse(EconomyAction.Exchange))
            {
                body.AddChild(Text("Exact currency exchange · no fee. Upward conversions require complete groups of 100."));
                var from = new OptionButton { Name = "ExchangeFrom" };
                var to = new OptionButton { Name = "ExchangeTo" };
                // Both selectors list every denomination in enum order, and the selected index is
                // cast back to Denomination. The target defaults to Lead.
                foreach (Denomination denomination in Enum.GetValues<Denomination>()) { from.AddItem(denomination.ToString()); to.AddItem(denomination.ToString()); }
                to.Select((int)Denomination.Lead);
                body.AddChild(from);
                body.AddChild(to);
                var quantity = new LineEdit { Name = "ExchangeQuantity", PlaceholderText = "Whole source-coin quantity" };
                body.AddChild(quantity);
                AddButton(body, "QuoteExchange", "Review exchange…", () =>
                {
                    // Zero parses and is left to the economy quote to reject or accept.
                    if (!BigInteger.TryParse(quantity.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var amount)) { message.Text = "Enter positive whole digits."; return; }
                    Quote(new EconomyRequest(EconomyAction.Exchange, null, (Denomination)from.Selected, (Denomination)to.Selected, amount, 1));
                });
                // The consolidate button appears only where exchange is also allowed.
                if (economy.CanUse(EconomyAction.Consolidate))
                    AddButton(body, "Consolidate", "Consolidate all carried coins · free preview…", () => Quote(new EconomyRequest(EconomyAction.Consolidate, null, Denomination.Copper, Denomination.Lead, default, 1)));
            }
        }
        if (merchantTab == "Services")
        {
            // Healing services are shown only where full healing is allowed; cure-all is added
            // only at a site on floor 67.
            if (economy.CanUse(EconomyAction.HealFull))
            {
                AddButton(body, "HealPartial", $"Heal up to {economy.Rules.PartialHealHitpoints} HP…", () => Quote(new EconomyRequest(EconomyAction.Heal, null, Denomination.Copper, Denomination.Lead, default, 1)));
                AddButton(body, "HealFull", "Restore all missing HP…", () => Quote(new EconomyRequest(EconomyAction.HealFull, null, Denomination.Copper, Denomination.Lead, default, 1)));
                AddButton(body, "RecoverMagic", "Recover MP…", () => Quote(new EconomyRequest(EconomyAction.RecoverMagic, null, Denomination.Copper, Denomination.Lead, default, 1)));
                if (site.Floor == 67) AddButton(body, "CureAll", "Cure all afflictions · 2,000 lead…", () => Quote(new EconomyRequest(EconomyAction.CureAll, null, Denomination.Copper, Denomination.Lead, default, 1)));
            }
            // Encyclopedia entries open directly with no quote, matching the free-access message
            // set in Show.
            if (site.Id == "library")
                foreach (var entry in LibraryCatalog.Entries) AddButton(body, "Library_" + entry.Id, entry.Title, () => { Clear(); body.AddChild(Text(entry.Title, 24)); body.AddChild(Text(entry.Body)); AddButton(body, "LibraryBack", "Back", Refresh); });
        }
    }

    /// <summary>
    /// Handles three site ids: the warrior, the hatch and Heather's apology, each with its own
    /// dialogue source.
    /// </summary>
    private void ShowPrisonStory()
    {
        var world = GameSession.World!;
        if (site!.Id == "heather-apology") HeatherRig.Dialogue(GetTree());
        if (site.Id == "prison-hatch") message.Text = "";
        body.AddChild(Text(site.Id == "prison-warrior" ? world.WarriorDialogue() : site.Id == "prison-hatch" ? world.HatchDialogue : world.HeatherApologyDialogue, 18));
        // "== false" means no button appears when Prison is null.
        if (site.Id == "heather-apology" && world.Prison?.Apologized == false)
            AddButton(body, "AcceptHeatherApology", "Accept Heather’s apology", () =>
            {
                var result = world.AcceptHeatherApology();
                Clear(); Balance(); body.AddChild(Text(result.Message, 20));
                AddButton(body, "HeatherEscortContinue", "Continue with Heather", Close);
                ContentsChanged?.Invoke();
            });
        if (site.Id == "prison-hatch" && world.Prison?.HatchUnlocked == true && world.Royal is not null)
            AddButton(body, "EnterRoyalSanctuary", "Enter the Royal Sanctuary", () =>
            {
                // Travel is attempted against the current transition revision. The scene changes
                // only on success, and the panel closes in either case.
                if (world.TryTravel("royal-down", world.TransitionRevision))
                {
                    if (SaveCoordinator.Slot is not null) SaveCoordinator.PendingArrivalSave = true;
                    GetTree().ChangeSceneToFile("res://Scenes/Dungeon.tscn");
                }
                Close();
            });
        if (site.Id == "prison-warrior")
        {
            // ContentsChanged is raised just by opening the warrior's dialogue. The gesture is
            // knighting once the hatch is unlocked, escort while escorting, and a bow otherwise.
            ContentsChanged?.Invoke();
            StoryNpcRig.Dialogue(GetTree(), "prison-warrior", world.Prison?.HatchUnlocked == true ? StoryGesture.Knighting : world.Prison?.Escort == true ? StoryGesture.Escort : StoryGesture.Bow);
        }
    }

    /// <summary>
    /// Residence sites: the gate buys the residence or toggles the gate; the bed restores HP and
    /// MP; the living area shows its description; the remaining ids are storage areas with deposit
    /// and withdraw lists.
    /// </summary>
    private void ShowResidence()
    {
        var world = GameSession.World!;
        var r = world.Residence;
        if (site!.Id == "residence-gate")
        {
            body.AddChild(Text(site.Description));
            if (!r.Owned) AddButton(body, "BuyResidence", "Review purchase · 250,000 lead-equivalent", () => QuoteResidence("buy"));
            else AddButton(body, "ToggleResidenceGate", r.GateOpen ? "Close steel gate" : "Open steel gate", () =>
            {
                message.Text = world.ToggleResidenceGate(); GameAudio.Instance?.PlayEffect("gate"); Refresh(); ContentsChanged?.Invoke();
            });
        }
        else if (site.Id == "residence-bed")
        {
            body.AddChild(Text("Restore HP and MP to maximum. No payment, items, turns or equipment repairs."));
            AddButton(body, "RestResidence", "Rest", () => { message.Text = world.RestAtResidence(); Balance(); ContentsChanged?.Invoke(); });
        }
        else if (site.Id == "residence-living")
        {
            body.AddChild(Text(site.Description));
        }
        else
        {
            bool books = site.Id == "residence-books";
            string area = books ? "books" : "storage";
            // Storage capacity is 250,000 g, shared between the books area and the general area.
            body.AddChild(Text($"Shared storage: {world.ResidenceWeight:N0} / {250_000:N0} g. Unequip items before depositing. Withdrawals must fit carrying capacity."));
            // Adds one row per stack, each with a quantity field and a button that sends the
            // action name and item id to QuoteResidence. In the books area, stacks that are not
            // books are skipped.
            void Area(string heading, IEnumerable<LootStack> items, string action)
            {
                body.AddChild(Text(heading, 21));
                foreach (var item in items)
                {
                    if (books && !IvoryResidence.IsBook(item.Definition.Id)) continue;
                    var row = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                    body.AddChild(row);
                    // For books, the line says whether the spell that the book teaches is already
                    // known.
                    var spellState = IvoryResidence.IsBook(item.Definition.Id) ? " · " + (world.Player.KnownSpells.Contains(ConsumableCatalog.Definitions[item.Definition.Id].SpellId!) ? "spell known" : "spell not yet learned") : "";
                    row.AddChild(Text($"{item.Definition.Name} × {item.Quantity} · {item.WeightGrams} g{spellState}"));
                    if (item.Equipment is { } instance) row.AddChild(Text($"Instance {instance.InstanceId} · durability {instance.Durability}/{instance.Definition.MaximumDurability}", 14));
                    var amount = new LineEdit { Name = action + "_Quantity_" + item.Definition.Id, Text = "1", PlaceholderText = "Whole quantity" };
                    row.AddChild(amount);
                    AddButton(row, action + "_" + item.Definition.Id, action.StartsWith("deposit") ? "Deposit…" : "Withdraw…", () =>
                    {
                        // Digits only; a zero quantity is left to PrepareResidence.
                        if (!BigInteger.TryParse(amount.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var quantity)) { message.Text = "Enter a positive whole quantity."; return; }
                        QuoteResidence(action, item.Definition.Id, quantity);
                    });
                }
            }
            Area("Deposit from carried inventory", world.Player.Inventory.Stacks, "deposit-" + area);
            Area("Withdraw stored items", world.ResidenceItems(books), "withdraw-" + area);
        }
    }
    /// <summary>
    /// Action strings are "buy", or "deposit-"/"withdraw-" followed by "books" or "storage". The
    /// quote's message is shown even when the quote is invalid, and only a valid quote replaces the
    /// body with confirm and cancel.
    /// </summary>
    private void QuoteResidence(string action, string? id = null, BigInteger quantity = default)
    {
        var world = GameSession.World!;
        var quote = world.PrepareResidence(action, id, quantity);
        message.Text = quote.Message;
        if (!quote.Valid) return;
        Clear();
        body.AddChild(Text(quote.Message));
        AddButton(body, "ConfirmResidence", "Confirm", () => { message.Text = world.ConfirmResidence(quote.Token); Refresh(); ContentsChanged?.Invoke(); });
        AddButton(body, "CancelResidence", "Cancel", Refresh);
    }

    /// <summary>
    /// Royal sanctuary sites: a completed site shows a fixed note; every other site shows its
    /// dialogue, and only the King offers settlement or ending actions.
    /// </summary>
    private void ShowRoyalStory()
    {
        var world = GameSession.World!;
        message.Text = "";
        if (site!.Id == "royal-heather") HeatherRig.Dialogue(GetTree());
        if (site.Id == "royal-completed")
        {
            body.AddChild(Text(site.Description, 22));
            body.AddChild(Text("Your completion is recorded for this character. Save normally to retain it after restarting. Your possessions and residence remain yours.", 18));
            return;
        }
        body.AddChild(Text(world.RoyalDialogue(site.Id), 18));
        // The flag is true only for the King while the story is not completed and no repayment is
        // pending.
        RoyalCharacterRig.Dialogue(GetTree(), site.Id, site.Id == "royal-king" && world.Royal is { Completion: null, Repayment: not RoyalRepayment.Pending });
        if (site.Id != "royal-king" || world.Royal?.Completion is not null) return;
        if (world.Royal.Repayment == RoyalRepayment.Pending)
        {
            AddButton(body, "RoyalAccept", "Accept all donated coins back…", () => Series(false));
            AddButton(body, "RoyalForgive", "Allow Heather to keep the money…", () => Series(true));
            void Series(bool forgive)
            {
                Clear();
                // Both choices show the exact amount Heather was given before the permanent
                // settlement.
                body.AddChild(Text(forgive ? $"Let Heather keep all {world.Heather!.Given} lead-equivalent? This choice is permanent." : $"Accept repayment of exactly {world.Heather!.Given} lead-equivalent?", 20));
                AddButton(body, "ConfirmRoyalDebt", forgive ? "Yes, let her keep it" : "Accept the repayment", () =>
                {
                    var result = world.SettleRoyalDebt(forgive);
                    Refresh(); message.Text = result.Message; ContentsChanged?.Invoke();
                });
                AddButton(body, "CancelRoyalDebt", "Let me think", Refresh);
            }
        }
        else
        {
            // The caption mentions saving only when the active slot is bound to this world.
            AddButton(body, "CompleteRoyalEnding", SaveCoordinator.Slot is int saveSlot && SaveCoordinator.IsBoundSlot(world, saveSlot) ? "Save completion and return to the Ivory Bazaar" : "Thank the King and return to the Ivory Bazaar", () =>
            {
                var result = world.CompleteRoyalEnding();
                if (!result.Success) { Refresh(); message.Text = result.Message; return; }
                // Without a save slot, the result is shown with a button that just closes the
                // panel, and no scene reload follows.
                if (SaveCoordinator.Slot is null)
                {
                    Clear();
                    body.AddChild(Text(result.Message));
                    AddButton(body, "CompleteRoyalBlocked", "Continue", Close);
                    return;
                }
                // A slot that is bound to this world but whose store holds no save takes the same
                // blocked path.
                if (SaveCoordinator.IsBoundSlot(world, SaveCoordinator.Slot.Value) && SaveCoordinator.Store!.Inspect(SaveCoordinator.Slot.Value).Save is null)
                {
                    Clear();
                    body.AddChild(Text(result.Message));
                    AddButton(body, "CompleteRoyalBlocked", "Continue", Close);
                    return;
                }
                Clear();
                body.AddChild(Text(result.Message + "\nSaving start… the King and Heather remain on their thrones."));
                // The reload waits 1.2 seconds and then runs on the captured Godot synchronization
                // context, so Close and the scene change happen back on the main thread. In the
                // Ivory Bazaar the arrival save writes the completion, then the Hall name is offered.
                Task.Delay(1_200).ContinueWith(_ => { world.OfferEndingHallName = true; SaveCoordinator.PendingArrivalSave = true;
                    Close(); GetTree().ChangeSceneToFile("res://Scenes/Dungeon.tscn"); },
                    TaskScheduler.FromCurrentSynchronizationContext());
            });
        }
    }
}
