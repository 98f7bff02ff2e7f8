/*
 * Runs the Wizard Knight's trial on floor 33, the Eternal Blade purchase, floor travel gating and
 * selection of the interaction in front of the player. Trial start and blade purchase each use two
 * steps: a Prepare call stores a token tied to TrialStamp, and the matching Confirm call clears
 * that token and checks it against a fresh stamp. ConfirmTrial hands back a new session built from
 * a snapshot, and EndTrial builds another session from that snapshot and stores it in
 * TrialReplacement, so the caller must switch sessions at both points. TransitionRevision rises on
 * each trial chamber and each travel, so stale travel requests fail.
 */
using System.Collections.ObjectModel;
using System.Numerics;

namespace DungeonsOfDespair.GameLogic;

/// <summary>Authoritative world-floor router, progression gates and surface transactions.</summary>
public sealed partial class WorldSession
{
    /// <summary>
    /// The wizard trial entry reports floor 33 and the sorcerer trial entry reports floor 66; which
    /// one is shown depends only on SorcererTrialActive.
    /// </summary>
    public WorldInteraction? TrialInteraction => !SorcererTrialActive
        ? new("wizard-trial", 33, Player.State.Position, $"Wizard Knight's Trial · {TrialVictories}/9 defeated",
            "E · trial status, forward gate or abandon")
        : new("sorcerer-trial", 66, Player.State.Position, $"Trial {SorcererDefeated}/{PrismaticSanctuary.Species.Count}"
            + $" · {Current.Creatures.Count(creature => creature.IsAlive)} active · {SorcererPendingCount} pending · opponent details",
            "E · trial status");
    /// <summary>
    /// Any change to revision, pose, turn, HP, coin value or carried weight between Prepare and
    /// Confirm changes this string and voids the token. For example, taking one step after
    /// PrepareTrial changes Player.State, so ConfirmTrial returns null.
    /// </summary>
    private string TrialStamp() => $"{TransitionRevision}|{Player.State}|{Current.TurnNumber}|"
        + $"{Player.CurrentHitpoints}|{Player.Inventory.CoinValueLead}|{Player.Inventory.WeightGrams}";
    private bool AtKnight => !TrialActive && Player.IsAlive && CurrentFloor == 33
        && AvailableInteraction?.Id == "wizard-knight";

    /// <summary>
    /// The old token is cleared first, so a failed check leaves no confirmation pending. A new
    /// token is issued only after location, qualification and weight checks pass, and it is bound
    /// to the current stamp.
    /// </summary>
    public TrialProposal PrepareTrial()
    {
        trialConfirmation = null;
        if (!AtKnight || TrialCompleted) return new(Guid.Empty, false, "Visit the Wizard Knight before an unfinished trial.");
        if (SanctuaryQualification().Any(q => !q.Qualified)) return new(Guid.Empty, false, WizardKnightDialogue());
        if (Player.Inventory.WeightGrams > Player.Carrying.Capacity(Player.Attributes.Strength, Player.Attributes.Agility))
            return new(Guid.Empty, false, "Prepare a load you can carry without God Mode before starting.");
        var token = Guid.NewGuid(); trialConfirmation = (token, TrialStamp());
        return new(token, true, "Nine physical encounters, one at a time. No saving, leaving, spells, scrolls, ordinary "
            + "consumables, ring effects, regeneration or God Mode benefits. No XP or ordinary loot. Only weapons and "
            + "armor help. No consumables are permitted. Inventory cannot be dropped or collected. On defeat or "
            + "abandonment your exact pre-trial resources return at the sanctuary entrance. Nothing is automatically "
            + "saved. Save before accepting if you want a disk checkpoint.");
    }
    public void CancelTrialConfirmation() => trialConfirmation = null;
    /// <summary>
    /// The token is taken and cleared before any check, so each token works at most once, even when
    /// the checks fail. All PrepareTrial checks run again because state can change between the two
    /// calls. The trial runs in a session restored from the snapshot, and the snapshot, catalog,
    /// God Mode flag and this session are kept in the trial record. A null result means nothing
    /// changed.
    /// </summary>
    public WorldSession? ConfirmTrial(Guid token, LootCatalog catalog)
    {
        var pending = trialConfirmation; trialConfirmation = null;
        if (pending is null || pending.Value.Token != token || pending.Value.Stamp != TrialStamp() || !AtKnight || TrialCompleted
            || SanctuaryQualification().Any(q => !q.Qualified)
            || Player.Inventory.WeightGrams > Player.Carrying.Capacity(Player.Attributes.Strength, Player.Attributes.Agility)) return null;
        var before = SaveSnapshots.Capture(this, catalog, true);
        var session = SaveSnapshots.Restore(before, catalog);
        session.trial = new(before, catalog, Player.GodModeEnabled, this);
        session.Player.TrialActive = true; session.StartTrialChamber();
        return session;
    }
    /// <summary>
    /// Outside any trial every position is allowed, and once TrialReplacement is set none is. The
    /// wizard trial limits movement to row 28, from the chamber start (one cell further west after
    /// stage 0) up to the entry, or up to the gate when it is open. An open gate with a living
    /// opponent gives one cell less, so a gate at X = 40 caps X at 39.
    /// </summary>
    internal bool TrialAllows(GridPosition position) => SorcererTrialActive
        ? TrialReplacement is null && position == PrismaticSanctuary.Arena.Position
        : !TrialActive || TrialReplacement is null && position.X >= WizardTrial.ChamberX(TrialStage) - (TrialStage == 0 ? 0 : 1)
            && position.X <= (TrialGateOpen ? TrialGate.X : TrialEntry.X) - (TrialGateOpen && Current.Creatures.Any(c => c.IsAlive) ? 1 : 0)
            && position.Y == 28;
    /// <summary>
    /// Each stage gets a fresh encounter on the corridor map with one opponent three cells east of
    /// the entry. The random source is seeded with 3300 plus the stage, so every stage replays the
    /// same way. The new encounter replaces floors[33].
    /// </summary>
    private void StartTrialChamber()
    {
        TrialGateOpen = false; TrialPreviewCreature = null;
        Player.State = new(TrialEntry, CardinalDirection.East);
        var definition = TrialDefinition(TrialStage); var random = new SeededRandom(3300u + (uint)TrialStage);
        var encounter = new CombatEncounter(new DungeonMap(WizardTrial.CorridorRows()), Player, new[] { new Creature(definition,
            new GridPosition(Player.State.Position.X + 3, 28), random) }, random, dungeonFloor: 33, automaticLoot: true);
        // Exploration is copied from the previous floor-33 encounter before that encounter is
        // replaced.
        encounter.ExploredFloor.Restore(Current.ExploredFloor.Snapshot()); encounter.ExploredFloor.Update(Player.State); floors[33] = encounter;
        BindTransportation();
        // The AI cell set leaves out row-28 cells from TrialEntry.X up to, but not including,
        // TrialGate.X. Default rules (10, 10, 1) apply when AiRules is null.
        encounter.EnableAi(AiRules ?? new CreatureAiRules(10, 10, 1), Enumerable.Range(0, encounter.Map.Height)
            .SelectMany(y => Enumerable.Range(0, encounter.Map.Width).Select(x => new GridPosition(x, y)))
            .Where(p => p.Y != 28 || p.X < TrialEntry.X || p.X >= TrialGate.X));
        // Raising the revision here also changes TrialStamp and voids any pending travel revision.
        TransitionRevision++;
        transportationMessage = $"Trial {TrialStage + 1}/9: {definition.Name}. "
            + $"Press E to open the gate. Defeat the opponent, then walk east toward the next gate. Esc: abandon with confirmation.";
    }
    /// <summary>
    /// Opponent stats come from the pre-trial snapshot, so swapping weapons mid-trial has no
    /// effect. HP is the larger of 40 and twice the snapshot primary weapon's maximum damage, plus
    /// 12 per stage, with 0 used when no primary matches. A 30-damage primary at stage 2 gives
    /// max(40, 60) + 24 = 84. Peak damage is max HP / 7 + stage / 2, clamped to [3, max(3, max HP /
    /// 3)]; 70 max HP at stage 4 gives 10 + 2 = 12, so damage is 10–12.
    /// </summary>
    private CreatureDefinition TrialDefinition(int stage)
    {
        var hp = Math.Max(40, trial!.Before.Player.Inventory.Where(item => item.Id == trial.Before.Player.Primary).Select(item =>
            EquipmentCatalog.Definitions[item.Definition].MaximumDamage * 2).FirstOrDefault()) + stage * 12;
        var peak = Math.Clamp(Player.MaximumHitpoints / 7 + stage / 2, 3, Math.Max(3, Player.MaximumHitpoints / 3));
        return WizardTrial.Species[stage] with { MinimumHitpoints = hp, MaximumHitpoints = hp, MinimumDamage = Math.Max(1, peak - 2),
            MaximumDamage = peak, Defense = stage / 2, ExperienceReward = 0 };
    }
    /// <summary>
    /// Clearing GeneratedLoot means a defeated opponent drops nothing. For stages 0–7 the preview
    /// uses seed 3301 + stage, which equals the 3300 + (stage + 1) seed that StartTrialChamber uses
    /// for that next stage.
    /// </summary>
    internal void RecordTrialVictory(Creature defeated, List<string> messages)
    {
        if (!TrialActive || !Current.Creatures.Contains(defeated)) return;
        defeated.GeneratedLoot = Array.Empty<LootStack>();
        if (SorcererTrialActive) { SorcererDefeated++; messages.Add($"{defeated.Definition.Name} defeated."); return; }
        if (TrialStage < 8)
        {
            var next = TrialDefinition(TrialStage + 1); var random = new SeededRandom(3301u + (uint)TrialStage);
            TrialPreviewCreature = new(next, new(TrialGate.X + 3, 28), random);
        }
        messages.Add($"{defeated.Definition.Name} defeated. Walk east to the gate approach; press E there to open the next passage.");
    }
    public EconomyResult UseTrialPotion(string id) => new(false, "Legacy trial keepsake: retained safely, but no longer usable. Nothing consumed.");
    /// <summary>
    /// Stage 8 is the ninth opponent, so advancing from it ends the trial in victory instead of
    /// opening another chamber.
    /// </summary>
    public bool AdvanceTrial()
    {
        if (!CanAdvanceTrial) return false;
        if (TrialStage == 8) { EndTrial(true); return true; }
        TrialStage++; StartTrialChamber(); return true;
    }
    /// <summary>
    /// The TrialReplacement check stops a death from ending the trial a second time.
    /// </summary>
    internal void CheckTrialFailure() { if (TrialActive && !Player.IsAlive && TrialReplacement is null) EndTrial(false); }
    public void AbandonTrial() { if (TrialActive && !SorcererTrialActive && TrialReplacement is null) EndTrial(false); }
    /// <summary>
    /// The finished trial session is not reused. A new session is restored from the pre-trial
    /// snapshot and placed in TrialReplacement. Victory keeps the current HP, inventory and
    /// equipment and sets the pose to (62, 22) facing north. Defeat brings back the snapshot player
    /// unchanged at the sanctuary arrival pose. The sanctuary flags follow the outcome:
    /// TrialCompleted = victory, ExitLocked = !victory.
    /// </summary>
    private void EndTrial(bool victory)
    {
        if (SorcererTrialActive) { EndSorcererTrial(victory); return; }
        var pending = trial!; var before = pending.Before;
        var pose = victory ? new PlayerState(new GridPosition(62, 22), CardinalDirection.North) : GoldenSanctuary.Arrival;
        var player = victory
            ? before.Player with { Hitpoints = Player.CurrentHitpoints, Inventory = Player.Inventory.Stacks.Select(SaveSnapshots.Item).ToArray(),
                Primary = Player.Equipment.PrimaryId, Backup = Player.Equipment.BackupId, Armor = Player.Equipment.BodyId, Pose = pose }
            : before.Player with { Pose = pose };
        // Floor 33 is rebuilt from the snapshot rows, which throws away the trial corridor. Single
        // throws unless exactly one floor has Id 33.
        var exploration = new FloorExploration(33, new DungeonMap(before.Floors.Single(f => f.Id == 33).Rows));
        exploration.Restore(before.Floors.Single(f => f.Id == 33).Exploration); exploration.Update(pose); var session = SaveSnapshots.Restore(before with
        {
            Floors = before.Floors.Select(f => f.Id == 33 ? f with { Exploration = exploration.Snapshot() } : f).ToArray(),
            Player = player, Sanctuary = before.Sanctuary with { TrialCompleted = victory, ExitLocked = !victory }
        }, pending.Catalog);
        session.Current.ExploredFloor.Update(pose);
        session.transportationMessage = victory
            ? "All nine opponents defeated! Trial completed. The exit is unlocked. If this world has no Level 34 yet, review the Ivory Bazaar expansion through F5. Speak to the Wizard Knight for the Eternal Blade. Saving is available again; nothing was automatically saved."
            : "Trial failed or abandoned. Your exact pre-trial HP, MP, inventory, currency and equipment condition have been restored at the sanctuary entrance. Prepare or leave freely. Nothing was saved.";
        TrialReplacement = session;
    }
    /// <summary>
    /// The 100,000 threshold is compared with CoinValueLead, so any mix of coin denominations can
    /// meet it.
    /// </summary>
    public TrialProposal PrepareEternalBlade()
    {
        bladeConfirmation = null;
        if (!AtKnight || !TrialCompleted || BladePurchased) return new(Guid.Empty, false, "The Eternal Blade requires trial victory and may be purchased only once.");
        if (Player.Inventory.CoinValueLead < 100000) return new(Guid.Empty, false, "100,000 lead-equivalent (10 silver) is required; all coin denominations are accepted. You may return later without repeating the trial.");
        var token = Guid.NewGuid(); bladeConfirmation = (token, TrialStamp()); return new(token, true,
            "Buy Knight's Eternal Blade for 100,000 lead-equivalent (10 silver)? 55–75 damage · 600 g · indestructible · no resale. Any coin combination accepted; exact change returned. One purchase per character.");
    }
    public void CancelEternalBlade() => bladeConfirmation = null;
    /// <summary>
    /// The new inventory is fully built before anything is committed: canonical change for the
    /// balance minus 100,000 (150,000 gives change for 50,000), coins replaced, then the blade
    /// added. Weight is checked on that whole result. The token is already cleared, so after a
    /// failed weight check the player must call PrepareEternalBlade again.
    /// </summary>
    public EconomyResult ConfirmEternalBlade(Guid token)
    {
        var pending = bladeConfirmation; bladeConfirmation = null;
        if (pending is null || pending.Value.Token != token || pending.Value.Stamp != TrialStamp() || !AtKnight || !TrialCompleted || BladePurchased || Player.Inventory.CoinValueLead < 100000)
            return new(false, "Offer expired; nothing changed.");
        var change = CoinTransactions.Canonical(Player.Inventory.CoinValueLead - 100000);
        var stacks = CoinTransactions.ReplaceCoins(Player.Inventory.Stacks, change).ToList();
        stacks.Add(new EquipmentInstance("knight-eternal-blade", EquipmentCatalog.Definitions["knights_eternal_blade"]).AsLoot());
        if (!Player.CanCarry(stacks.Aggregate(BigInteger.Zero, (sum, s) => sum + s.WeightGrams))) return new(false, "Not enough carrying capacity. Nothing changed.");
        Player.Inventory.ReplaceContents(stacks); sanctuary = sanctuary! with { BladePurchased = true };
        return new(true, "Purchased Knight's Eternal Blade. Equip it from inventory. 100,000 lead-equivalent paid; exact change returned. Nothing automatically saved.");
    }
    public PlayerCharacter Player { get; }
    public SurfaceEconomy Economy { get; }
    public int CurrentFloor
    {
        get => currentFloor;
        // Every floor change, including the one in the constructor, goes through the progression
        // check and throws when blocked. Call state is reset only when moving from a real floor to
        // a different one, so the first assignment from 0 skips it.
        private set
        {
            if (ProgressionTravelBlock(value) is string blocked) throw new InvalidOperationException(blocked);
            if (currentFloor != 0 && currentFloor != value) Player.RestoreCreatureCall(null);
            currentFloor = value; EditionEntered(value);
        }
    }
    /// <summary>
    /// Edition limits are checked before story gates, so a destination the edition does not allow
    /// shows the license message even if the story would also block it.
    /// </summary>
    public string? ProgressionTravelBlock(int destination) => EditionAllows(destination) ? StoryTravelBlock(destination) : AdventureLicense.BoundaryMessage;

    /// <summary>
    /// Gates are checked from deepest to shallowest. For example, destination 70 with the wizard
    /// trial done but the sorcerer trial not done returns the Level 67 message. Anything above 100
    /// is always blocked.
    /// </summary>
    private string? StoryTravelBlock(int destination) => destination switch
    {
        <= 100 => destination == 100 && (royal is null || prison?.HatchUnlocked != true || !FinalQualified)
                ? "The Royal Sanctuary requires the qualified Level 99 hatch."
            : destination >= 67 && !SorcererCompleted ? "Complete the Great Sorcerer's Trial before entering Level 67."
            : destination >= 34 && !TrialCompleted ? "Complete the Wizard Knight's Trial before entering Level 34 or deeper." : null,
        _ => "There is no passage beyond the Royal Sanctuary."
    };
    public long TransitionRevision { get; private set; }
    /// <summary>
    /// Indexing throws KeyNotFoundException when the current floor has no encounter.
    /// </summary>
    public CombatEncounter Current => floors[CurrentFloor];

    /// <summary>
    /// The wrapper is read-only but shares the live dictionary, so later floor changes show through
    /// it.
    /// </summary>
    public IReadOnlyDictionary<int, CombatEncounter> Floors => new ReadOnlyDictionary<int, CombatEncounter>(floors);

    public WorldSession(PlayerCharacter player, IRandomSource combatRandom,
        ILootGenerator? loot = null, IEquipmentLootGenerator? equipmentLoot = null, EconomyRules? economyRules = null)
    {
        Player = player;
        // Level 2 is built while the player stands at TestDungeon.Spawn, and the player moves to
        // the surface spawn afterwards.
        player.State = TestDungeon.Spawn;
        var level2 = LevelTwoEncounter.Create(player, combatRandom, loot, true, equipmentLoot);
        player.State = SurfaceSettlement.Spawn;
        var surface = new CombatEncounter(SurfaceSettlement.CreateMap(), player, Array.Empty<Creature>(),
            new SeededRandom(1u), dungeonFloor: 1, automaticLoot: true);
        // The Level 2 start frame is the player's initial orientation, not its starting perception.
        level2.ExploredFloor.ClearDiscovery();
        floors = new Dictionary<int, CombatEncounter> { [1] = surface, [2] = level2 };
        interactions = SurfaceSettlement.Interactions;
        CurrentFloor = 1;
        BindTransportation();
        // Economy stays null unless economy rules are supplied.
        if (economyRules is not null)
        {
            player.SetCarryingRules(economyRules.Carrying);
            Economy = new(this, economyRules);
        }
    }

    /// <summary>Selects a single obvious interaction by exact/adjacent footprint, with ties favoring the exact footprint.</summary>
    public WorldInteraction? AvailableInteraction =>
        !TrialActive ? RoyalInteraction ?? PrisonInteraction ?? HeatherInteraction ?? ContractorInteractions.Concat(interactions)
            .Where(CanInteract).OrderBy(interaction => interaction.Position == Player.State.Position ? 0 : 1)
            .FirstOrDefault() : TrialInteraction;

    /// <summary>Whether a receipt's stable location still matches this world and current player access.</summary>
    public bool CanInteract(WorldInteraction interaction)
    {
        // Contractor interactions use their own check, which runs before the alive, floor and
        // membership checks.
        if (interaction.Id is "restoration-base" or "restoration-worker") return ContractorCanInteract(interaction);
        if (!Player.IsAlive || interaction.Floor != CurrentFloor || !interactions.Contains(interaction)) return false;
        // Elevators need the exact access cell. Healing stations need the exact cell and facing.
        if (elevators?.Stations.FirstOrDefault(station => station.Id == interaction.Id) is ElevatorStation elevator)
            return elevator.Access.Position == Player.State.Position;
        if (dungeonFeatures?.Stations.FirstOrDefault(station => station.Id == interaction.Id) is HealingStation healing)
            return healing.Access == Player.State;
        if (interaction.Id == "royal-down") return PrisonInteraction?.Id == "prison-hatch";

        // Any other interaction counts when it sits on the player's cell or the cell directly
        // ahead.
        var body = Player.State.Position;
        var reach = new GridPosition(body.X + CardinalDirections.Step(Player.State.Facing).X,
            body.Y + CardinalDirections.Step(Player.State.Facing).Y);
        return interaction.Position == body || interaction.Position == reach;
    }

    public bool TryTravel(string interactionId, long expectedRevision)
    {
        // royal-down is accepted only from floor 99.
        if (interactionId == "royal-down" && CurrentFloor != 99) return false;
        if (TrialActive || expectedRevision != TransitionRevision || Player.IsOverencumbered) return false;
        var site = interactions.FirstOrDefault(i => i.Id == interactionId);
        // The edition notice is requested for any reachable portal, even if the progression or
        // arrival checks below then refuse the travel.
        if (site?.DestinationFloor is int portalDestination && CanInteract(site)) RequestEditionNotice(portalDestination);
        if (site is null || !CanInteract(site) || site.DestinationFloor is not int destination || site.Arrival is not PlayerState arrival
            || ProgressionTravelBlock(destination) is not null
            || !floors.TryGetValue(destination, out var encounter) || !LevelTransitionRules.CanArrive(encounter, arrival)) return false;
        if (CurrentFloor == 32 && destination == 33
            && sanctuary is not null)
        {
            // The sanctuary records which entrance was used to arrive; FindIndex gives -1 when no
            // entrance matches.
            sanctuary = sanctuary with { ReturnIndex = Array.FindIndex(sanctuary.Entrances, p => p.Position == site.Position) };
            BindSanctuary();
        }
        // Progression was already checked, so the setter will not throw here. Raising the revision
        // makes a second call with the same revision fail.
        CurrentFloor = destination; LastFallMessage = null; Player.State = arrival;
        encounter.ExploredFloor.Update(arrival);
        ObserveLadders();
        TransitionRevision++;
        return true;
    }

    /// <summary>
    /// A sinkhole is usable unless restoration marks its floor as structural.
    /// </summary>
    private bool Available(Sinkhole hole) => !RestorationRules.Structural(hole.Floor, Restoration);

    private IReadOnlyList<LootStack> BalanceToCarry(BigInteger balance)
    {
        var coins = CoinTransactions.Canonical(balance);
        // A coin count whose decimal text is longer than 128 characters is rejected before any
        // inventory is built.
        if (coins.Any(c => c.ToString().Length > 128)) throw new ArgumentException("Result exceeds supported coin quantities.");
        var stacks = CoinTransactions.ReplaceCoins(Player.Inventory.Stacks, coins);
        // The LootPile is built and thrown away, so only its constructor runs.
        _ = new LootPile(stacks); return stacks;
    }
    /// <summary>
    /// Manhattan distance: from (1, 2) to (4, 0) is 3 + 2 = 5.
    /// </summary>
    internal static int Steps(GridPosition a, GridPosition b) => Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y);
    /// <summary>
    /// A cell counts when its value is above 3 and no creature stands there on floor 5.
    /// </summary>
    private bool VacantBusyCell(KeyValuePair<GridPosition, int> cell) => cell.Value > 3 && floors[5].CreatureAt(cell.Key) == null;

    /// <summary>
    /// Like the other confirmations, this pairs a token with a stamp. It also holds the bet, the
    /// stake, and the inventory results for a loss and for a win, worked out in advance.
    /// </summary>
    private sealed record PendingDice(Guid Token, string Stamp, IvoryBet Bet, BigInteger Stake,
        IReadOnlyList<LootStack> Loss, IReadOnlyList<LootStack> Win);
}
