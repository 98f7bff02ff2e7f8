/*
 * Adds the handcrafted floors 33 and 34 to an adventure, and also handles ground-loot knowledge,
 * playtime and hall-of-fame text, Ivory Bazaar dice wagers and the Ivory Residence. The expansion
 * previews never touch the live session. They round-trip it through a save snapshot, change that
 * copy, capture the copy again and keep it in pendingExpansion under a fresh token; the Expand
 * methods then chain preview and ConfirmDepthExpansion. Dice and residence actions follow a
 * prepare step that stores a pending record with a token and a stamp of the player's current
 * state. ConfirmIvoryDice only resolves the wager while that stamp still matches.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;

namespace DungeonsOfDespair.GameLogic;

/// <summary>Owns the graph of generated floors for one adventure.</summary>
public sealed partial class WorldSession
{
    /// <summary>
    /// Builds floor 33 on an independent copy of the world, with three Level 32 entrances leading
    /// into it. It returns a proposal whose token identifies the stored snapshot. It throws unless
    /// the character is alive, exactly 32 floors exist and no sanctuary is present.
    /// </summary>
    public DepthExpansionProposal PreviewSanctuaryExpansion(LootCatalog catalog)
    {
        // The earlier proposal is dropped before any check, so a failed preview also invalidates
        // the previous token.
        pendingExpansion = null;
        if (!Player.IsAlive || floors.Count != 32 || sanctuary is not null)
            throw new InvalidOperationException("A living character in a 32-floor world is required.");
        // Capturing and restoring yields a separate session, so every change below lands on world
        // and a throw leaves this session as it was.
        var world = SaveSnapshots.Restore(SaveSnapshots.Capture(this, catalog, true), catalog)!;
        var last = world.floors[32];
        // Collects the floor 32 squares that entrances must avoid: interaction sites, arrival
        // squares of interactions leading to floor 32, ground-loot piles, station walls and access
        // squares, and the player's square when standing on floor 32.
        var occupied=world.interactions.Where(i=>i.Floor==32).Select(i=>i.Position)
            .Concat(world.interactions.Where(i=>i.DestinationFloor==32).Select(i=>i.Arrival!.Value.Position))
            .Concat(last.GroundLoot.Keys).Concat(world.dungeonFeatures!.Stations.Where(s=>s.Floor==32).SelectMany(s=>new[]{s.Wall,s.Access.Position})).ToHashSet(); if(CurrentFloor==32)occupied.Add(Player.State.Position);
        // First throws if floor 32 has no interaction leading up to floor 31.
        var up=world.interactions.First(i=>i.Floor==32&&i.DestinationFloor==31).Position;
        // Candidates are squares reachable from that ladder, given floor 32's sinkholes, that are
        // unoccupied, not a creature spawn and more than distance 3 from every creature. They are
        // sorted farthest from the ladder first, with ties broken by Y then X, so the same world
        // always yields the same picks.
        var entrances=EscapeConnectivity.Reachable(last.Map,up,
            world.Atmosphere.Sinkholes.Where(h=>h.Floor==32).Select(h=>h.Position))
            .Where(p=>!occupied.Contains(p) &&
                !last.Creatures.Any(c=>DungeonAtmosphere.Distance(c.Position,p)<=3||c.SpawnPosition==p))
            .OrderByDescending(p=>DungeonAtmosphere.Distance(up,p)).ThenBy(p=>p.Y).ThenBy(p=>p.X)
            .Aggregate(new List<PlayerState>(), (selected,p)=>{
                // Greedy spacing: a candidate is skipped if it lies within distance 4 of an
                // entrance already chosen, and selection stops at three.
                if(selected.Any(e=>DungeonAtmosphere.Distance(e.Position,p)<5)||selected.Count==3)return selected;
                // Each entrance faces the first cardinal direction, in enum order, whose
                // neighbouring square is walkable; First throws if none is.
                selected.Add(new PlayerState(p,Enum.GetValues<CardinalDirection>().First(d=>{var s=CardinalDirections.Step(d);return last.Map.IsWalkable(new(p.X+s.X,p.Y+s.Y));}))); return selected;});
        if(entrances.Count!=3)throw new InvalidOperationException("Three safe Level 32 entrances could not be placed; existing world unchanged.");
        world.sanctuary=new SanctuarySave(1,entrances.ToArray(),0,GoldenSanctuary.Arrival,GoldenSanctuary.Knight,
            GoldenSanctuary.ChallengeGate,GoldenSanctuary.ExitGate,true,true);
        // The copy's player is moved to the sanctuary arrival only while the floor 33 encounter is
        // built, then put back, so their real position on the current floor is kept.
        var saved=world.Player.State;world.Player.State=GoldenSanctuary.Arrival;
        // A fixed seed of 33 and an empty creature list make the sanctuary floor identical in
        // every world.
        var sanctuaryGenerated=new CombatEncounter(new DungeonMap(GoldenSanctuary.Rows()),world.Player,Array.Empty<Creature>(),new SeededRandom(33),null,null,33,true,null);
        // The new floor starts with no discovery.
        sanctuaryGenerated.ExploredFloor.ClearDiscovery(); world.Player.State=saved; world.floors.Add(33,sanctuaryGenerated);
        // Interactions are rebound only after floor 33 is in the dictionary, so the transport and
        // sanctuary bindings can see it.
        world.BindTransportation(); world.BindSanctuary();
        // AI is re-enabled on every floor, including the new one, with restrictions recomputed
        // from the copy's interactions and atmosphere.
        if (world.AiRules is not null) foreach (var e in world.floors.Values) e.EnableAi(world.AiRules, CreatureRestrictions(e.Floor, world.interactions, world.Atmosphere));
        world.ObserveLadders();
        // The stored snapshot of the expanded copy is what the proposal stands for; the copy
        // object itself is discarded.
        var snapshot=SaveSnapshots.Capture(world,catalog,true);
        var token=Guid.NewGuid(); pendingExpansion=(token,RescueStamp(catalog),snapshot);
        return new(token,new[]{"Add handcrafted Level 33: The Golden Sanctuary. Existing Levels 1–32 stay unchanged.",
            "Three Level 32 entrances converge on one fixed Level 33 square; one upward ladder remembers the entrance used.",
            "Peaceful Wizard Knight, per-floor 95% exploration qualification. Trial and future exit stay locked; no elevator, hazards or transportation shortcuts.",
            "First save MUST use an EMPTY slot. Preserve the current slot as rollback."});
    }
    /// <summary>
    /// Returns this session unchanged once a sanctuary exists. A world that does not have 32 floors
    /// is first run through ExpandJadeWorld. The result comes from ConfirmDepthExpansion, so
    /// callers must continue with the returned session.
    /// </summary>
    public WorldSession ExpandSanctuaryWorld(LootCatalog catalog)
    {
        if(sanctuary is not null)return this;
        var start=floors.Count==32?this:ExpandJadeWorld(catalog);
        var proposal=start.PreviewSanctuaryExpansion(catalog);
        return start.ConfirmDepthExpansion(proposal.Token,catalog);
    }
    /// <summary>
    /// Null when neither set holds anything; otherwise a version 1 record with both sets in order.
    /// </summary>
    public GroundKnowledgeSave? GroundKnowledge=>pendingGround.Count+confirmedGround.Count==0 ?null
        :new(1,Ordered(pendingGround),Ordered(confirmedGround));
    /// <summary>
    /// A pile counts as collectible if its floor exists and it holds a stack with positive quantity
    /// that is not a broken weapon; broken non-weapon equipment still counts.
    /// </summary>
    private bool Collectible(HazardLocation location)=>floors.TryGetValue(location.Floor,out var floor)
        && floor.GroundLoot.TryGetValue(location.Position,out var pile)
        && pile.Stacks.Any(s=>s.Quantity>0&&s.Equipment is not {IsBroken:true,Definition.Kind:EquipmentKind.Weapon});
    /// <summary>
    /// Registers itself as every floor's GroundChanged callback, so later loot changes rerun it. It
    /// prunes both sets of piles that are no longer collectible. Then it marks visible, collectible
    /// piles on the current floor as pending unless they are already confirmed. It does nothing
    /// while dungeonFeatures is null.
    /// </summary>
    public void ObserveGroundLoot()
    {
        if(dungeonFeatures is null)return;
        foreach(var floor in floors.Values)floor.GroundChanged=ObserveGroundLoot;
        pendingGround.RemoveWhere(p=>!Collectible(p));confirmedGround.RemoveWhere(p=>!Collectible(p));
        foreach(var point in Current.GroundLoot.Keys){var location=new HazardLocation(CurrentFloor,point);
            if(Current.ExploredFloor.IsVisible(point)&&Collectible(location)&&!confirmedGround.Contains(location))pendingGround.Add(location);}
    }
    /// <summary>
    /// Merges the saved sets into the existing ones instead of replacing them; a null save changes
    /// nothing.
    /// </summary>
    internal void RestoreGroundKnowledge(GroundKnowledgeSave? knowledge)
    {if(knowledge is null)return;pendingGround.UnionWith(knowledge.Pending);confirmedGround.UnionWith(knowledge.Confirmed);}
    /// <summary>
    /// A location moves to confirmed only if it is still collectible and currently pending; other
    /// saved confirmations are ignored.
    /// </summary>
    internal void ConfirmSavedGround(GroundKnowledgeSave? saved)
    {if(saved is null)return;foreach(var p in saved.Confirmed)if(Collectible(p)&&pendingGround.Remove(p))confirmedGround.Add(p);}
    public string? HallDisplayName { get; private set; }
    /// <summary>
    /// Accepts 0 to 2000 ms per call; the checked sum throws OverflowException instead of wrapping.
    /// </summary>
    public void AddActiveGameplay(long milliseconds)
    {
        if (milliseconds is < 0 or > 2000) throw new ArgumentOutOfRangeException(nameof(milliseconds));
        Playtime = Playtime with { ActiveMilliseconds = checked(Playtime.ActiveMilliseconds + milliseconds) };
    }
    /// <summary>
    /// Playtime carries over only when ContinuesTrialSession accepts the previous session;
    /// otherwise the current value is kept.
    /// </summary>
    public void ContinuePlaytimeFrom(WorldSession previous) { if (ContinuesTrialSession(previous)) Playtime = previous.Playtime; }
    /// <summary>
    /// Requires a recorded Level 100 completion. A rejected input leaves HallDisplayName as it was
    /// and passes back the normalizer's error.
    /// </summary>
    public bool SetHallDisplayName(string? input, out string? error)
    {
        if (Royal?.Completion is null) { error="Complete Level 100 before preparing a public name."; return false; }
        if(!PublicHallName.TryNormalize(input,out var normalized,out error))return false;
        HallDisplayName=normalized;return true;
    }
    /// <summary>
    /// Active time is recorded as null when earlier history is unavailable; the observed total is
    /// always kept next to it.
    /// </summary>
    private HallStatistics CaptureHallStatistics()
    {
        int version = 1;
        long? active = Playtime.HistoricalUnavailable ? null : Playtime.ActiveMilliseconds;
        return new(version, active, Playtime.ActiveMilliseconds, Player.Experience,
            null, CompletionAppraisal.Appraise(this), royal.Repayment, TrialCompleted, SorcererCompleted, FinalQualified, Residence?.Owned == true);
    }
    /// <summary>
    /// Integer division drops the milliseconds and hours do not wrap: 3,725,400 ms gives 3725 s,
    /// which formats as "1h 2m 5s".
    /// </summary>
    public static string FormatPlaytime(long milliseconds)
    {
        var seconds = milliseconds / 1000;
        return $"{seconds / 3600}h {(seconds / 60) % 60}m {seconds % 60}s";
    }
    /// <summary>
    /// Before completion it shows the live playtime. Afterwards it shows the frozen completion
    /// record, with the debt outcome falling back to Royal.Repayment when no statistics were
    /// stored.
    /// </summary>
    public string HallPreview()
    {
        var completion = Royal?.Completion;
        if (completion is null) return "Level 100 not yet completed\nActive gameplay: " + FormatPlaytime(Playtime.ActiveMilliseconds)
            + (Playtime.HistoricalUnavailable ? " (since tracking began; earlier time unavailable)" : "");
        var statistics = completion.HallStatistics;
        string text = $"Completion achieved: Level 100\nPublic name: {HallDisplayName ?? "Not set"}\n" +
            $"Completed: {completion.CompletedUtc:u}\nCharacter level: {completion.Level}\n" +
            $"Coin wealth: {completion.CoinValue} lead\nHeather donations: {completion.Donations} lead\n" +
            $"Heather forgiveness: {completion.Forgiven} lead\nDebt outcome: {statistics?.Repayment ?? Royal.Repayment}\n";
        if (statistics is null) return text + "Historical gameplay time, experience and wealth appraisal: unavailable. Original completion record preserved.";
        // With no historical total, the observed milliseconds are shown in its place.
        return text + $"Active gameplay: {(statistics.ActiveMilliseconds is { } ms ? FormatPlaytime(ms) : "Historical total unavailable; observed " + FormatPlaytime(statistics.ObservedActiveMilliseconds))}\n" +
            $"Experience: {statistics.Experience}\nEquipped appraisal: {statistics.Wealth.Equipped} lead\n" +
            $"Unsold inventory appraisal: {statistics.Wealth.Inventory} lead\nResidence storage appraisal: {statistics.Wealth.Residence} lead\n" +
            $"Total wealth: {statistics.Wealth.Total} lead\nUnpriced item quantity excluded: {statistics.Wealth.UnpricedQuantity}\n" +
            $"Lifetime creature defeats: unavailable\nFrozen at first completion. Local preview only; nothing is submitted.";
    }

    public bool HasIvoryBazaar => floors.ContainsKey(34);
    /// <summary>
    /// Builds floor 34 on a snapshot copy in the same way as the sanctuary preview. It requires a
    /// living character outside the trial, exactly 33 floors and an existing sanctuary.
    /// </summary>
    public DepthExpansionProposal PreviewIvoryExpansion(LootCatalog catalog)
    {
        pendingExpansion = null;
        if (TrialActive || !Player.IsAlive || floors.Count != 33 || sanctuary is null) throw new InvalidOperationException("A living character in a 33-floor world, outside the trial, is required.");
        var world = SaveSnapshots.Restore(SaveSnapshots.Capture(this, catalog, true), catalog)!;
        var saved = world.Player.State; world.Player.State = IvoryBazaar.Arrival;
        var generated = new CombatEncounter(new DungeonMap(IvoryBazaar.Rows()), world.Player, Array.Empty<Creature>(), new SeededRandom(34), null, null, 34, true, null);
        generated.ExploredFloor.ClearDiscovery(); world.Player.State = saved; world.floors.Add(34, generated);
        world.BindTransportation();world.BindSanctuary();
        var snapshot = SaveSnapshots.Capture(world, catalog, true);
        var token = Guid.NewGuid(); pendingExpansion = (token, RescueStamp(catalog), snapshot);
        // The third line depends on whether the copy records a completed trial.
        return new(token, new[]{"Add Level 34: The Ivory Bazaar, a peaceful white-brick marketplace with six venues.",
            "All previous floor layouts, creatures, items, exploration and trial completion remain intact.",
            world.TrialCompleted?"Your completed trial unlocks the Level 33 exit now. No Eternal Blade purchase is required.":"The Level 33 exit remains locked until you complete the trial.",
            "No elevators or Level 35 passage. No automatic save. First save MUST use an EMPTY slot; preserve the current slot as rollback."});
    }
    /// <summary>
    /// Returns this session if floor 34 already exists; a missing sanctuary is added first, which
    /// can itself expand the Jade world.
    /// </summary>
    public WorldSession ExpandIvoryWorld(LootCatalog catalog)
    {
        if (HasIvoryBazaar) return this; var start = sanctuary is null ? ExpandSanctuaryWorld(catalog) : this;
        var proposal=start.PreviewIvoryExpansion(catalog); return start.ConfirmDepthExpansion(proposal.Token,catalog);
    }

    /// <summary>
    /// Dice are offered only on floor 34, outside the trial, to a living player whose available
    /// interaction is "ivory-games".
    /// </summary>
    private bool AtDice => !TrialActive && Player.IsAlive && CurrentFloor == 34 && AvailableInteraction?.Id == "ivory-games";
    /// <summary>
    /// Joins the transition revision, turn number, position state, hit points and inventory (sorted
    /// by id, with quantity and durability). Any move, turn, damage or inventory change between
    /// quote and confirmation changes the stamp.
    /// </summary>
    private string DiceStamp() => $"{TransitionRevision}|{Current.TurnNumber}|{Player.State}|{Player.CurrentHitpoints}|"
        + string.Join(";", Player.Inventory.Stacks.OrderBy(s => s.Definition.Id).Select(s => $"{s.Definition.Id}:{s.Quantity}:{s.Equipment?.Durability}"));
    public void CancelIvoryDice() => pendingDice = null;
    /// <summary>
    /// Validates the bet and stake and stores a pending wager, returning Guid.Empty with a reason
    /// on rejection. Both outcome inventories are computed here. For example, with a balance of
    /// 1000, a stake of 100 and a multiplier of 6, loss leaves 900 and a win 900 + 600 = 1500.
    /// Rules validation runs outside the try block.
    /// </summary>
    public DiceQuote PrepareIvoryDice(IvoryBet bet, BigInteger stake, IvoryDiceRules? rules = null)
    {
        pendingDice = null;
        rules ??= IvoryDiceRules.Default;
        rules.Validate();
        if (!AtDice) return new(Guid.Empty, false, "Visit the Hall of Games while alive. Nothing wagered.");
        if (!Enum.IsDefined(bet) || stake < rules.MinimumStake || stake > rules.MaximumStake)
            return new(Guid.Empty, false, $"Choose a listed bet and a whole stake of {rules.MinimumStake}–{rules.MaximumStake} lead-equivalent.");
        var balance = Player.Inventory.CoinValueLead;
        if (balance < stake) return new(Guid.Empty, false, "Insufficient fictional coins. Nothing wagered.");
        try
        {
            var onLoss = BalanceToCarry(balance - stake);
            // The multiplier covers the whole payout including the stake, which is why the stake
            // is removed first.
            var onWin = BalanceToCarry(balance - stake + stake * IvoryDice.Multiplier(bet));
            var token = Guid.NewGuid();
            pendingDice = new PendingDice(token, DiceStamp(), bet, stake, onLoss, onWin);
            return new(token, true, $"{IvoryDice.Name(bet)} · Stake: {stake} lead-equivalent\n" +
                $"Win chance: {IvoryDice.WinningOutcomes(bet)}/36 ({IvoryDice.WinningOutcomes(bet) * 100m / 36:0.00}%).\n" +
                $"Winning payout: {stake * IvoryDice.Multiplier(bet)} lead ({IvoryDice.Multiplier(bet)}×, INCLUDING your stake). Loss: {stake} lead.\n" +
                "House advantage: 1/6 (16.67%). Two fair six-sided dice. Fictional earned coins only.\n" +
                $"Balance: {balance} → {balance - stake} on loss, or {balance - stake + stake * IvoryDice.Multiplier(bet)} on win.\n" +
                "No roll or payment occurs until confirmation.");
        }
        catch (ArgumentException e) { return new(Guid.Empty, false, e.Message); }
    }
    public DiceResult ConfirmIvoryDice(Guid token)
    {
        // The pending wager is taken and cleared before any check, so a token resolves at most
        // once.
        var pending = pendingDice; pendingDice = null;
        if (pending is null || pending.Token != token || !AtDice || pending.Stamp != DiceStamp())
            return new(false, "Wager expired, cancelled or already resolved. Nothing charged or rolled.", 0, 0, BigInteger.Zero);
        // Any payout above zero counts as a win.
        var (first, second) = Current.RollIvoryDice();
        var payout = IvoryDice.Payout(pending.Bet, pending.Stake, first, second);
        // The inventory is swapped for the contents precomputed at quote time; the matching stamp
        // ensures the inventory has not changed since then.
        Player.Inventory.ReplaceContents(payout > 0 ? pending.Win : pending.Loss);
        return new(true, $"Dice: {first} + {second} = {first + second}. {IvoryDice.Name(pending.Bet)}: {(payout > 0 ? "win" : "loss")}.\n" +
            $"Stake {pending.Stake} lead · Total payout {payout} lead (includes stake).\n" +
            $"Balance: {Player.Inventory.CoinValueLead} lead. No automatic save.", first, second, payout);
    }

    /// <summary>
    /// Storage and bookshelf share one weight pool.
    /// </summary>
    public System.Numerics.BigInteger ResidenceWeight=>residenceStorage.WeightGrams+residenceBooks.WeightGrams;

    /// <summary>
    /// Always true off floor 34 or before the residence exists. Otherwise the gate square is
    /// passable only when the residence is owned and the gate is open, inside squares need
    /// ownership, and squares outside are always allowed.
    /// </summary>
    internal bool ResidenceAllows(GridPosition p)=>CurrentFloor!=34||!residenceAdded
        ||((p!=IvoryResidence.Gate&&(!IvoryResidence.Inside(p)||residenceOwned))||(residenceOwned&&residenceGateOpen));

    /// <summary>
    /// Null until the residence is added; otherwise a version 1 record of ownership, gate state and
    /// both containers.
    /// </summary>
    public ResidenceSave? Residence=>!residenceAdded?null:new(1,residenceOwned,residenceGateOpen,
        residenceStorage.Stacks.Select(SaveSnapshots.Item).ToArray(),residenceBooks.Stacks.Select(SaveSnapshots.Item).ToArray());
    public IReadOnlyList<LootStack> ResidenceItems(bool books)=>(books?residenceBooks:residenceStorage).Stacks;
    public void CancelResidence() => pendingResidence = null;
    /// <summary>
    /// Any saved record marks the residence as added, even one that is not owned.
    /// </summary>
    private void RestoreResidence(ResidenceSave? r,LootCatalog catalog){ if(r is null)return;residenceAdded=true;residenceOwned=r.Owned;residenceGateOpen=r.GateOpen;residenceStorage.ReplaceContents(r.Storage.Select(i=>SaveSnapshots.RestoreItem(i,catalog)));residenceBooks.ReplaceContents(r.Books.Select(i=>SaveSnapshots.RestoreItem(i,catalog)));}

    private void BindResidence()
    {
        // Drops every interaction whose id starts with "residence-" before appending
        // IvoryResidence.Sites, so repeated binding does not duplicate the sites.
        if (residenceAdded) interactions = interactions.Where(i=>!i.Id.StartsWith("residence-")).Concat(IvoryResidence.Sites).ToArray();
    }

    private bool ResidenceAccess(string site)=>Player.IsAlive&&CurrentFloor==34&&residenceAdded&&AvailableInteraction?.Id==site;

    /// <summary>
    /// Any pending residence action is cancelled first. The gate cannot be toggled at all while the
    /// player stands on its square.
    /// </summary>
    public string ToggleResidenceGate()
    {
        CancelResidence();
        if(!ResidenceAccess("residence-gate")||!residenceOwned)return "The steel gate is locked. Purchase the residence first.";
        if(Player.State.Position==IvoryResidence.Gate)return "Step clear of the gate before closing it.";
        residenceGateOpen=!residenceGateOpen; return residenceGateOpen?"The steel gate opens.":"The steel gate closes.";
    }
    /// <summary>
    /// Fully restores HP and MP for the owner standing inside the residence at the bed; otherwise
    /// it only cancels any pending action.
    /// </summary>
    public string RestAtResidence(){ CancelResidence();
        if(!residenceOwned||!IvoryResidence.Inside(Player.State.Position)||!ResidenceAccess("residence-bed"))return "Only the living owner may rest inside the residence.";
        Player.RestoreHitpoints(Player.MaximumHitpoints);Player.RestoreMagicPoints(Player.MaximumMagicPoints);
        return $"Restored HP to {Player.CurrentHitpoints}/{Player.MaximumHitpoints} and MP to {Player.CurrentMagicPoints}/{Player.MaximumMagicPoints}. Equipment is unchanged.";}
    /// <summary>
    /// Serializes floor, state, vitals, inventory, equipped ids, ring slots and residence contents
    /// into JSON, stored with each prepared residence action.
    /// </summary>
    private string ResidenceStamp()=>JsonSerializer.Serialize(new {CurrentFloor,Player.State,Player.CurrentHitpoints,Player.CurrentMagicPoints,Inventory=Player.Inventory.Stacks.Select(SaveSnapshots.Item),Player.Equipment.PrimaryId,Player.Equipment.BackupId,Player.Equipment.BodyId,Player.RingSlots,Residence});
    /// <summary>
    /// Validates an action without changing anything, throwing InvalidOperationException on any
    /// broken rule. From is always the player's new inventory and To the container's new contents;
    /// a purchase leaves To empty.
    /// </summary>
    private (LootStack[] From,LootStack[] To,bool Book,string Text) ResidencePlan(string action,string? id,BigInteger quantity)
    {
        if(action=="buy"){if(!ResidenceAccess("residence-gate")||residenceOwned)throw new InvalidOperationException("Purchase unavailable or residence already owned.");
            if(Player.Inventory.CoinValueLead<250_000)throw new InvalidOperationException("Insufficient funds: residence costs 250,000 lead-equivalent.");
            // The price is charged by rebuilding the coin stacks as the canonical coins for the
            // balance minus 250,000.
            return(CoinTransactions.ReplaceCoins(Player.Inventory.Stacks,CoinTransactions.Canonical(Player.Inventory.CoinValueLead-250_000)).ToArray(),
                Array.Empty<LootStack>(),false,"Buy the Ivory Residence for 250,000 lead-equivalent. Permanent ownership, free rest, secure storage and bookshelf. Exact change; no fees or resale.");}
        // Direction and container come from the action's prefix and suffix; the next line rejects
        // any other action.
        bool book=action.EndsWith("-books"),deposit=action.StartsWith("deposit-");
        if(action is not("deposit-books"or"withdraw-books"or"deposit-storage"or"withdraw-storage"))throw new InvalidOperationException("Invalid transfer.");
        if(!residenceOwned||!IvoryResidence.Inside(Player.State.Position)||!ResidenceAccess(book?"residence-books":"residence-storage"))
            throw new InvalidOperationException("Use the appropriate furniture inside your residence.");
        var home=book?residenceBooks:residenceStorage; var fromInventory=deposit?Player.Inventory:home; var toInventory=deposit?home:Player.Inventory;
        // The quantity must be positive, no more than the stack holds and at most 128 decimal
        // digits long.
        if(id is null||fromInventory.Find(id)is not {} item||quantity<=0||quantity>item.Quantity||quantity.ToString().Length>128)throw new InvalidOperationException("Invalid item or quantity.");
        // Trial potions are never stored, and the bookshelf takes only spellbook ids.
        if(item.Definition.Category==ItemCategory.TrialPotion||(book&&!IvoryResidence.IsBook(item.Definition.Id)))throw new InvalidOperationException("The bookshelf accepts only physical spellbooks; trial items cannot be stored.");
        if(deposit&&(Player.Equipment.PrimaryId==id||Player.Equipment.BackupId==id||Player.Equipment.BodyId==id||Player.RingSlots.Contains(id)))
            throw new InvalidOperationException("Unequip this item before storing it.");
        // The cap covers both containers: at 240,000 g stored, depositing 5 items of 2,500 g
        // reaches 252,500 g and is refused.
        if(deposit&&ResidenceWeight+(BigInteger)item.Definition.UnitWeightGrams*quantity>250_000)throw new InvalidOperationException("Residence storage capacity is 250,000 grams, shared with the bookshelf.");
        if(!deposit&&!Player.CanCarry(Player.Inventory.WeightGrams+(BigInteger)item.Definition.UnitWeightGrams*quantity))throw new InvalidOperationException("Not enough carrying capacity.");
        // The transfer runs on new LootPile copies, so the real inventory and container stay
        // untouched while planning.
        var from=new LootPile(fromInventory.Stacks);var to=new LootPile(toInventory.Stacks);from.Remove(id,quantity);to.Add(item with{Quantity=quantity});
        // Deposits and withdrawals are reordered so From is always the inventory side.
        return(deposit?from.Stacks.ToArray():to.Stacks.ToArray(),deposit?to.Stacks.ToArray():from.Stacks.ToArray(),book,$"{(deposit?"Deposit":"Withdraw")} {quantity} × {item.Definition.Name}. No payment or turn cost.");
    }
    /// <summary>
    /// Runs the plan purely to validate and to produce its text, then records the token, stamp,
    /// action, item and quantity. Only InvalidOperationException and ArgumentException become a
    /// refused quote; other exceptions propagate.
    /// </summary>
    public ResidenceQuote PrepareResidence(string action,string? item=null,BigInteger quantity=default)
    {
        pendingResidence=null;
        try{var plan=ResidencePlan(action,item,quantity);var token=Guid.NewGuid();pendingResidence=(token,ResidenceStamp(),action,item,quantity);return new(token,true,plan.Text);}
        catch(Exception e) when (e is InvalidOperationException or ArgumentException){return new(Guid.Empty,false,e.Message);}
    }
}
