/*
 * Places the restoration contractor on a floor, offers its base and worker interactions, sells
 * four restoration contracts and advances their per-floor work. It also previews
 * returning-creature changes for deeper floors and runs the royal family's closing dialogue and
 * debt settlement. Restoration progress lives in the shared Restoration save:
 * PrepareRestorationContract builds an updated plan that only AcceptRestoration stores, and
 * AdvanceRestorationStep then adds one move at a time to whichever floor SelectedWork picks. The
 * creature preview edits copies of a captured snapshot and only leaves the result in
 * pendingExpansion. RoyalDialogue must reach the King before SettleRoyalDebt will act, since it
 * sets KingHeard and may resolve the repayment first.
 */
using System.Numerics;
namespace DungeonsOfDespair.GameLogic;

public sealed partial class WorldSession
{
    /// <summary>
    /// Walks the squares EscapeConnectivity.Reachable returns for the anchor and this floor's
    /// sinkholes, nearest first with ties broken by Y then X. It returns the first square that is
    /// unprotected, more than distance 1 from every sinkhole, and has an in-bounds, non-walkable,
    /// unprotected cardinal neighbour. That neighbour becomes the alcove wall, and the player must
    /// stand on the access square facing it. The fixed ordering gives the same site for the same
    /// map.
    /// </summary>
    internal ContractorSite FindContractorSite(int floor)
    {
        // Level 34 anchors on the bazaar descent; every other floor uses the ivory-exit
        // interaction, and First throws if none is registered.
        DungeonMap map=floors[floor].Map; GridPosition anchor=floor==34?ForgottenKingdom.BazaarDescent:interactions.First(n=>n.Id=="ivory-exit").Position;
        // With no Atmosphere, no sinkholes are considered.
        var sinkholes=(Atmosphere?.Sinkholes??Array.Empty<Sinkhole>()).Where(s=>s.Floor==floor).Select(s=>s.Position).ToHashSet();
        var escape=EscapeConnectivity.Reachable(map,anchor,sinkholes);
        IEnumerable<GridPosition> clocks=interactions.Where(n=>n.Id=="ivory-clock").Select(n=>n.Position).Concat(interactions.Where(n=>n.Id=="crown-clock").Select(n=>n.Position));
        // Clocks, the wall and access square of every feature and elevator station, and the square
        // each creature stands on are kept free of the contractor. This stops the alcove from
        // overlapping anything the player must reach.
        var protectedPositions=clocks.Concat(dungeonFeatures?.Stations.Where(s=>s.Floor==floor).SelectMany(s=>new[]{s.Wall,s.Access.Position})??Array.Empty<GridPosition>()).Concat(elevators?.Stations.Where(s=>s.Floor==floor).SelectMany(s=>new[]{s.Wall,s.Access.Position})??Array.Empty<GridPosition>()).Concat(floors[floor].Creatures.Select(c=>c.Position)).ToHashSet();
        foreach(var access in escape.OrderBy(p=>DungeonAtmosphere.Distance(p,anchor)).ThenBy(p=>p.Y).ThenBy(p=>p.X))
        {
            // Besides protected squares, this rejects any access square within distance 1 of a
            // sinkhole.
            if(protectedPositions.Contains(access)||sinkholes.Any(s=>DungeonAtmosphere.Distance(s,access)<=1))continue;
            // Directions are tried in enum order, so the first qualifying neighbour in that order
            // wins; the bounds check comes first so only squares on the map are tested.
            foreach(var direction in Enum.GetValues<CardinalDirection>()){var step=CardinalDirections.Step(direction);var wall=new GridPosition(access.X+step.X,access.Y+step.Y);if(wall.X>=0&&wall.Y>=0&&wall.X<map.Width&&wall.Y<map.Height&&!map.IsWalkable(wall)&&!protectedPositions.Contains(wall))return new ContractorSite(floor,wall,new PlayerState(access,direction));}
        }
        // Reached only when every reachable square fails the tests; there is no fallback site.
        throw new InvalidOperationException($"No safe contractor alcove on Level {floor}.");
    }
    public IReadOnlyList<WorldInteraction> ContractorInteractions
    {
        get
        {
            // Without both a base and a current work location, no contractor interaction is
            // offered.
            var base1=ContractorBase;var work=ContractorLocation;if(base1==null||work==null)return Array.Empty<WorldInteraction>();
            var b=new WorldInteraction("restoration-base",34,base1.Wall,"Restoration contractor · base notice","E · contracts and current work location",null,null);
            // The worker entry is added only when work is off Level 34; on Level 34 the base
            // notice alone is shown.
            return work.Floor==34?[b]:[b,new WorldInteraction("restoration-worker",work.Floor,work.Wall,"Restoration contractor","E · ask about progress",null,null)];
        }
    }
    bool ContractorCanInteract(WorldInteraction site)
    {
        var z=site.Id=="restoration-base"?ContractorBase:ContractorLocation;
        // The player's state must equal the stored access state, which was built from the access
        // square and the direction facing the wall, so standing nearby is not enough.
        return (site.Id is "restoration-base" or "restoration-worker")&&z!=null&&z.Floor==CurrentFloor&&Player.State==z.Access&&Player.IsAlive&&!TrialActive;
    }
    public bool AtContractor => ContractorInteractions.Any(ContractorCanInteract);
    public string RestorationDialogue
    {
        get
        {
            var sb=new List<string>{"Restoration contractor · shared crew. One successful step advances only one contract. Eligible upper work has priority; otherwise the crew works on rehabilitation. Skipped floors retain their individual progress."};
            var work=SelectedWork();
            for(int kind=0;kind<4;kind++)
            {
                // Each contract spans 31 floors from its first floor; a first floor of 2 gives
                // Levels 2 to 32, matching first+30 in the heading.
                int first=RestorationRules.First(kind),rate=RestorationRules.Rate(kind);var floorsInPlan=Enumerable.Range(first,31).ToArray();
                // A floor counts as done only when its progress equals the per-floor rate exactly.
                var done=floorsInPlan.Where(f=>RestorationRules.Progress(Restoration,kind,f)==rate).ToArray();var remaining=floorsInPlan.Except(done).ToArray();
                // A remaining floor is blocked when it has not been generated or still holds a
                // living creature.
                var blocked=remaining.Where(f=>!floors.TryGetValue(f,out var pending)||pending.Creatures.Any(c=>c.IsAlive)).ToArray();
                bool bought=Restoration is not null&&RestorationRules.Purchased(Restoration,kind);
                var cost=kind==0?"5,000 copper (500,000 lead or 50 silver)":kind==1?"10,000 copper (1,000,000 lead or 1 gold)":kind==2?"30,000 copper (3,000,000 lead or 3 gold)":"50,000 copper (5,000,000 lead or 5 gold)";
                // current is 0 when the selected work belongs to another contract or nothing is
                // selected; the status line below treats 0 as no active floor.
                int current=work is {} w&&w.Kind==kind?w.Floor:0;
                sb.Add($"{ContractName(kind)} · Levels {first}–{first+30} · total prepaid {cost} · {(bought?"PURCHASED":"not purchased")} · {rate} moves per floor.");
                if(kind==1)sb.Add("Structural restoration includes repairing damaged masonry, sealing sinkholes, and restoring the elevators to reliable working order. Elevator repairs are included in the quoted price.");
                if(kind>=2)sb.Add("Full restoration includes structural repairs, lighting, environmental cleanup, and elevator repairs. All work is included in the quoted price.");
                if(kind>0&&done.Length>0)sb.Add("On completed floors, existing elevators have been serviced and restored to reliable working order along with the other improvements.");
                sb.Add("Completed floors: "+(done.Length==0?"none":string.Join(", ",done))+"\nRemaining floors: "+(remaining.Length==0?"none · COMPLETE":string.Join(", ",remaining))+"\nSkipped due to creatures / unavailable: "+(blocked.Length==0?"none":string.Join(", ",blocked)));
                // Example: rate 40 with 15 recorded moves on the active floor reports 25 moves
                // remaining. With no active floor, the text depends on whether every remaining
                // floor is blocked.
                if(bought&&remaining.Length>0)sb.Add(current>0?$"Current active floor: {current}. Moves remaining: {rate-RestorationRules.Progress(Restoration,kind,current)}.":remaining.Length==blocked.Length?"Waiting for safe work. All partial progress retained.":"Queued for shared crew; partial progress retained.");
            }
            sb.Add("Structural work requires completed upper electrical restoration. Repairs preserve original masonry, architecture, creatures and loot; structural work and rehabilitation permanently fill sinkholes. Returning creatures never reverse completed repairs.");
            return string.Join("\n",sb);
        }
    }
    /// <summary>
    /// Rebuilds a save in version 2 form with one progress entry per floor: electrical and
    /// structural for Levels 2–32, rehabilitation for 35–65 and abyss for 68–98, each read through
    /// RestorationRules.Progress. The arrays are new, so callers can change them without altering
    /// the save passed in.
    /// </summary>
    RestorationSave Modern(RestorationSave r)=>r with{Version=2,ElectricalWork=Enumerable.Range(2,31).Select(f=>RestorationRules.Progress(r,0,f)).ToArray(),StructuralWork=Enumerable.Range(2,31).Select(f=>RestorationRules.Progress(r,1,f)).ToArray(),RehabilitationWork=Enumerable.Range(35,31).Select(f=>RestorationRules.Progress(r,2,f)).ToArray(),AbyssWork=Enumerable.Range(68,31).Select(f=>RestorationRules.Progress(r,3,f)).ToArray()};
    /// <summary>
    /// Maps the two-way choice onto contract kinds: true is structural (1), false is electrical
    /// (0).
    /// </summary>
    internal RestorationSave PrepareRestoration(bool structural)=>PrepareRestorationContract(structural?1:0);
    /// <summary>
    /// Validates the purchase and returns an updated plan without storing it; Restoration changes
    /// only when AcceptRestoration receives the result.
    /// </summary>
    internal RestorationSave PrepareRestorationContract(int kind)
    {
        if(!AtContractor||!HasIvoryBazaar||kind<0||kind>3)throw new ArgumentException("Visit the contractor/base.");
        // Since && binds tighter than ||, this rejects a contract already bought, or a structural
        // contract while ElectricalRestorationLevels2To32Completed is false.
        var current=Restoration;if(current!=null&&RestorationRules.Purchased(current,kind)||kind==1&&!ElectricalRestorationLevels2To32Completed)throw new ArgumentException("Contract already purchased or electrical prerequisite incomplete. No charge.");
        // Rehabilitation and abyss contracts need their last floor, 65 or 98, to exist already.
        if(kind==2&&!floors.ContainsKey(65))throw new ArgumentException("Add Levels 35–65 through the existing expansion before hiring rehabilitation.");
        if(kind==3&&!floors.ContainsKey(98))throw new ArgumentException("Expand through Level 98 first.");
        // With no prior save, a default one at ContractorBase is modernised, so the plan is always
        // in per-floor form.
        var r=Modern(Restoration??new RestorationSave(1,false,1,false,1,0,ContractorBase));
        // Each purchase flag is OR-ed, so buying one contract keeps every earlier purchase.
        return r with{ElectricalPurchased=r.ElectricalPurchased||kind==0,StructuralPurchased=r.StructuralPurchased||kind==1,RehabilitationPurchased=r.RehabilitationPurchased||kind==2,AbyssPurchased=r.AbyssPurchased||kind==3};
    }
    internal void AcceptRestoration(RestorationSave plan)
    {
        // RestorationRevision rises on each accepted plan and on each completed floor.
        Restoration=plan;RestorationRevision++;
    }
    /// <summary>
    /// The last floor of the unbroken run of finished floors from Level 2; 1 when Level 2 is unfinished.
    /// </summary>
    static int CompletedThrough(int[] work,int kind)=>RestorationRules.FirstFloor-1+work.TakeWhile(m=>m==RestorationRules.Rate(kind)).Count();
    void AdvanceRestorationStep()
    {
        // No work happens during the trial, after death, or when SelectedWork finds nothing to do.
        if(TrialActive||!Player.IsAlive||SelectedWork() is not({} work))return;
        var r=Modern(Restoration);int kind=work.Kind,floor=work.Floor,rate=RestorationRules.Rate(kind);
        var moves=kind switch{0=>r.ElectricalWork,1=>r.StructuralWork,2=>r.RehabilitationWork,_=>r.AbyssWork};
        // The index is relative to the contract's first floor; with a first floor of 35, Level 40
        // is entry 5.
        moves[floor-RestorationRules.First(kind)]++;
        // Moves holds the count modulo the rate, so it returns to 0 on the finishing step; with
        // rate 40, move 39 stores 39 and move 40 stores 0. ElectricalThrough and StructuralThrough
        // are recomputed from the leading finished floors.
        r=r with{ElectricalThrough=CompletedThrough(r.ElectricalWork,0),StructuralThrough=CompletedThrough(r.StructuralWork,1),Moves=moves[floor-RestorationRules.First(kind)]%rate,Worker=ContractorLocation};
        // Stored before the completion check so SelectedWork in the message already sees this
        // floor as finished and names the next one.
        Restoration=r;
        // Only completions of kind above 0 apply structural repairs; electrical completion updates
        // progress and the message alone.
        if(moves[floor-RestorationRules.First(kind)]==rate){if(kind>0)ApplyStructuralRepairs();
        RestorationRevision++;restorationMessage=$"{ContractName(kind)} complete on Level {floor}. {(SelectedWork() is {} next?$"Shared crew now assigned to Level {next.Floor}.":"Waiting for safe work or all purchased work complete.")}";}
    }
    public DepthExpansionProposal PreviewReturningCreatures(LootCatalog catalog)
    {
        // pendingExpansion is cleared first, so a failed preview leaves nothing to confirm; the
        // preview needs exactly 45 floors.
        pendingExpansion=null;if(TrialActive||!Player.IsAlive||floors.Count!=45)throw new InvalidOperationException("A living character in a 45-floor world outside the trial is required.");
        // Edits go into saved, a separate array of the snapshot's floors, and enter the save only
        // after every floor is processed.
        var save=SaveSnapshots.Capture(this,catalog,true);var saved=save.Floors.ToArray();var report=new List<string>();int changed=0;
        foreach(var floor in save.Floors.Where(f=>f.Id>=35))
        {
            var creatures=floor.Creatures.ToList();var encounter=floors[floor.Id];
            var forbidden=CreatureRestrictions(floor.Id,interactions,Atmosphere);
            // Interaction cells, feature station access squares and ground loot cells are reserved
            // and never receive a returning creature.
            var reserved=interactions.Where(i=>i.Floor==floor.Id).Select(i=>i.Position).Concat(dungeonFeatures.Stations.Where(s=>s.Floor==floor.Id).Select(s=>s.Access.Position)).Concat(floor.Ground.Select(g=>g.Position)).ToHashSet();
            // Seeding from the world seed and floor id makes hitpoint rolls repeat for the same
            // world and floor.
            var rng=new SeededRandom(Depth.WorldSeed^(uint)(floor.Id*400243));
            foreach(var species in ReturningCreatures.Eligible(floor.Id))
            {
                // A species already present in any record on the floor is skipped, alive or
                // defeated.
                if(creatures.Any(c=>c.Definition==species))continue;
                // At 14 or more creatures no cell is added; instead the last creature passing
                // RespawnContext.IsRenewable is replaced in place and its position becomes the
                // site.
                CreatureSave? old=null;GridPosition? site=null;
                // Below 14 creatures, a new creature takes the first free reachable cell in
                // Y-then-X order, skipping reserved and forbidden cells and any cell a creature
                // stands on or spawns at, including those placed earlier in this preview.
                if(creatures.Count<14)site=DungeonGenerator.Distances(encounter.Map,Depth.Floors.Single(f=>f.Floor==floor.Id).Up).Keys.OrderBy(p=>p.Y).ThenBy(p=>p.X).Where(p=>!reserved.Contains(p)&&!forbidden.Contains(p)&&!creatures.Any(c=>c.Position==p||c.Spawn==p)).Select(p=>(GridPosition?)p).FirstOrDefault();
                else{old=creatures.LastOrDefault(new RespawnContext{reserved=reserved,forbidden=forbidden,encounter=encounter,creatures=creatures,refresh=new FloorRefreshContext{floor=floor,session=this}}.IsRenewable);site=old?.Position;}
                // With no site the species is reported as skipped and the floor keeps its
                // creatures.
                if(site is not{}w){report.Add($"Level {floor.Id}: no safe capacity or untouched replacement for {CreatureDefinitions.Definitions[species].Name}; preserved unchanged.");continue;}
                // Hitpoints are rolled between the species' minimum and maximum for this depth,
                // and the creature starts at full health.
                var def=DepthDifficulty.Definition(species,floor.Id,0);int health=rng.NextInclusive(def.MinimumHitpoints,def.MaximumHitpoints);
                // The id encodes floor and coordinates; Spawn is the same cell and the AI starts
                // idle.
                var restored=new CreatureSave($"floor{floor.Id}-{w.X}-{w.Y}",species,w,health,health,false,null){Spawn=w,Ai=new CreatureAiSave(CreatureAwareness.Idle,null)};
                // Replacement keeps the list index, so the creature count does not change.
                if(old==null)creatures.Add(restored);else creatures[creatures.IndexOf(old)]=restored;
                report.Add($"Level {floor.Id}: {(old==null?"add":$"replace untouched {CreatureDefinitions.Definitions[old.Definition].Name} with")} {def.Name} at ({w.X},{w.Y}).");changed++;
            }
            saved[Array.IndexOf(saved,floor)]=floor with {Creatures=creatures.ToArray()};
        }
        // Nothing becomes pending when no floor changed.
        if(changed==0)throw new InvalidOperationException("No safe population changes available. Existing or defeated returnees are retained; wounded, active and visible creatures are not replaced. No floors reset.");
        // The edited save is validated before it is kept, so an invalid result throws instead of
        // becoming pending.
        save=save with{Floors=saved};SaveSnapshots.Validate(save,catalog);
        // The new Guid, rescue stamp and save are kept together as the pending proposal; the
        // returned report carries the same id.
        var id=Guid.NewGuid();pendingExpansion=(id,RescueStamp(catalog),save);report.Insert(0,"Population-only regeneration where all 14 slots are occupied: replaces only untouched, idle new-species creatures. No rewards for replacements. Defeated records, terrain, loot and progress are preserved.");
        report.Add("Confirm only if you approve the listed replacements. No automatic save; first save MUST use an EMPTY slot. Keep the original slot for rollback.");return new DepthExpansionProposal(id,report);
    }
    public RoyalSave Royal=>royal;
    /// <summary>
    /// On Level 100 the first family member within distance 1 of the player is the one spoken to;
    /// elsewhere, without a royal save, or when dead, the result is null.
    /// </summary>
    WorldInteraction RoyalInteraction=>CurrentFloor==100&&royal!=null&&Player.IsAlive?RoyalSanctuary.Family.FirstOrDefault(n=>DungeonAtmosphere.Distance(n.Position,Player.State.Position)<=1):null;
    /// <summary>
    /// Drops every interaction whose id starts with "royal-" before adding the current connections,
    /// so rebinding replaces rather than duplicates them.
    /// </summary>
    void BindRoyal() => interactions=interactions.Where(i=>!i.Id.StartsWith("royal-")).Concat(RoyalSanctuary.Connections(royal)).ToArray();
    public bool OfferEndingHallName{get;set;}
    bool AtKing=>RoyalInteraction?.Id=="royal-king"&&!TrialActive;
    /// <summary>
    /// Any matching id other than the queen, prince or Heather falls through to the King's speech,
    /// which changes state.
    /// </summary>
    public string RoyalDialogue(string id){if(RoyalInteraction?.Id!=id)return "Come closer to speak.";
        if(id=="royal-queen")return "‘You have given us our home back—and our daughter. Thank you. I shall insist that the next family hobby involves considerably fewer monsters.’";
        if(id=="royal-prince")return "‘Elevator money, Heather? Really? Next time, ask me for a lift.’ The Prince grins; Heather studies the carpet very carefully.";
        if(id=="royal-heather")return "‘I'm sorry for everything. Thank you for forgiving me and bringing me home. I think I'll try a quieter hobby. Embroidery rarely requires a professional escort.’";
        // Hearing the King sets KingHeard, which SettleRoyalDebt requires.
        royal=royal with{KingHeard=true};BigInteger given=Heather.Given;
        // A pending repayment is resolved here when nothing was given, or when the prison record
        // shows an apology, no deferral and a refund equal to the amount given; otherwise it stays
        // Pending for SettleRoyalDebt.
        if(royal.Repayment==RoyalRepayment.Pending){
            if(given==0)royal=royal with{Repayment=RoyalRepayment.NoDebt};
            else if(prison is{Apologized:true,DebtDeferred:false}&&prison.Refunded==given)royal=royal with{Repayment=RoyalRepayment.AlreadySettled};}
        string choice=royal.Repayment switch{
            RoyalRepayment.Pending=>$"‘Heather, return the {given} lead-equivalent you borrowed from our guest.’ Heather nods. You may accept every coin back, or let her keep it.",
            RoyalRepayment.Returned=>"‘Your money has been returned in full. A royal account finally balanced!’",
            RoyalRepayment.Forgiven=>"‘Your generosity will be remembered.’ Heather smiles, rather shyly this time.",
            RoyalRepayment.AlreadySettled=>"‘Heather has already returned every coin. Her debt is settled; we will not repay it twice.’",
            _=>"‘You gave Heather no coins, so there is no debt to settle. Your kindness in bringing her home is quite enough.’"};
        // The bazaar offer is appended only while Completion is null.
        return "‘Welcome, friend! I built this fortress so my family and I could study sorcery. Our experiments produced ever more dangerous creatures, until they spread beyond our control and these magnificent halls fell into ruin. Heather became reckless with her immense powers; I should have guided her more carefully.\n\nYou defeated the creatures, restored our fortress, rescued the imprisoned warrior, and brought my daughter home. Thank you for restoring peace to our kingdom!’\n\n"+choice+(royal.Completion==null?"\n\n‘When you are ready, I shall send you to the Ivory Bazaar, near the residence. Your adventures need not end here.’":"\n\n‘Your deeds are already recorded. You will always be welcome here.’");
    }
    public EconomyResult SettleRoyalDebt(bool forgive)
    {
        // Acts once: after settling, Repayment is no longer Pending, so later calls return the
        // failure result.
        if(!AtKing||royal is not{KingHeard:true}||royal.Repayment!=RoyalRepayment.Pending||royal.Completion!=null||prison is not{Apologized:true})return new EconomyResult(false,"This debt has already been settled, or the King is not here.");
        // A debt exists only when an amount was given and the prison record deferred it.
        BigInteger amount=Heather.Given;if(amount<=0||!prison.DebtDeferred)return new EconomyResult(false,"There is no outstanding debt.");
        // Returning the money rebuilds the coin stacks in canonical form from the held lead value
        // plus the amount; 1,200 lead held plus 300 returned gives coins worth 1,500 lead.
        if(!forgive){var e=CoinTransactions.ReplaceCoins(Player.Inventory.Stacks,CoinTransactions.Canonical(Player.Inventory.CoinValueLead+amount));_=new LootPile(e);Player.Inventory.ReplaceContents(e);}
        // Exactly one of Returned and Forgiven holds the amount; the other is 0.
        royal=royal with{Repayment=forgive?RoyalRepayment.Forgiven:RoyalRepayment.Returned,Returned=forgive?0:amount,Forgiven=forgive?amount:0};
        return new EconomyResult(true,forgive?$"You let Heather keep {amount} lead-equivalent. Your generosity is permanently recorded.":$"Heather returns exactly {amount} lead-equivalent. Her debt is settled.");
    }
}
