/*
 * Handles scroll and spell transport between adjacent floors, the Level 99 prison quest with
 * Heather's apology and escort, previews that add Level 99 or Level 67 to an existing world, and
 * the gates of the staged wizard trial. Most prison reads go through RefreshPrisonQuest, which
 * latches quest flags from live floor state, so reading Prison, PeacefulHeatherLocation or the
 * warrior dialogue can change the saved prison record. The expansion previews build a restored
 * copy of the session, change only that copy, and keep its snapshot in pendingExpansion under a
 * fresh token for a later confirmation.
 */
using System.Numerics;

namespace DungeonsOfDespair.GameLogic;

public sealed partial class WorldSession
{
    internal ConsumableUseResult Transport(CombatEncounter source, string id, bool spell = false)
    {
        var spellDefinition=spell?SpellCatalog.Definitions[id]:null;
        var effect=spell?Transportation.Direction(spellDefinition!.Effect):ConsumableCatalog.Definitions[id].Effect;
        // The edition notice is requested for the target floor before any eligibility check, so it
        // runs even when the use is refused below.
        RequestEditionNotice(CurrentFloor+(effect==ConsumableEffect.Ascend?-1:1));
        // Spell refusals return the encounter's own reason; scroll refusals further down use fixed
        // text or the transport reason.
        if(spell&&source.SpellIneligibility(id)is {} reason)return new ConsumableUseResult(false,reason,new[]{reason});
        if(!spell&&Player.Inventory.Find(id)==null)return new ConsumableUseResult(false,"That scroll is not carried.",Array.Empty<string>());
        // The last argument is true only for the ascension scroll, never for a spell.
        var transportationReason=TransportationIneligibility(source,effect,!spell&&id=="scroll_ascension");
        if(transportationReason!=null)return new ConsumableUseResult(false,transportationReason,new[]{transportationReason});
        // Ascend moves one floor up in number, anything else one floor down; from Level 40 an
        // Ascend effect targets 39 and a Descend effect targets 41.
        int destination=CurrentFloor+(effect==ConsumableEffect.Ascend?-1:1);
        var reachable=Transportation.SafeArrivals(this,destination);
        var arrival=source.ChooseArrival(reachable);
        // MP or the scroll is taken only after every check has passed, so a refused use costs
        // nothing.
        if(spell)Player.SpendMagic(spellDefinition!.Cost);else Player.Inventory.Remove(id,BigInteger.One);
        CurrentFloor=destination;Player.State=new PlayerState(arrival,Player.State.Facing);
        // Bumping TransitionRevision and clearing the fall message mark a floor change; the
        // explored map and ladder observation are updated after CurrentFloor has already changed.
        TransitionRevision++;LastFallMessage=null;Current.ExploredFloor.Update(Player.State);ObserveLadders();
        transportationMessage=$"{(spell?spellDefinition!.Name:ConsumableCatalog.Definitions[id].Item.Name)}: arrived on Level {destination} at ({arrival.X}, {arrival.Y}). {(spell?$"{spellDefinition!.Cost} MP spent; no item consumed.":"One scroll consumed; no MP spent.")} No enemy turn or movement regeneration.";
        source.ReportTransportation(transportationMessage);
        Current.ReportTransportation(transportationMessage);
        return new ConsumableUseResult(true,transportationMessage,new[]{transportationMessage}){Transported=true};
    }
    /// <summary>
    /// Set only by RecordFinalDefeat and only for floors 2–99; SafeReturn uses it to place Heather.
    /// </summary>
    public FinalDefeat? LastHostileDefeat { get; private set; }
    /// <summary>
    /// Reading this property refreshes the quest flags first, so it can change the stored prison
    /// record.
    /// </summary>
    public PrisonSave? Prison { get { RefreshPrisonQuest(); return prison; } }
    /// <summary>
    /// Reports 99 when Level 99 does not exist, so FinalQualified and ChallengeComplete stay false
    /// in a world without it.
    /// </summary>
    public int PrisonLiving => floors.TryGetValue(99, out var c) ? c.Creatures.Count(x => x.IsAlive) : 99;
    public IReadOnlyList<int> FinalUnclearedFloors => floors.Where(f => f.Key is >= 2 and <= 98 && f.Value.Creatures.Any(c => c.IsAlive)).Select(f => f.Key).Order().ToArray();
    /// <summary>
    /// For each of the four restoration tracks k, 31 consecutive floors from
    /// RestorationRules.First(k) are checked; a track is listed as missing if any of them has
    /// progress different from Rate(k).
    /// </summary>
    public IReadOnlyList<string> FinalRestorationMissing => Enumerable.Range(0, 4).Where(k => Enumerable.Range(RestorationRules.First(k), 31).Any(f => RestorationRules.Progress(Restoration, k, f) != RestorationRules.Rate(k))).Select(k => k == 0 ? "Levels 2–32 electrical" : k == 1 ? "Levels 2–32 structural" : k == 2 ? "Levels 35–65 rehabilitation" : "Levels 68–98 rehabilitation").ToArray();
    /// <summary>
    /// All five conditions must hold at once: Level 99 present and empty, Levels 2–98 empty, every
    /// restoration track complete, and Heather's escape recorded.
    /// </summary>
    public bool FinalQualified => floors.ContainsKey(99) && PrisonLiving == 0 && FinalUnclearedFloors.Count == 0 && FinalRestorationMissing.Count == 0 && Heather?.Escaped == true;
    /// <summary>
    /// Defeats on Level 1 or above 99 leave the last defeat unchanged, but the quest is refreshed
    /// either way.
    /// </summary>
    internal void RecordFinalDefeat(int floor, GridPosition position)
    {
        if (floor >= 2 && floor <= 99)
            LastHostileDefeat = new FinalDefeat(floor, position);
        RefreshPrisonQuest();
    }

    /// <summary>
    /// Picks the cell where Heather waits: reachable from the floor's entry point around that
    /// floor's sinkholes, not an interaction, non-empty loot pile, the player or a creature, and
    /// closest to the recorded defeat, with ties broken by Y then X. First() throws if no cell
    /// qualifies.
    /// </summary>
    private FinalDefeat SafeReturn(FinalDefeat last)
    {
        CombatEncounter encounter = floors[last.Floor];
        var blocked = (Atmosphere?.Sinkholes.Where(h => h.Floor == last.Floor).Select(h => h.Position)) ?? Array.Empty<GridPosition>();
        var obstacles = blocked.ToHashSet();
        // Level 99 starts from the prison arrival, Level 2 from the test dungeon spawn, and other
        // floors from their up ladder in the depth plan.
        GridPosition start = last.Floor == 99
            ? WarriorsPrison.Arrival.Position
            : last.Floor == 2
                ? TestDungeon.Spawn.Position
                : Depth.Floors.Single(d => d.Floor == last.Floor).Up;
        var reachable = EscapeConnectivity.Reachable(encounter.Map, start, obstacles);
        var reserved = interactions.Where(i => i.Floor == last.Floor).Select(i => i.Position).ToHashSet();
        reserved.UnionWith(encounter.GroundLoot.Where(g => !g.Value.IsEmpty).Select(g => g.Key));
        // The player's cell is reserved only when the player stands on that floor now.
        if (CurrentFloor == last.Floor) reserved.Add(Player.State.Position);
        return new FinalDefeat(last.Floor, reachable
            .Where(p => !reserved.Contains(p) && encounter.CreatureAt(p) == null && !(last.Floor == 99 && (p == WarriorsPrison.Warrior || p == WarriorsPrison.Hatch)))
            .OrderBy(p => DungeonAtmosphere.Distance(p, last.Position))
            .ThenBy(p => p.Y).ThenBy(p => p.X).First());
    }

    /// <summary>
    /// Both flags latch: once set they are never cleared here, so creatures that reappear later do
    /// not undo them, and the return spot is computed only once, when powers are first suppressed.
    /// </summary>
    private void RefreshPrisonQuest()
    {
        if (prison == null)
            return;
        if (!prison.ChallengeComplete && PrisonLiving == 0)
            prison = prison with { ChallengeComplete = true };
        if (!prison.PowersSuppressed && FinalQualified && LastHostileDefeat is { } last)
            prison = prison with { PowersSuppressed = true, Return = SafeReturn(last) };
    }

    public FinalDefeat? PeacefulHeatherLocation
    {
        get
        {
            RefreshPrisonQuest();
            // Before suppression there is no location; after it, an escorted Heather appears at
            // the companion cell only while the player is on Level 99, and an unescorted one waits
            // at the computed return spot.
            return prison?.PowersSuppressed == true ? prison.Escort ? CurrentFloor == 99 ? new FinalDefeat(99, WarriorsPrison.Companion) : null : prison.Return : null;
        }
    }

    /// <summary>
    /// Rejects the royal family's cells on Level 100, the warrior's cell on 99, the cage cells on
    /// 99 while the challenge is open, and the cell where peaceful Heather stands.
    /// </summary>
    public bool PrisonAllows(GridPosition p)
    {
        if (CurrentFloor == 100 && RoyalSanctuary.Family.Any(n => n.Position == p))
            return false;
        if (CurrentFloor == 99)
        {
            if (p == WarriorsPrison.Warrior || (Prison?.ChallengeComplete == false && WarriorsPrison.InCage(p)))
                return false;
        }
        var companion = PeacefulHeatherLocation;
        return companion == null || companion.Floor != CurrentFloor || companion.Position != p;
    }
    /// <summary>
    /// Unlike PrisonAllows, this takes an explicit floor and ignores the cage, so only the story
    /// characters themselves count as occupying cells.
    /// </summary>
    internal bool StoryOccupies(int floor, GridPosition p)
        => (floor == 100 && RoyalSanctuary.Family.Any(n => n.Position == p))
        || (floor == 99 && p == WarriorsPrison.Warrior)
        || PeacefulHeatherLocation is { } h && h.Floor == floor && h.Position == p;

    /// <summary>
    /// On Level 99 the blocked cells are a 7×7 block with x from 29 to 35 and y from 24 to 30, plus
    /// the hatch; every other floor has none.
    /// </summary>
    internal IEnumerable<GridPosition> PrisonBlocked(int floor) => floor == 99
        ? Enumerable.Range(24, 7).SelectMany(y => Enumerable.Range(29, 7).Select(x => new GridPosition(x, y)))
            .Append(WarriorsPrison.Hatch)
        : Array.Empty<GridPosition>();

    /// <summary>
    /// Removes any earlier interactions whose Id starts with "prison-" before adding the pair, so
    /// binding twice leaves only one reciprocal ladder between 98 and 99.
    /// </summary>
    private void BindPrison()
    {
        if (prison == null)
            return;
        var a = prison.Entrance98;
        interactions = [
            .. interactions.Where(i => !i.Id.StartsWith("prison-")),
            new WorldInteraction("prison-down", 98, a.Position, "The Warrior's Prison · Level 99", "E · descend", 99, WarriorsPrison.Arrival),
            new WorldInteraction("prison-up", 99, WarriorsPrison.Arrival.Position, "Return to Level 98", "E · return", 98, a)
        ];
    }

    /// <summary>
    /// Checks in priority order: Heather next to the player on any floor, then on Level 99 the
    /// hatch within one cell, then the warrior; dead players, an active trial or a missing prison
    /// yield nothing.
    /// </summary>
    private WorldInteraction? PrisonInteraction
    {
        get
        {
            RefreshPrisonQuest();
            if (!Player.IsAlive || TrialActive || prison == null) return null;
            var p = Player.State.Position;
            var d = PeacefulHeatherLocation;
            if (d != null && d.Floor == CurrentFloor && DungeonAtmosphere.Distance(p, d.Position) <= 1) return new("heather-apology", CurrentFloor, d.Position, "Deep Nether Heather", "E · speak", null, null);
            if (CurrentFloor != 99) return null;
            if (DungeonAtmosphere.Distance(p, WarriorsPrison.Hatch) <= 1) return new("prison-hatch", 99, WarriorsPrison.Hatch, "Guarded Level 100 hatch", "E · inspect", null, null);
            // The warrior can be spoken to from up to 4 cells away while the cage holds, and from
            // only 2 once the challenge is complete.
            return DungeonAtmosphere.Distance(p, WarriorsPrison.Warrior) <= (prison.ChallengeComplete ? 2 : 4) ? new("prison-warrior", 99, WarriorsPrison.Warrior, "Imprisoned warrior", "E · speak", null, null) : null;
        }
    }

    public string WarriorDialogue()
    {
        RefreshPrisonQuest();
        if (prison == null)
            return "The prison has not been added.";
        if (!prison.ChallengeComplete)
            return $"The warrior grips the bars. ‘Heather imprisoned me. The cage will hold until all 99 guards fall. {PrisonLiving} living hostiles remain on this floor.’";
        // Speaking to the warrior with Heather escorted and all final conditions met unlocks the
        // hatch permanently, as a side effect of building the dialogue.
        if (prison.Escort && FinalQualified)
            prison = prison with { HatchUnlocked = true };
        string status = $"Living hostiles on Levels 2–98: {(FinalUnclearedFloors.Count == 0 ? "none" : string.Join(", ", FinalUnclearedFloors))}.\nIncomplete restoration: {(FinalRestorationMissing.Count == 0 ? "none" : string.Join("; ", FinalRestorationMissing))}.\nHeather's Level 95 escape: {(Heather?.Escaped == true ? "recorded" : "not yet resolved")}.";
        string law = $"‘Thank you! Heather is the Dungeon King's daughter. Her father waits on Level 100. She imprisoned me and draws power from dungeon creatures. She can teleport into regions with living hostiles and create creatures in unrepaired regions. Clear every hostile on Levels 2–98 and finish all three restoration regions to suppress those powers.’\n\n{status}\n";
        return law + (prison.HatchUnlocked
            ? "‘Heather, welcome back—with manners this time. The hatch is unlocked. Your audience with the King awaits.’"
            : prison.Escort
            ? "Heather is with you, but renewed hostiles or unfinished work must be addressed first."
            : prison.Return is { } r ? $"Heather's powers are suppressed. Find Heather on Level {r.Floor} at ({r.Position.X}, {r.Position.Y}), near the final defeat, and speak with her." : "I will watch the hatch while you finish the work.");
    }
    /// <summary>
    /// The middle sentence depends on Heather's takings: over 1,000,000, then any positive amount,
    /// then nothing at all.
    /// </summary>
    public string HeatherApologyDialogue => prison?.Apologized != true
        ? $"‘I'm sorry. My powers overwhelmed me. I created so many creatures, and you defeated them. I respect you for that. For the first time I faced a worthy opponent, and I enjoyed our battle. {(Heather?.Given > 1000000 ? "You were far more generous than I deserved. I kept every coin—apparently even villainy needs bookkeeping." : Heather?.Given > 0 ? "I took your kindness for weakness. That was rather embarrassing of me." : "You gave me nothing. Sensible, really. I owe you an apology, not invented money.")}’\nI took {Heather?.Given ?? BigInteger.Zero} lead-equivalent. I promise to settle my debt when we are reunited with my father. Her fighting, teleportation and creature-creation powers are suppressed."
        : "‘All right, I'll return to Father. Please leave out the part where I cried for pocket money.’ Heather accompanies you through a persistent escort state; speak to the Level 99 warrior.";
    /// <summary>
    /// Only works while the player is adjacent to peaceful Heather, her powers are suppressed and
    /// no apology was accepted; it records the debt as deferred and starts the escort without
    /// moving any currency.
    /// </summary>
    public EconomyResult AcceptHeatherApology()
    {
        var i = PrisonInteraction;
        if (i?.Id != "heather-apology" || prison is not { PowersSuppressed: true } || prison.Apologized)
            return new(false, "Apology already accepted or Heather is not here. No currency changed.");
        BigInteger owed = Heather!.Given;
        prison = prison with { Apologized = true, DebtDeferred = true, Escort = true };
        return new(true, $"Heather acknowledges her debt of {owed} lead-equivalent and promises to settle it with her father. Bring her to the Level 99 warrior.");
    }
    /// <summary>
    /// An unlocked hatch reports differently depending on whether the royal sanctuary record exists
    /// yet.
    /// </summary>
    public string HatchDialogue => Prison?.HatchUnlocked == true
        ? royal == null
            ? "Hatch unlocked. Use F5 to review Level 100 — Royal Sanctuary before descending."
            : "The enchantment has lifted. The Royal Sanctuary awaits below."
        : "The massive hatch is securely locked. Strange markings cover its surface, and powerful magic prevents it from opening.\n\nOnly the warrior who guards this passage knows how to release the enchantment.\n\nSpeak with the warrior in the central chamber to learn what must be done.";
    /// <summary>
    /// Any earlier pending proposal is discarded first, so a failed preview never leaves a stale
    /// one; the work happens on a capture-and-restore copy of this session.
    /// </summary>
    public DepthExpansionProposal PreviewPrisonExpansion(LootCatalog catalog)
    {
        pendingExpansion = null;
        if (TrialActive||!Player.IsAlive||floors.Count!=98)throw new InvalidOperationException("A living character in a 98-floor world is required.");
        var copy=SaveSnapshots.Restore(SaveSnapshots.Capture(this,catalog,true),catalog);
        CombatEncounter above=copy.floors[98];
        var feature=copy.Depth.Floors.Single(f=>f.Floor==98);
        var distances=DungeonGenerator.Distances(above.Map,feature.Up);
        // Cells already used on Level 98 by interactions, loot, creatures and their spawn cells,
        // and station or elevator access points cannot host the new ladder.
        var reserved=copy.interactions.Where(i=>i.Floor==98).Select(i=>i.Position).Concat(above.GroundLoot.Keys)
            .Concat(above.Creatures.SelectMany(c=>new[]{c.Position,c.SpawnPosition}))
            .Concat(copy.dungeonFeatures.Stations.Where(s=>s.Floor==98).Select(s=>s.Access.Position))
            .Concat(copy.elevators.Stations.Where(s=>s.Floor==98).Select(s=>s.Access.Position)).ToHashSet();
        if(CurrentFloor==98)reserved.Add(Player.State.Position);
        // The ladder goes to the cell farthest by path from the Level 98 up ladder that is more
        // than 3 steps away, unreserved, and at least 4 cells from every creature, with ties
        // broken by Y then X; First() throws if none remains.
        var anchor=distances.Where(x=>x.Value>3&&!reserved.Contains(x.Key)&&!above.Creatures.Any(c=>DungeonAtmosphere.Distance(c.Position,x.Key)<=3)).OrderByDescending(x=>x.Value).ThenBy(x=>x.Key.Y).ThenBy(x=>x.Key.X).First().Key;
        // The new prison record starts with the ladder facing north and every other field false,
        // null or zero.
        copy.prison=new PrisonSave(new PlayerState(anchor,CardinalDirection.North),false,false,null,false,BigInteger.Zero,false,false);
        // The copy's player is moved to the prison arrival only while the floor is built, then put
        // back, so the copy keeps its original position.
        var warriorOriginal=copy.Player.State;copy.Player.State=WarriorsPrison.Arrival;
        var floor=new CombatEncounter(new DungeonMap(WarriorsPrison.Rows()),copy.Player,WarriorsPrison.Population(copy.Depth.WorldSeed),new SeededRandom(copy.Depth.WorldSeed^99u),null,new TableLootGenerator(catalog,new SeededRandom(9901u),true,true),99,true,new IntroductoryEquipmentLoot(new SeededRandom(9902u)));
        floor.ExploredFloor.RevealLayout();copy.Player.State=warriorOriginal;copy.floors[99]=floor;
        // Creature AI on Level 99 receives the blocked cells from PrisonBlocked, and falls back to
        // default rules when the copy has none.
        copy.BindPrison();copy.BindTransportation();copy.floors[99].EnableAi(copy.AiRules??new CreatureAiRules(10,10,1),copy.PrisonBlocked(99));copy.ObserveLadders();
        var save=SaveSnapshots.Capture(copy,catalog,true);var token=Guid.NewGuid();
        // The proposal is stored with its token; ConfirmDepthExpansion must be called with that
        // token to apply the saved copy.
        pendingExpansion=(token,RescueStamp(catalog),save);
        return new(token,[$"Add only Level 99: 65×43, exactly 99 persistent guards, reciprocal Level 98 ladder at ({anchor.X},{anchor.Y}).","Preserve Levels 1–98, Heather history and all character/restoration state. No Level 100.","First upgraded save MUST use an EMPTY slot. Retain the original for rollback."]);
    }

    /// <summary>
    /// Returns this session unchanged when the prison already exists; otherwise previews and
    /// confirms in one step.
    /// </summary>
    public WorldSession ExpandPrisonWorld(LootCatalog catalog)
    {
        if (prison != null) return this;
        var proposal = PreviewPrisonExpansion(catalog);
        return ConfirmDepthExpansion(proposal.Token, catalog);
    }

    public DepthExpansionProposal PreviewCitadelExpansion(LootCatalog catalog)
    {
        pendingExpansion = null;
        // Requires a completed Sorcerer's Trial in a world of exactly 66 floors, with no trial
        // active and a living player.
        if (TrialActive||!Player.IsAlive||floors.Count!=66||!SorcererCompleted)throw new InvalidOperationException("Complete the Great Sorcerer's Trial in a 66-floor world first.");
        var copy=SaveSnapshots.Restore(SaveSnapshots.Capture(this,catalog,true),catalog);
        // The new ladder sits on the Level 66 exit cell, so items lying there must be picked up
        // first.
        if(copy.floors[66].GroundLoot.ContainsKey(WhiteCitadel.Exit66.Position))throw new InvalidOperationException("Collect dropped items at (7,9) on Level 66 before adding its ladder.");
        var p=copy.sanctuary!.Prismatic;copy.sanctuary=copy.sanctuary with{Prismatic=p with{CitadelAdded=true}};
        var placeholder=copy.Player.State;copy.Player.State=WhiteCitadel.Arrival;
        // Level 67 is built without creatures, loot generators or equipment loot, and uses its own
        // fixed seed.
        var createFloor=new CombatEncounter(new DungeonMap(WhiteCitadel.Rows()),copy.Player,Array.Empty<Creature>(),new SeededRandom(67u),null,null,67,true,null);
        // Unlike Level 99, whose layout is revealed, Level 67 starts with its discovery cleared.
        createFloor.ExploredFloor.ClearDiscovery();copy.Player.State=placeholder;copy.floors.Add(67,createFloor);
        copy.BindSanctuary();copy.BindTransportation();copy.ObserveLadders();
        var save=SaveSnapshots.Capture(copy,catalog,true);var token=Guid.NewGuid();pendingExpansion=(token,RescueStamp(catalog),save);
        return new(token,["Add peaceful Level 67, The White Citadel, connected to Level 66 at (7,9). No Level 68.","Preserve all existing floors, trial victory, ring purchases, residence and restoration.","First save MUST use an EMPTY slot. Retain the original save for rollback."]);
    }
    public bool TrialActive => trial is not null;
    public int TrialStage { get; private set; }
    public bool TrialGateOpen { get; private set; }
    public Creature? TrialPreviewCreature { get; private set; }
    /// <summary>
    /// The entry sits one cell left of the chamber's X on row 28, except at stage 0 where it is the
    /// chamber's X itself.
    /// </summary>
    public GridPosition TrialEntry => new(WizardTrial.ChamberX(TrialStage)-(TrialStage==0?0:1), 28);
    /// <summary>
    /// The gate opens only once per stage, from the entry cell, with no sorcerer trial or pending
    /// replacement session.
    /// </summary>
    public bool CanOpenTrialGate => TrialActive && !SorcererTrialActive && TrialReplacement == null && Player.IsAlive && !TrialGateOpen && Player.State.Position == TrialEntry;
    public bool OpenTrialGate()
    {
        if (!CanOpenTrialGate) return false;
        TrialGateOpen = true;
        return true;
    }

    /// <summary>
    /// While the trial is active and the gate is still shut, combat is locked; the sorcerer trial
    /// is exempt.
    /// </summary>
    internal bool TrialCombatLocked => TrialActive && !SorcererTrialActive && !TrialGateOpen;

    public WorldSession? TrialReplacement { get; private set; }
    /// <summary>
    /// True when this session was started from the previous one or the previous one names this
    /// session as its replacement.
    /// </summary>
    public bool ContinuesTrialSession(WorldSession previous) => trial?.Source == previous || previous.TrialReplacement == this;
    public bool TrialCompleted => sanctuary?.TrialCompleted == true;
    public bool BladePurchased => sanctuary?.BladePurchased == true;
    /// <summary>
    /// The exit gate is 11 cells right of the chamber's X on the same row as the entry.
    /// </summary>
    public GridPosition TrialGate => new(WizardTrial.ChamberX(TrialStage)+11, 28);
    public bool CanAdvanceTrial =>
        TrialActive && !SorcererTrialActive && TrialReplacement == null && Player.IsAlive && Current.Creatures.All(c => !c.IsAlive) && Player.State.Position == TrialGate;
    /// <summary>
    /// Stage 8 is the last; earlier stages name the species of the next stage.
    /// </summary>
    public string TrialGatePrompt => TrialStage == 8 ? "Press E here to complete the trial and return to the Knight." : "Press E here to open the next passage and face " + WizardTrial.Species[TrialStage+1].Name + ".";
    /// <summary>
    /// A cleared current chamber counts as a win before advancing: at stage 3 with every creature
    /// dead this reports 4.
    /// </summary>
    public int TrialVictories => TrialStage + (TrialActive && Current.Creatures.All(c => !c.IsAlive) ? 1 : 0);
}
