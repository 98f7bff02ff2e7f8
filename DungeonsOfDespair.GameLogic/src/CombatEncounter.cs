/*
 * Runs one dungeon floor as a turn-based encounter: the player's moves, attacks, spells and
 * consumables each resolve and then hand control to the enemy phase, which the attached
 * WorldSession can replace for trials. One IRandomSource feeds every roll, from hit and affliction
 * rolls to renewal coins, dice and arrival squares, so the sequence of calls fixes the outcome and
 * its SeededRandom state is what Capture saves. Ground loot lives in a dictionary keyed by square;
 * defeats, drops and placements add piles, collection takes from them, and GroundChanged fires
 * after each change. Consumables use a two-step protocol: PrepareConsumable snapshots player and
 * world state under a token, and ConfirmConsumable applies the item only if that snapshot still
 * matches. The internal constructor rebuilds a floor from a FloorSave written by Capture.
 */
using System.Collections.ObjectModel;
using System.Numerics;

namespace DungeonsOfDespair.GameLogic;

/// <summary>A turn-based grid encounter with pending consumables.</summary>
public sealed class CombatEncounter
{
    /// <summary>
    /// Gives an attacking creature a chance to afflict the player after its hit is applied; used by
    /// both the retaliation path and the AI enemy turn.
    /// </summary>
    internal void AfflictionHit(Creature creature, AttackResult hit, List<string> messages)
    {
        // Skips misses, zero damage, a dead or god-mode player, and creatures with no eligible
        // afflictions, so no random number is drawn in those cases.
        if (!hit.Hit || hit.Damage <= 0 || !Player.IsAlive || Player.GodModeBenefits || AfflictionRules.Eligible(creature.Definition.Id).Length==0)return;
        // A 1–100 roll goes to AfflictionRules.Roll together with the floor; a non-null kind is
        // applied at the tier AfflictionRules.Tier gives for this floor.
        if (AfflictionRules.Roll(creature.Definition.Id,Floor,random.NextInclusive(1,100))is {} kind)Player.ApplyAffliction(kind,AfflictionRules.Tier(Floor),messages);
    }
    /// <summary>
    /// Shared roll source for combat, afflictions, dice, renewal coins and arrival picks; Capture
    /// only accepts a SeededRandom here.
    /// </summary>
    private readonly IRandomSource random;
    /// <summary>
    /// Decides which creatures strike back after a player action when AI is not enabled; defaults
    /// to AdjacentRetaliation.
    /// </summary>
    private readonly IRetaliationPolicy retaliation;
    private readonly ILootGenerator? lootGenerator;
    private readonly IEquipmentLootGenerator? equipmentLoot;
    private readonly int dungeonFloor;
    /// <summary>
    /// Loot piles keyed by square; a pile is created on first drop and the same pile object is
    /// reused for later drops on that square.
    /// </summary>
    private readonly Dictionary<GridPosition, LootPile> groundLoot=new();
    /// <summary>
    /// useSequence only increases, so each prepared consumable gets a fresh nonzero token.
    /// </summary>
    private long useSequence;public const string RenewalScroll="scroll_renewal";public const string SightScroll="scroll_creature_sight";
    /// <summary>
    /// Snapshot taken by PrepareConsumable; ConfirmConsumable compares every field against the
    /// current state before applying the item.
    /// </summary>
    private (long Token,string Id,PlayerState State,int Turn,int Hp,System.Numerics.BigInteger Quantity,long World,string Afflictions)? pendingUse;
    /// <summary>
    /// Reusable path fields: playerDistances is rebuilt from the player each enemy turn, navigation
    /// from each creature's last known player square.
    /// </summary>
    private GridPathField? playerDistances;private GridPathField? navigation;
    public DungeonMap Map { get; }
    public PlayerCharacter Player { get; }
    public IReadOnlyList<Creature> Creatures { get; private set; }
    public ExplorationAtlas Exploration{get;}=new();
    public bool IsGameOver => !Player.IsAlive;
    public int TurnNumber { get; private set; }
    public int Floor => dungeonFloor;
    internal Action? GroundChanged { get; set; }
    /// <summary>
    /// Each call wraps the live dictionary in a new read-only view; the piles inside are the same
    /// objects this class mutates.
    /// </summary>
    public IReadOnlyDictionary<GridPosition, LootPile> GroundLoot => new ReadOnlyDictionary<GridPosition, LootPile>(groundLoot);
    public LootPile? LootAtPlayer => groundLoot.GetValueOrDefault(Player.State.Position);
    public IReadOnlyList<LootStack> LastPickup { get; private set; }= Array.Empty<LootStack>();
    public bool AutomaticLoot { get; }
    public FloorExploration ExploredFloor { get; }
    public IReadOnlyList<CombatEvent> LastCombatEvents { get; private set; } = Array.Empty<CombatEvent>();

    /// <summary>
    /// Optional collaborators may be null: without loot generators no drops or drop messages
    /// appear, and a null retaliation policy falls back to AdjacentRetaliation.
    /// </summary>
    public CombatEncounter(DungeonMap map,PlayerCharacter player,IEnumerable<Creature> creatures,IRandomSource random,IRetaliationPolicy? retaliation=null,ILootGenerator? lootGenerator=null,int dungeonFloor=2,bool automaticLoot=false,IEquipmentLootGenerator? equipmentLoot=null)
    {
        Map=map??throw new ArgumentNullException(nameof(map));
        Player=player??throw new ArgumentNullException(nameof(player));
        this.random=random??throw new ArgumentNullException(nameof(random));
        this.retaliation=retaliation??new AdjacentRetaliation();
        // Floors start at 1; zero or negative floors are rejected before any state is set.
        if(dungeonFloor<1)throw new ArgumentOutOfRangeException(nameof(dungeonFloor));
        this.lootGenerator=lootGenerator;this.equipmentLoot=equipmentLoot;this.dungeonFloor=dungeonFloor;AutomaticLoot=automaticLoot;
        // Creatures are copied once so later changes to the caller's sequence do not affect this
        // encounter.
        var actors=creatures.ToArray();
        // Each actor needs its own walkable square; for example two creatures on (3,4) give a
        // Distinct count one below the array length and the constructor throws.
        if(!Map.IsWalkable(player.State.Position)||!Enum.IsDefined(player.State.Facing)
        ||actors.Any(creature=>!Map.IsWalkable(creature.Position)||creature.Position==player.State.Position)
        ||actors.Select(creature=>creature.Position).Distinct().Count()!=actors.Length)
            throw new ArgumentException("Actors must occupy distinct walkable squares.");
        Creatures=Array.AsReadOnly(actors);
        // Exploration for this floor starts from the player's initial position and facing.
        ExploredFloor=Exploration.ForFloor(dungeonFloor,Map);
        ExploredFloor.Update(Player.State);
    }
    /// <summary>
    /// Living creatures come first; HeatherActor is matched by position alone, with no aliveness
    /// check in this lookup.
    /// </summary>
    public Creature? CreatureAt(GridPosition position)=>Creatures.FirstOrDefault(c=>c.IsAlive&&c.Position==position)??(HeatherActor is {} heather&&heather.Position==position?heather:null);

    /// <summary>A deliberate same-square inventory operation.</summary>
    public CollectionResult CollectLoot(string itemId,BigInteger requested){if(Player.TrialActive)return new(0,"Loot collection is prohibited during the trial.");if(IsGameOver)return new(0,"You cannot collect loot after death.");var result=LootAtPlayer is LootPile pile?LootCollection.Collect(Player,pile,itemId,requested,AutomaticLoot):new(0,"There is no loot on your current square.");GroundChanged?.Invoke();return result;}
    /// <summary>
    /// Picks up every stack on the player's square, returning what actually moved; trial play,
    /// death, or an empty square return an empty list.
    /// </summary>
    public IReadOnlyList<LootStack> CollectAllOnCurrentSquare()
    {
        if(Player.TrialActive||IsGameOver||LootAtPlayer is not {IsEmpty:false}pile)
            return Array.Empty<LootStack>();
        var collected=new List<LootStack>();
        foreach(var stack in pile.Stacks)
        {
            // Broken weapons are left on the ground; DiscardLoot destroys them instead of
            // dropping.
            if(stack.Equipment is {IsBroken:true}&&stack.Equipment.Definition?.Kind==EquipmentKind.Weapon)
                continue;
            var result=LootCollection.Collect(Player,pile,stack.Definition.Id,stack.Quantity,AutomaticLoot);
            // The stack is recorded with the collected amount, which can be smaller than what lay
            // on the ground.
            if(result.Collected>0)collected.Add(stack with{Quantity=result.Collected});
        }
        GroundChanged?.Invoke();
        return collected.AsReadOnly();
    }
    /// <summary>
    /// Trial potions and any item during a trial cannot leave the inventory; quantity must be
    /// between 1 and the carried amount, so asking to drop 6 of 5 fails with no change.
    /// </summary>
    public CollectionResult DiscardLoot(string itemId,BigInteger quantity){if(Player.TrialActive||Player.Inventory.Find(itemId)?.Definition.Category==ItemCategory.TrialPotion)return new(0,"Trial inventory cannot be dropped or destroyed.");if(IsGameOver)return new(0,"You cannot discard items after death.");var stack=Player.Inventory.Find(itemId);if(quantity<=0||stack==null||quantity>stack.Quantity)return new(0,"Enter a whole quantity from 1 to the amount you carry.");
        // Broken weapons are removed from equipment and inventory outright and never reach the
        // ground.
        if(stack.Equipment is {IsBroken:true}&&stack.Equipment.Definition?.Kind==EquipmentKind.Weapon){Player.Equipment.Remove(itemId);Player.Inventory.Remove(itemId,quantity);return new(quantity,$"Destroyed {stack.Equipment.Definition.Name} permanently. Nothing was dropped.");}
        if(!groundLoot.TryGetValue(Player.State.Position,out var pile)){pile=new(Array.Empty<LootStack>());groundLoot.Add(Player.State.Position,pile);}
        // The item is taken off the ring slot before it is placed in the pile, so a dropped ring
        // does not stay worn.
        Player.RemoveRing(itemId);
        // Equipment instances are unequipped and removed from the inventory after being copied
        // into the pile.
        pile.Add(stack with{Quantity=quantity});if(stack.Equipment!=null)Player.Equipment.Remove(itemId);Player.Inventory.Remove(itemId,quantity);GroundChanged?.Invoke();
        return new(quantity,$"Dropped {RewardText.Describe(new[]{stack with{Quantity=quantity}})}. It stays here until re-entry or explicit collection.");
    }
    /// <summary>Attacks the creature directly ahead and then finishes the turn.</summary>
    public IReadOnlyList<string> Attack()
    {
        // Every per-turn report is cleared first so an early return leaves no stale events from
        // the previous action.
        LastEnemyActions=Array.Empty<EnemyAction>();LastTurnMessages=Array.Empty<string>();LastCombatEvents=Array.Empty<CombatEvent>();
        // Attacks are ignored when the game is over or a trial replacement is active; no turn
        // passes.
        if(IsGameOver||TransportationWorld?.TrialReplacement!=null)return Array.Empty<string>();
        // Floor 100 refuses attacks with a message and, unlike other floors, does not advance the
        // turn.
        if(Floor==100)return new[]{"The Royal Sanctuary is a place of peace. You lower your weapon."};
        // The weapon reference is taken before wear is applied so its broken state can be reported
        // after this swing.
        var weapon=Player.Equipment.Primary;
        var events=new List<CombatEvent>{new(CombatEventKind.Attack,Player.Equipment.Weapon.Id)};
        // The turn counter moves before the attack resolves, so a later consumable confirmation
        // prepared before this attack is rejected.
        TurnNumber++;
        var messages=new List<string>();
        var target=Target;
        if(target==null){messages.Add("You strike empty air.");events.Add(new(CombatEventKind.Miss,null));}
        else
        {
            var hit=CombatRules.PlayerAttack(Player,target,random);
            events.Add(new(hit.Hit?CombatEventKind.Hit:CombatEventKind.Miss,null));
            // When the hit would bring the target to zero or below, the world may let HeatherActor
            // escape; then no damage or reward is applied.
            if(!HeatherEvades(target,hit.Damage,messages))
            {
                target.TakeDamage(hit.Damage);
                messages.Add(hit.Hit?$"{(hit.Critical?"Critical! ":"")}You hit {target.Definition.Name} for {hit.Damage}.":$"You miss {target.Definition.Name}.");
                // Runs even after a miss; it returns early while the target is still alive.
                RewardDefeat(target,messages,events);
            }
        }
        // Wear is applied after the swing, so a weapon that broke on this attack also adds a
        // WeaponBroken event below.
        if(Player.EquipmentEnabled&&Player.Equipment.WearAfterAttack() is {} wear)messages.Add(wear);
        if(weapon?.IsBroken==true)events.Add(new(CombatEventKind.WeaponBroken,weapon.Definition.Id));
        // Enemy responses, affliction ticks and magic-turn completion all happen here, after the
        // player's action messages.
        FinishPlayerAction(messages);
        LastCombatEvents=events.AsReadOnly();LastTurnMessages=messages.AsReadOnly();
        return messages.AsReadOnly();
    }
    /// <summary>
    /// Only lethal damage (damage at least the target's current HP) consults the world; a
    /// non-lethal hit never triggers an escape.
    /// </summary>
    private bool HeatherEvades(Creature target,int damage,List<string> messages)=>damage>=target.CurrentHitpoints&&TransportationWorld?.HeatherEscapes(target,messages)==true;
    /// <summary>
    /// Awards experience and loot once per defeat, guarded by ExperienceAwarded so a second lethal
    /// call does nothing.
    /// </summary>
    private void RewardDefeat(Creature target,List<string> messages,List<CombatEvent> events)
    {
        // A dead creature is removed from the player's called list whether or not its reward was
        // already given.
        if(!target.IsAlive)Player.RemoveCalledCreature(Floor,target.IdOnFloor(Floor));
        if(target.IsAlive||target.ExperienceAwarded)return;
        target.ExperienceAwarded=true;events.Add(new(CombatEventKind.CreatureDied,null));
        // During a trial the victory is recorded with the world and no experience or loot is
        // produced.
        if(Player.TrialActive){TransportationWorld?.RecordTrialVictory(target,messages);return;}
        var levels=Player.GainExperience(target.Definition.ExperienceReward);
        messages.Add($"{target.Definition.Name} dies. +{target.Definition.ExperienceReward} XP.");
        if(levels>0)messages.Add($"Character level {Player.CharacterLevel}! Attributes improved; maximum HP is {Player.MaximumHitpoints}.");
        LootStack[] drops;
        // Fresh creatures roll the loot generators; renewed creatures only get a small coin reward
        // and never equipment.
        if(!target.Renewed)
        {
            // Table generators also receive the player's great-luck flag; other generator types
            // get the three-argument call, and a missing generator yields nothing.
            var items=(lootGenerator is TableLootGenerator table?table.Generate(target.Definition.Id,dungeonFloor,Player.Attributes.Luck,Player.GreatLuck):lootGenerator?.Generate(target.Definition.Id,dungeonFloor,Player.Attributes.Luck))??Array.Empty<LootStack>();
            var equipment=(equipmentLoot is IntroductoryEquipmentLoot introductory?introductory.Generate(target.Definition.Id,dungeonFloor,target.IdOnFloor(dungeonFloor),Player.GreatLuck):equipmentLoot?.Generate(target.Definition.Id,dungeonFloor,target.IdOnFloor(dungeonFloor)))??Array.Empty<EquipmentInstance>();
            drops=items.Concat(equipment.Select(item=>item.AsLoot())).ToArray();
        }
        else drops=RenewedReward().ToArray();
        // A guaranteed ring from ForsakenDepths is appended only for non-renewed creatures.
        if(!target.Renewed&&ForsakenDepths.GuaranteedRing(dungeonFloor,target,Creatures) is {} ring)drops=[..drops,ring.AsLoot()];
        // The creature keeps its own copy of what it dropped so Capture can save it with the
        // creature.
        target.GeneratedLoot=Array.AsReadOnly(drops.ToArray());
        // Drops go onto the square where the creature died, merging into any pile already there.
        if(!groundLoot.TryGetValue(target.Position,out var pile)){pile=new(Array.Empty<LootStack>());groundLoot.Add(target.Position,pile);}
        foreach(var drop in drops)pile.Add(drop);
        var special=drops.Where(MineralRewards.IsSpecial).ToArray();
        // Special drops are queued by position and names for the UI to take with
        // TakeSpecialTreasure.
        if(special.Length!=0)specialTreasures.Enqueue(new(target.Position,special.Select(s=>s.Definition.Name).ToArray()));
        GroundChanged?.Invoke();
        TransportationWorld?.RecordFinalDefeat(Floor,target.Position);
        // The drop message is shown only when at least one loot generator exists; special drops
        // hide the item list.
        if(lootGenerator!=null||equipmentLoot!=null)
            messages.Add(drops.Length==0?"No loot was left behind.":"Dropped "+(drops.Any(MineralRewards.IsSpecial)?"something very special":RewardText.Describe(drops))+". "+(AutomaticLoot?"Step onto the square to collect.":"Step onto it and press E."));
    }
    /// <summary>
    /// Completes any player action: afflictions tick first, then exactly one enemy phase (sorcerer
    /// trial, AI, or retaliation), then HeatherActor, observation, magic-turn completion and the
    /// trial failure check.
    /// </summary>
    private void FinishPlayerAction(List<string> messages)
    {
        Player.TickAfflictions(messages);
        // The sorcerer trial replaces the whole rest of the turn; HeatherActor and the later steps
        // do not run in this case.
        if(TransportationWorld?.SorcererTrialActive==true){ResolveSorcererTurn(messages);return;}
        if(AiRules!=null)ResolveEnemyTurn(messages);
        else foreach(var creature in retaliation.Eligible(Map,Player,Creatures).Distinct().ToArray())
        {
            if(!Player.IsAlive)break;
            if(!creature.IsAlive)continue;
            var hit=CombatRules.CreatureAttack(creature,Player,random);
            ApplyCreatureHit(hit,messages);AfflictionHit(creature,hit,messages);
            messages.Add(hit.Hit?$"{creature.Definition.Name} hits you for {hit.Damage}.":creature.Definition.Name+" misses you.");
        }
        // With AI enabled the game-over line is added by ResolveEnemyTurn, so it is only added
        // here for the retaliation path.
        if(IsGameOver&&AiRules==null)messages.Add("You have fallen. Game Over.");
        ResolveHeatherTurn(messages);
        TransportationWorld?.ObserveCreatures();
        Player.CompleteMagicTurn();
        TransportationWorld?.CheckTrialFailure();
    }
    public bool Equip(string id,EquipmentSlot slot)=>!IsGameOver&&Player.Equipment.Equip(id,slot);
    public void Unequip(EquipmentSlot slot){if(!IsGameOver)Player.Equipment.Unequip(slot);}
    public bool SwitchWeapon()=>!IsGameOver&&Player.Equipment.Switch();
    /// <summary>
    /// Adds a specific equipment instance to a walkable square; the instance id must not already be
    /// carried or lying on any pile of this encounter.
    /// </summary>
    public void PlaceEquipment(GridPosition position,EquipmentInstance item)
    {
        if(!Map.IsWalkable(position))throw new ArgumentException("Equipment needs a walkable square.");
        if(Player.Inventory.Stacks.Any(s=>s.Definition.Id==item.InstanceId)||groundLoot.Values.Any(p=>p.Stacks.Any(s=>s.Definition.Id==item.InstanceId)))
            throw new ArgumentException("Equipment instance already belongs to this encounter.");
        if(!groundLoot.TryGetValue(position,out var pile)){pile=new(Array.Empty<LootStack>());groundLoot.Add(position,pile);}
        pile.Add(item.AsLoot());GroundChanged?.Invoke();
    }
    /// <summary>
    /// Returns null when the item can be used now, or the reason it cannot; checks run in order,
    /// trial and death first, then possession, then effect-specific rules.
    /// </summary>
    public string? ConsumableIneligibility(string id)
    {
        if(Player.TrialActive)return "Consumables are prohibited during the trial.";
        if(!Player.IsAlive)return "You cannot use a scroll while dead.";
        if(!ConsumableCatalog.Definitions.ContainsKey(id)||Player.Inventory.Find(id)==null)return "That consumable is not carried.";
        var definition=ConsumableCatalog.Definitions[id];
        // Restoration items are refused when the matching pool is already full, so nothing is
        // consumed at 100/100 HP.
        if(SurvivalSupplies.IsRestoration(definition.Effect))
            return definition.Effect==ConsumableEffect.RestoreHealth
                ?Player.CurrentHitpoints<Player.MaximumHitpoints?null:"HP already full. Potion not consumed."
                :Player.CurrentMagicPoints<Player.MaximumMagicPoints?null:"MP already full or unavailable. Potion not consumed.";
        if(AfflictionRules.IsCure(definition.Effect))return Player.Afflictions.Any(a=>AfflictionRules.Treats(definition.Effect,a.Kind))?null:"No applicable afflictions. Potion not consumed.";
        // Map revelation is refused once this floor's layout is already revealed.
        if(definition.Effect==ConsumableEffect.MapRevelation)return ExploredFloor.LayoutRevealed?"This floor layout is already revealed. Nothing consumed.":null;
        if(definition.Effect is ConsumableEffect.Renewal or ConsumableEffect.CreatureSight)return UtilityIneligibility(definition.Effect);
        if(Transportation.IsTransportation(definition.Effect))return TransportationWorld is {} world?world.TransportationIneligibility(this,definition.Effect,id=="scroll_ascension"):"Transportation requires an active world.";
        if(definition.Effect==ConsumableEffect.CompleteHealing)return Player.CurrentHitpoints==Player.MaximumHitpoints?"You are already at full HP. The scroll was not consumed.":null;
        // Only spell books and spell scrolls reach this check, since every other effect returned
        // above.
        if(!Player.MagicProgressionEnabled)return "This character needs the current magic rules. Load through the current game menu.";
        if(definition.Effect==ConsumableEffect.LearnSpell)return Player.KnownSpells.Contains(definition.SpellId)?$"You already know {SpellCatalog.Definitions[definition.SpellId].Name}. This reusable book remains in your inventory.":null;
        // Spell scrolls share the activation rules of casting, without the MP and attribute
        // checks.
        return SpellActivationIneligibility(SpellCatalog.Definitions[definition.SpellId]);
    }
    /// <summary>
    /// Starts the two-step use; returns 0 when the item is ineligible, otherwise a new token that
    /// ConfirmConsumable must present.
    /// </summary>
    public long PrepareConsumable(string id)
    {
        // Clearing first means any earlier token is invalid even if this preparation fails.
        pendingUse=null;
        if(ConsumableIneligibility(id)!=null)return 0;
        var token=++useSequence;
        // Records position and facing, turn, HP, carried quantity, world transition revision and
        // affliction stamp; any change to these before confirmation cancels the use.
        pendingUse=(token,id,Player.State,TurnNumber,Player.CurrentHitpoints,Player.Inventory.Find(id)!.Quantity,TransportationWorld?.TransitionRevision??0,Player.AfflictionStamp);
        return token;
    }
    public void CancelConsumable()=>pendingUse=null;
    /// <summary>
    /// Applies a prepared consumable; the pending slot is cleared before checking, so each token
    /// can be confirmed at most once.
    /// </summary>
    public ConsumableUseResult ConfirmConsumable(long token)
    {
        var pending=pendingUse;pendingUse=null;
        // Example: prepare with 3 potions at turn 10, then move; Turn no longer matches and the
        // confirmation expires with nothing consumed.
        if(pending is not {} use||use.Token!=token||use.Afflictions!=Player.AfflictionStamp||use.World!=(TransportationWorld?.TransitionRevision??0)
        ||use.State!=Player.State||use.Turn!=TurnNumber||use.Hp!=Player.CurrentHitpoints||Player.Inventory.Find(use.Id)?.Quantity!=use.Quantity)
            return new(false,"Confirmation expired or already used. Nothing changed.",Array.Empty<string>());
        // Eligibility is checked again because the situation may have changed in a way the
        // snapshot does not capture.
        if(ConsumableIneligibility(use.Id) is {} reason)return new(false,reason,new[]{reason});
        var definition=ConsumableCatalog.Definitions[use.Id];
        if(SurvivalSupplies.IsRestoration(definition.Effect))
        {
            var mana=definition.Effect==ConsumableEffect.RestoreMana;
            // Restores at most the missing amount: a 25-point potion at 90/100 HP restores 10.
            var amount=Math.Min(definition.Amount,mana?Player.MaximumMagicPoints-Player.CurrentMagicPoints:Player.MaximumHitpoints-Player.CurrentHitpoints);
            if(mana)Player.RestoreMagicPoints(amount);else Player.RestoreHitpoints(amount);
            // Restoration spends one item and a full turn, so enemies act afterward.
            Player.Inventory.Remove(use.Id,1);TurnNumber++;LastEnemyActions=Array.Empty<EnemyAction>();LastPickup=Array.Empty<LootStack>();LastCombatEvents=Array.Empty<CombatEvent>();
            var messages=new List<string>{$"{definition.Item.Name} restores {amount} {(mana?"MP":"HP")}. One potion consumed."};
            FinishPlayerAction(messages);LastTurnMessages=messages.AsReadOnly();
            return new(true,messages[0],LastTurnMessages);
        }
        if(AfflictionRules.IsCure(definition.Effect))
        {
            var cured=Player.CureAfflictions(Player.Afflictions.Where(a=>AfflictionRules.Treats(definition.Effect,a.Kind)).Select(a=>a.Kind));
            Player.Inventory.Remove(use.Id,1);TurnNumber++;LastEnemyActions=Array.Empty<EnemyAction>();LastPickup=Array.Empty<LootStack>();LastCombatEvents=Array.Empty<CombatEvent>();
            var messages=new List<string>{cured+" One potion consumed."};
            FinishPlayerAction(messages);LastTurnMessages=messages.AsReadOnly();
            return new(true,messages[0],LastTurnMessages);
        }
        if(definition.Effect==ConsumableEffect.MapRevelation)
        {
            // Map revelation consumes the scroll without advancing the turn or running an enemy
            // phase.
            const string revealed="Map revealed and eligible walkable areas fully explored (100%). Living enemies must still be defeated to qualify. One scroll consumed; no MP or turn spent.";
            ExploredFloor.RevealLayout();Player.Inventory.Remove(use.Id,1);ReportTransportation(revealed);
            return new(true,revealed,new[]{revealed});
        }
        if(definition.Effect is ConsumableEffect.Renewal or ConsumableEffect.CreatureSight)return UseUtilityScroll(definition);
        // Transportation is delegated entirely to the world, which handles consumption and
        // messaging.
        if(Transportation.IsTransportation(definition.Effect))return TransportationWorld!.Transport(this,use.Id,false);
        if(definition.Effect==ConsumableEffect.LearnSpell)
        {
            // Spell books are never removed; a failed learn spends nothing.
            if(!Player.LearnSpell(definition.SpellId))return new(false,"Already known. Book not consumed.",Array.Empty<string>());
            var learned=$"Learned {SpellCatalog.Definitions[definition.SpellId].Name} permanently. Reusable book retained; no MP or time spent.";
            LastEnemyActions=Array.Empty<EnemyAction>();LastPickup=Array.Empty<LootStack>();LastCombatEvents=Array.Empty<CombatEvent>();LastTurnMessages=new[]{learned};
            return new(true,learned,new[]{learned});
        }
        if(definition.Effect==ConsumableEffect.CastSpell)
        {
            // The scroll is removed before activation; ActivateSpell advances the turn and runs
            // the enemy phase, and no MP is spent.
            Player.Inventory.Remove(use.Id,1);
            var cast=ActivateSpell(SpellCatalog.Definitions[definition.SpellId]);
            var messages=new List<string>{$"Used {definition.Item.Name}; one scroll consumed. No MP spent."};
            messages.AddRange(cast.Messages);LastTurnMessages=messages.AsReadOnly();
            return new(true,messages[0],LastTurnMessages){SpellId=definition.SpellId};
        }
        // Any effect not matched above lands here and restores all missing HP, taking a turn.
        var missing=Player.MaximumHitpoints-Player.CurrentHitpoints;
        Player.Inventory.Remove(use.Id,1);Player.RestoreHitpoints(missing);TurnNumber++;LastEnemyActions=Array.Empty<EnemyAction>();LastPickup=Array.Empty<LootStack>();LastCombatEvents=Array.Empty<CombatEvent>();
        var healed=new List<string>{$"Scroll of Complete Healing restores {missing} HP to full. One scroll consumed."};
        FinishPlayerAction(healed);LastTurnMessages=healed.AsReadOnly();
        return new(true,healed[0],healed.AsReadOnly()){SpellId="minor_healing"};
    }
    public CreatureAiRules? AiRules { get; private set; }
    /// <summary>
    /// Turns on the AI enemy phase; forbidden squares are excluded from creature paths and spawn
    /// squares. Path fields are created once and kept.
    /// </summary>
    public void EnableAi(CreatureAiRules rules,IEnumerable<GridPosition>? forbidden=null)
    {
        rules.Validate();AiRules=rules;creatureForbidden=forbidden?.ToHashSet()??[];
        playerDistances??=new GridPathField(Map);navigation??=new GridPathField(Map);
    }
    /// <summary>
    /// Ends a movement turn: ticks afflictions, reports regeneration, then runs the enemy and
    /// HeatherActor phases, sharing the same message list.
    /// </summary>
    internal void FinishMovementTurn()
    {
        var messages=new List<string>();
        Player.TickAfflictions(messages);
        if(LastRegeneratedHp>0)messages.Add($"Regeneration restores {LastRegeneratedHp} HP.");
        if(LastRegeneratedMp>0)messages.Add("Natural recovery restores 1 MP.");
        if(TransportationWorld?.SorcererTrialActive==true){ResolveSorcererTurn(messages);LastTurnMessages=messages;return;}
        // Without AI the turn still lets HeatherActor act and completes the magic turn.
        if(AiRules==null){ResolveHeatherTurn(messages);LastTurnMessages=messages;TransportationWorld?.ObserveCreatures();Player.CompleteMagicTurn();return;}
        var enemyMessages=new List<string>(messages);
        ResolveEnemyTurn(enemyMessages);ResolveHeatherTurn(enemyMessages);TransportationWorld?.ObserveCreatures();
        Player.CompleteMagicTurn();LastTurnMessages=enemyMessages.AsReadOnly();
        TransportationWorld?.CheckTrialFailure();
    }
    /// <summary>
    /// Moves or attacks with each living creature in list order; positions change as it goes, so
    /// later creatures see earlier moves.
    /// </summary>
    private void ResolveEnemyTurn(List<string> messages)
    {
        // The list is exposed immediately, so actions added below appear in LastEnemyActions even
        // if the loop ends early.
        List<EnemyAction> actions=[];LastEnemyActions=actions.AsReadOnly();
        if(AiRules is not {} rules||IsGameOver||TransportationWorld?.TrialCombatLocked==true)return;
        // Distances from the player are used to decide whether searching creatures lose track.
        playerDistances!.Build(Player.State.Position,creatureForbidden);
        occupiedCreatures.Clear();
        // HeatherActor's square and every living creature's square are marked occupied so no
        // creature paths into them.
        if(TransportationWorld?.PeacefulHeatherLocation is {Floor:var heatherFloor}heatherLocation&&heatherFloor==Floor)occupiedCreatures.Add(heatherLocation.Position);
        if(HeatherActor is {} hiddenHeather)occupiedCreatures.Add(hiddenHeather.Position);
        foreach(var occupant in Creatures)if(occupant.IsAlive)occupiedCreatures.Add(occupant.Position);
        // Remembers the goal navigation was last built for, so creatures sharing a goal reuse one
        // build.
        GridPosition? builtFor=null;
        foreach(var creature in Creatures)
        {
            if(IsGameOver)break;if(!creature.IsAlive)continue;
            var called=Player.IsCalled(Floor,creature.IdOnFloor(Floor));
            var naturallyHunts=creature.Awareness is CreatureAwareness.Pursuing or CreatureAwareness.Searching;
            // On floor 99 idle creatures farther than 12 from the player are skipped entirely.
            if(Floor==99&&!called&&!naturallyHunts&&DungeonAtmosphere.Distance(creature.Position,Player.State.Position)>12)continue;
            var penetratesDarkness=creature.Definition.Id is "phase_wraith" or "shadow_wraith";
            // Floor 99 uses range 10; hunting creatures other than the two wraith ids see across
            // Width+Height, effectively the whole map; otherwise the rules' detection range
            // applies.
            var detectionRange=Floor==99?10:naturallyHunts&&!penetratesDarkness?Map.Width+Map.Height:rules.DetectionRange;
            var playerVisible=GridVisibility.HasLineOfSight(Map,creature.Position,Player.State.Position,detectionRange);
            // Being called or seeing the player makes the creature pursue and refreshes its last
            // known player square.
            if(called||playerVisible){creature.Awareness=CreatureAwareness.Pursuing;creature.LastKnownPlayer=Player.State.Position;}
            else
            {
                if(!naturallyHunts)continue;
                // The wraith ids measure straight distance, others the path distance; -1 means no
                // path.
                var distance=penetratesDarkness?DungeonAtmosphere.Distance(creature.Position,Player.State.Position):playerDistances.Distance(creature.Position);
                // Unreachable or too-distant creatures give up; abyssal_serpent uses at least 14
                // as its disengagement limit.
                if(distance<0||distance>(creature.Definition.Id=="abyssal_serpent"?Math.Max(14,rules.DisengagementDistance):rules.DisengagementDistance)){creature.Awareness=CreatureAwareness.Disengaged;creature.LastKnownPlayer=null;continue;}
                creature.Awareness=CreatureAwareness.Searching;
            }
            // Ranged casts are checked before breath, and both before melee.
            if(ForsakenAbilities.CanCast(Map,creature,Player.State.Position,TurnNumber)||FinalDepths.CanCast(Map,creature,Player.State.Position,TurnNumber))
            {
                var hit=CombatRules.CreatureAttack(creature,Player,random);
                // Cast damage is capped at 26 for void_archon and 20 for other casters.
                hit=hit with{Damage=Math.Min(creature.Definition.Id=="void_archon"?26:20,hit.Damage)};
                ApplyCreatureHit(hit,messages);messages.Add($"{creature.Definition.Name} casts an abyssal bolt: {(hit.Hit?$"{hit.Damage} damage":"misses")}.");
                actions.Add(new(creature.IdOnFloor(Floor),creature.Position,creature.Position,true){MagicalAttack=true});
            }
            else if(ForgottenAbilities.CanBreathe(Map,creature,Player.State.Position,TurnNumber))
            {
                // Breath damage is capped at 22 for infernal_drake and 18 otherwise.
                var hit=CombatRules.CreatureAttack(creature,Player,random);hit=hit with{Damage=Math.Min(creature.Definition.Id=="infernal_drake"?22:18,hit.Damage)};ApplyCreatureHit(hit,messages);
                messages.Add($"{creature.Definition.Name} breathes fire: {(hit.Hit?$"{hit.Damage} damage":"misses")}.");
                actions.Add(new(creature.IdOnFloor(Floor),creature.Position,creature.Position,true));
            }
            else if(Map.CanTraverse(creature.Position,Player.State.Position))
            {
                var hit=CombatRules.CreatureAttack(creature,Player,random);
                ApplyCreatureHit(hit,messages);
                // Corrosion and affliction both follow the damage so they see the hit that was
                // applied.
                var corroded=ForgottenHit(creature,hit,messages);AfflictionHit(creature,hit,messages);
                messages.Add(hit.Hit?$"{creature.Definition.Name} hits you for {hit.Damage}.":$"{creature.Definition.Name} misses you.");
                actions.Add(new(creature.IdOnFloor(Floor),creature.Position,creature.Position,true){Corroded=corroded});
            }
            else
            {
                // Creatures with no remembered player square do not move.
                if(creature.LastKnownPlayer is not {} goal)continue;
                // Reaching the remembered square without seeing the player ends the hunt.
                if(creature.Position==goal)
                {creature.Awareness=CreatureAwareness.Disengaged;creature.LastKnownPlayer=null;continue;}
                // The wraith ids first try a phase step; if that yields no square, or for other
                // creatures, normal pathing is used.
                if(!(creature.Definition.Id is "phase_wraith" or "shadow_wraith") || ForgottenAbilities.PhaseStep(Map,creature.Position,goal,Player.State.Position,occupiedCreatures,creatureForbidden)is not {} phase){
                    if(builtFor!=goal){navigation!.Build(goal,creatureForbidden);builtFor=goal;}
                    // A negative distance means the goal is unreachable from here, so the creature
                    // disengages.
                    if(navigation!.Distance(creature.Position)<0){creature.Awareness=CreatureAwareness.Disengaged;creature.LastKnownPlayer=null;continue;}
                    if(navigation.Next(creature.Position,Player.State.Position,occupiedCreatures,creatureForbidden)is not {} next)continue;
                    // Occupancy is updated at once so the next creature cannot step onto the same
                    // square.
                    var origin=creature.Position;occupiedCreatures.Remove(origin);creature.Position=next;occupiedCreatures.Add(next);
                    actions.Add(new(creature.IdOnFloor(Floor),origin,next,false));
                    // A searching creature that arrives at the goal disengages; a pursuing one
                    // keeps its awareness.
                    if(creature.Awareness==CreatureAwareness.Searching&&creature.Position==goal){creature.Awareness=CreatureAwareness.Disengaged;creature.LastKnownPlayer=null;}
                }
                else
                {
                    var origin=creature.Position;occupiedCreatures.Remove(origin);creature.Position=phase;occupiedCreatures.Add(phase);
                    actions.Add(new(creature.IdOnFloor(Floor),origin,phase,false));
                }
            }
        }
        if(IsGameOver)messages.Add("You have fallen. Game Over.");
    }
    /// <summary>Calling correlates only with living original enemies present on the current floor.</summary>
    public IReadOnlyList<Creature> CreatureCallTargets()=>Player.TrialActive||AiRules==null||TransportationWorld is {CurrentFloor:var currentFloor}&&currentFloor!=Floor?Array.Empty<Creature>():Creatures.Where(c=>c.IsAlive&&Map.IsWalkable(c.Position)&&CreatureDefinitions.Definitions.ContainsKey(c.Definition.Id)&&(ExploredFloor.IsVisible(c.Position)||Player.CreatureSight?.Turns>0&&Player.CreatureSight.Floor==Floor&&ExploredFloor.LayoutTileAt(c.Position)==DiscoveredTile.Floor||TransportationWorld?.KnowsLivingCreature(Floor,c)==true)).ToArray();

    public Creature? Target
    {
        get
        {
            // The square directly ahead follows the player's facing; a blocked edge between the
            // squares means no target.
            var direction=CardinalDirections.Step(Player.State.Facing);
            var ahead=new GridPosition(Player.State.Position.X+direction.X,Player.State.Position.Y+direction.Y);
            var ordinary=Map.CanTraverse(Player.State.Position,ahead)?CreatureAt(ahead):null;
            // Nothing is targetable while trial combat is locked, and HeatherActor only when
            // hostile.
            return TransportationWorld?.TrialCombatLocked==true || (ordinary==HeatherActor && TransportationWorld?.HeatherHostile!=true)?null:ordinary;
        }
    }
    public Creature? HeatherActor=>TransportationWorld?.HeatherOnFloor(Floor);

    /// <summary>
    /// HeatherActor acts after the other enemies, only while hostile and alive; it always knows
    /// where the player is.
    /// </summary>
    private void ResolveHeatherTurn(List<string> messages)
    {
        if(IsGameOver||TransportationWorld?.HeatherHostile!=true||HeatherActor is not {IsAlive:true}creature)return;
        creature.Awareness=CreatureAwareness.Pursuing;creature.LastKnownPlayer=Player.State.Position;
        var magical=DeepNetherHeather.CanCast(Map,creature.Position,Player.State.Position,TurnNumber);
        if(magical||Map.CanTraverse(creature.Position,Player.State.Position))
        {
            var hit=CombatRules.CreatureAttack(creature,Player,random);
            // Magical attacks are capped at 32 damage.
            if(magical)hit=hit with{Damage=Math.Min(32,hit.Damage)};
            // A hit that would reduce the player to zero or below is not applied; the world
            // handles an escape and the turn ends here.
            if(hit.Hit&&!Player.GodModeBenefits&&hit.Damage>=Player.CurrentHitpoints)
            {TransportationWorld!.HeatherEscapes(creature,messages);return;}
            ApplyCreatureHit(hit,messages);
            var attackName=magical?"nether surge":"enchanted staff";messages.Add(hit.Hit?$"Heather's {attackName} hits for {hit.Damage}.":$"Heather's {attackName} misses.");
            // Actions are appended to whatever the enemy phase already recorded.
            LastEnemyActions=LastEnemyActions.Append(new EnemyAction("deep-nether-heather",creature.Position,creature.Position,true){MagicalAttack=magical}).ToArray();
        }
        else
        {
            // Builds a fresh path toward the player; occupied squares come only from living
            // creatures.
            navigation??=new GridPathField(Map);navigation.Build(Player.State.Position,creatureForbidden);
            var occupants=Creatures.Where(c=>c.IsAlive).Select(c=>c.Position).ToHashSet();
            if(navigation.Next(creature.Position,Player.State.Position,occupants,creatureForbidden) is {} next)
            {var origin=creature.Position;creature.Position=next;LastEnemyActions=LastEnemyActions.Append(new EnemyAction("deep-nether-heather",origin,next,false)).ToArray();}
        }
        if(IsGameOver)messages.Add("You have fallen. Game Over.");
    }
    /// <summary>
    /// Applies creature damage unless god mode is on; armor wears only on hits the armor mitigated
    /// while intact body armor is worn.
    /// </summary>
    private void ApplyCreatureHit(AttackResult hit,List<string> messages)
    {
        if(Player.GodModeBenefits)return;
        // TakeDamage runs for misses too, with whatever Damage the result carries.
        Player.TakeDamage(hit.Damage);
        if(!hit.Hit||hit.Damage<=0||!hit.ArmorMitigated||!Player.EquipmentEnabled||Player.Equipment.Body is not {IsBroken:false}body)return;
        body.WearArmor(EquipmentMaintenanceRules.Default.ArmorWearPerMitigatingHit);
        // A broken body piece stays equipped; otherwise a low-durability warning may follow.
        if(body.IsBroken)messages.Add(body.Definition.Name+" broke! It remains equipped but provides no protection. Repair it at the surface smith.");
        else if(body.IsLow)messages.Add($"Low armor durability: {body.Definition.Name} {body.Durability}/{body.Definition.MaximumDurability}. Repair at the surface smith.");
    }
    /// <summary>
    /// Only acid_lizardman hits that deal damage can corrode, with a 1-in-4 roll; returns whether
    /// any item lost durability.
    /// </summary>
    private bool ForgottenHit(Creature creature,AttackResult hit,List<string> messages)
    {
        if(creature.Definition.Id!="acid_lizardman"||!hit.Hit||hit.Damage<=0||Player.GodModeBenefits||random.NextInclusive(1,4)!=1)return false;
        var corroded=false;
        // The primary weapon and body armor are each corroded; empty slots are passed as null to
        // Corrode.
        foreach(var item in new[]{Player.Equipment.Primary,Player.Equipment.Body}){var loss=ForgottenAbilities.Corrode(item);if(loss>0)corroded=true;if(loss>0)messages.Add($"Corrosive hit: {item!.Definition.Name} loses {loss} durability ({item.Durability}/{item.Definition.MaximumDurability}).");}
        // A weapon broken by corrosion is unequipped and the equipment switches weapons.
        if(Player.Equipment.Primary?.IsBroken==true){Player.Equipment.Unequip(EquipmentSlot.Primary);Player.Equipment.Switch();messages.Add($"Your corroded weapon broke. Switched to {Player.Equipment.Weapon.Name}.");}
        return corroded;
    }
    /// <summary>
    /// Both dice come from the combat stream, so rolling them changes every later combat roll.
    /// </summary>
    internal (int First,int Second) RollIvoryDice()=>(random.NextInclusive(1,6),random.NextInclusive(1,6));
    /// <summary>
    /// Full casting check: known spell, attributes, then MP, then the shared activation rules.
    /// </summary>
    public string? SpellIneligibility(string id)
    {
        if(Player.TrialActive)return "Magic is prohibited during the trial.";
        if(IsGameOver)return "You cannot cast while dead.";
        if(!Player.Knows(id)||!SpellCatalog.Definitions.TryGetValue(id,out var spell))return "You do not know that spell.";
        if(Player.EffectiveAttributes.Magica<spell.MinimumMagica||Player.EffectiveAttributes.Wisdom<spell.MinimumWisdom)return "Your attributes do not meet this spell's requirements.";
        return Player.CurrentMagicPoints<spell.Cost
            ?"Not enough MP. Walk in the dungeon or visit the surface healer."
            :SpellActivationIneligibility(spell);
    }
    /// <summary>
    /// Shared by casting and spell scrolls; it leaves out MP and attribute requirements.
    /// </summary>
    internal string? SpellActivationIneligibility(SpellDefinition spell)
    {
        if(Player.TrialActive)return "Magic is prohibited during the trial.";
        if(IsGameOver)return "You cannot activate magic while dead.";
        // Floor 100 blocks Bolt and Creature Call.
        if(Floor==100&&spell.Effect is SpellEffect.Bolt or SpellEffect.CreatureCall)return "The royal family is under the sanctuary’s protection. No hostile magic is permitted.";
        if(Transportation.IsTransportation(spell.Effect))return TransportationWorld is {} world?world.TransportationIneligibility(this,Transportation.Direction(spell.Effect),false):"Transportation requires an active world.";
        if(spell.Id=="illuminate"&&Player.SuperIlluminated)return "Super Illuminate is already active. Ordinary Illuminate would weaken it; no MP or item spent.";
        if(spell.Effect==SpellEffect.CreatureCall)
        {
            if(Player.CreatureCall!=null)return "Creature Call is already active.";
            if(CreatureCallTargets().Count==0)return "No known living creatures can answer your call. No MP spent.";
        }
        if(spell.Effect==SpellEffect.Healing&&Player.CurrentHitpoints==Player.MaximumHitpoints)return "You are already at full HP.";
        // Spells aimed ahead need the same target as a melee attack.
        if(spell.Target==SpellTarget.AdjacentAhead&&Target==null)return "No eligible living creature directly ahead.";
        return null;
    }
    /// <summary>Resolves Minor Healing, Magic Bolt, or a timed spell and then finishes the turn.</summary>
    public CastResult Cast(string id)
    {
        // MP is spent only after every eligibility check passes.
        if(SpellIneligibility(id) is {} reason)return new(false,reason,new[]{reason});
        var spell=SpellCatalog.Definitions[id];
        // Transportation spells are handed to the world without spending MP here.
        if(Transportation.IsTransportation(spell.Effect)){var result=TransportationWorld!.Transport(this,id,true);return new(result.Success,result.Message,result.Messages){Transported=result.Transported};}
        Player.SpendMagic(spell.Cost);return ActivateSpell(spell);
    }

    /// <summary>
    /// Resolves a spell's effect, advances the turn and runs the enemy phase; used by both casting
    /// and spell scrolls.
    /// </summary>
    internal CastResult ActivateSpell(SpellDefinition spell)
    {
        TurnNumber++;LastEnemyActions=Array.Empty<EnemyAction>();LastPickup=Array.Empty<LootStack>();var messages=new List<string>();var events=new List<CombatEvent>();
        // Call targets are captured before enemies act, so the called list reflects this moment.
        var calledBefore=spell.Effect==SpellEffect.CreatureCall?CreatureCallTargets().Select(c=>c.IdOnFloor(Floor)).ToArray():null;
        switch(spell.Effect)
        {
            case SpellEffect.CreatureCall:
                messages.Add($"Creature Call reaches {calledBefore!.Length} creatures across this floor. Called creatures pursue for the next 50 actions; blocked corridors may delay them. Retreat remains possible; normal enemy damage applies.");
                break;
            case SpellEffect.Healing:
                // Heals 5 + Wisdom/3 with integer division, clamped to 5–15: Wisdom 12 gives 9,
                // Wisdom 40 gives 18, clamped to 15.
                var before=Player.CurrentHitpoints;Player.RestoreHitpoints(Math.Clamp(5+Player.EffectiveAttributes.Wisdom/3,5,15));
                messages.Add($"Minor Healing restores {Player.CurrentHitpoints-before} HP.");break;
            case SpellEffect.Bolt:
                // Bolt follows the same escape and defeat rules as melee.
                var target=Target!;var damage=CombatRules.MagicBoltDamage(Player);if(HeatherEvades(target,damage,messages))break;target.TakeDamage(damage);messages.Add($"Magic Bolt hits {target.Definition.Name} for {damage}.");RewardDefeat(target,messages,events);break;
            default:Player.Activate(spell);messages.Add($"{spell.Name} activated for {spell.Duration} actions, including this cast.");break;
        }
        FinishPlayerAction(messages);
        // The call is stored only if the player survived the enemy phase.
        if(calledBefore!=null&&Player.IsAlive)Player.RestoreCreatureCall(new(Floor,spell.Duration,calledBefore));
        LastCombatEvents=events.AsReadOnly();LastTurnMessages=messages.AsReadOnly();
        return new(true,messages[0],messages.AsReadOnly());
    }

    public int LastRegeneratedMp { get; private set; }
    /// <summary>
    /// Returns queued special drops one at a time, oldest first; null when none remain.
    /// </summary>
    public SpecialTreasure? TakeSpecialTreasure()=>specialTreasures.TryDequeue(out var t)?t:null;
    internal void ReplaceTrialCreatures(IReadOnlyList<Creature> creatures)=>Creatures=Array.AsReadOnly(creatures.ToArray());
    /// <summary>
    /// Enemy phase of the sorcerer trial: every living creature with a traversable path to the
    /// player attacks once, none move, and the world then finishes the sorcerer action.
    /// </summary>
    private void ResolveSorcererTurn(List<string> messages)
    {
        var actions=new List<EnemyAction>();
        foreach(var creature in Creatures.Where(c=>c.IsAlive&&Map.CanTraverse(Player.State.Position,c.Position)).ToArray())
        {
            if(!Player.IsAlive)break;
            var hit=CombatRules.CreatureAttack(creature,Player,random);ApplyCreatureHit(hit,messages);
            actions.Add(new(creature.IdOnFloor(Floor),creature.Position,creature.Position,true));
            messages.Add(hit.Hit?$"{creature.Definition.Name} hits you for {hit.Damage}.":creature.Definition.Name+" misses you.");
        }
        LastEnemyActions=actions;TransportationWorld!.FinishSorcererAction();
    }

    public int LastRegeneratedHp { get; private set; }
    public bool Move(MovementCommand command)=>Move(command,false);
    /// <summary>
    /// Deferring skips regeneration and the enemy phase so the caller can run them later.
    /// </summary>
    internal bool Move(MovementCommand command,bool deferEnemyTurn)
    {
        LastRegeneratedHp=0;LastRegeneratedMp=0;LastTurnMessages=Array.Empty<string>();LastEnemyActions=Array.Empty<EnemyAction>();LastCombatEvents=Array.Empty<CombatEvent>();LastPickup=Array.Empty<LootStack>();
        if(IsGameOver||TransportationWorld?.TrialReplacement!=null)return false;
        // An overencumbered player under automatic loot can still turn but cannot step forward or
        // backward.
        bool overweight=AutomaticLoot&&Player.IsOverencumbered,movementAttempt=command==MovementCommand.Forward||command==MovementCommand.Backward;if(overweight&&movementAttempt)return false;
        var rotated=GridMovement.Apply(Map,Player.State,command);
        // The move fails when the world forbids the square, nothing changed, or a creature
        // occupies the square.
        if(TransportationWorld?.PrisonAllows(rotated.Position)==false
        ||TransportationWorld?.ResidenceAllows(rotated.Position)==false
        ||TransportationWorld?.TrialAllows(rotated.Position)==false
        || rotated==Player.State||CreatureAt(rotated.Position)!=null)return false;
        var positionChanged=rotated.Position!=Player.State.Position;
        Player.State=rotated;ExploredFloor.Update(rotated);
        // Automatic pickup only runs after a real change of square, not after turning.
        if(AutomaticLoot&&positionChanged)LastPickup=CollectAllOnCurrentSquare();
        if(positionChanged&&!deferEnemyTurn)RegenerateMovement();
        // The turn counter advances only when something depends on turns: AI, magic rules,
        // creature sight or afflictions.
        if(AiRules!=null||Player.MagicRules!=null||Player.CreatureSight!=null||Player.Afflictions.Count>0){TurnNumber++;if(!deferEnemyTurn)FinishMovementTurn();}
        return true;
    }
    /// <summary>Passive regeneration follows completed position changes.</summary>
    internal void RegenerateMovement()
    {
        if(Player.TrialActive||!Player.IsAlive)return;
        LastRegeneratedMp=Floor>=2?Player.AdvanceMagicMovement():0;
        var before=Player.CurrentHitpoints;Player.AdvanceRingMovement();
        // Reported HP is the actual gain measured around the ring step.
        LastRegeneratedHp=Player.CurrentHitpoints-before;
    }

    /// <summary>
    /// Snapshots the floor: the map as '.' and '#' rows, random states, creatures, ground piles and
    /// exploration. It requires the concrete generator and random types, or a cast or save
    /// exception is thrown.
    /// </summary>
    internal FloorSave Capture()
    {
        var rows=Enumerable.Range(0,Map.Height).Select(y=>new string(Enumerable.Range(0,Map.Width).Select(x=>Map.IsWalkable(new GridPosition(x,y))?'.':'#').ToArray())).ToArray();
        // Spawn positions and AI awareness are stored only when AI is enabled.
        return new(dungeonFloor,rows,TurnNumber,CombatRandomState(),lootGenerator==null?null:((TableLootGenerator)lootGenerator).SavedRandom,equipmentLoot==null?null:((IntroductoryEquipmentLoot)equipmentLoot).SavedRandom,Creatures.Select(c=>{var save=new CreatureSave(c.IdOnFloor(Floor),c.Definition.Id,c.Position,c.MaximumHitpoints,c.CurrentHitpoints,c.ExperienceAwarded,c.GeneratedLoot?.Select(SaveSnapshots.Item).ToArray()){Renewed=c.Renewed,CombatLevel=c.CombatLevel,Variant=c.DepthVariant,Spawn=AiRules==null?null:c.SpawnPosition,Ai=AiRules==null?null:new(c.Awareness,c.LastKnownPlayer)};return save;}).ToArray(),groundLoot.Select(g=>new GroundSave(g.Key,g.Value.Stacks.Select(SaveSnapshots.Item).ToArray())).ToArray(),ExploredFloor.Snapshot());
    }
    private uint CombatRandomState()=>random is SeededRandom s?s.State:throw new SaveValidationException("Unsupported random stream.");

    /// <summary>
    /// Rebuilds a floor from a save; automatic loot is always on for restored floors.
    /// </summary>
    internal CombatEncounter(FloorSave s,PlayerCharacter player,LootCatalog catalog)
    {
        Map=new(s.Rows);Player=player;dungeonFloor=s.Id;TurnNumber=s.Turns;AutomaticLoot=true;
        random=new SeededRandom(s.CombatRandom);retaliation=new AdjacentRetaliation();
        lootGenerator=s.LootRandom is {} seed?new TableLootGenerator(catalog,new SeededRandom(seed),true,s.Id is >=3 and <=98):null;
        equipmentLoot=s.EquipmentRandom is {} equipmentSeed?new IntroductoryEquipmentLoot(new SeededRandom(equipmentSeed)):null;
        // FixedHp makes the new creature start at its saved maximum; then damage of maximum minus
        // current restores HP, e.g. 30 max and 12 HP means 18 damage. A missing spawn falls back
        // to the saved position.
        Creatures=Array.AsReadOnly(s.Creatures.Select(c=>{var creature=new Creature(s.Id==99?WarriorsPrison.Definition(c.Definition,c.CombatLevel):DepthDifficulty.Definition(c.Definition,s.Id,c.Variant),c.Position,new FixedHp(c.MaximumHp)){DepthVariant=c.Variant,CombatLevel=c.CombatLevel};creature.TakeDamage(c.MaximumHp-c.Hp);creature.ExperienceAwarded=c.Rewarded;creature.Renewed=c.Renewed;creature.SpawnPosition=c.Spawn??c.Position;if(c.Ai is {} ai){creature.Awareness=ai.State;creature.LastKnownPlayer=ai.LastKnownPlayer;}creature.GeneratedLoot=c.GeneratedLoot?.Select(i=>SaveSnapshots.RestoreItem(i,catalog)).ToArray();return creature;}).ToArray());
        foreach(var pile in s.Ground)groundLoot.Add(pile.Position,new(pile.Items.Select(i=>SaveSnapshots.RestoreItem(i,catalog))));
        ExploredFloor=Exploration.ForFloor(Floor,Map);ExploredFloor.Restore(s.Exploration);
    }
    internal WorldSession? TransportationWorld{get;set;}
    /// <summary>
    /// Picks uniformly among candidate squares using the combat stream.
    /// </summary>
    internal GridPosition ChooseArrival(IReadOnlyList<GridPosition> candidates)=>candidates[random.NextInclusive(0,candidates.Count-1)];
    /// <summary>
    /// Resets all turn reports so the UI shows only the transport message.
    /// </summary>
    internal void ReportTransportation(string message){LastEnemyActions=Array.Empty<EnemyAction>();LastPickup=Array.Empty<LootStack>();LastCombatEvents=Array.Empty<CombatEvent>();LastRegeneratedHp=0;LastRegeneratedMp=0;LastTurnMessages=new[]{message};}

    /// <summary>Renewal and sight scrolls work on dungeon floors except the surface and milestone floors.</summary>
    public static bool AllowsUtilityScrolls(int floor)=>floor is >=2 and <=32 or >=35 and <=65 or >=68 and <=98;
    /// <summary>
    /// Defeated creatures qualify only if their spawn square is walkable, not forbidden, not the
    /// player's, not story-occupied and not taken by any creature.
    /// </summary>
    private IEnumerable<Creature> RenewableCreatures()=>Creatures.Where(c=>!c.IsAlive&&TransportationWorld?.StoryOccupies(Floor,c.SpawnPosition)!=true&&c.SpawnPosition!=Player.State.Position&&CreatureAt(c.SpawnPosition)==null&&Map.IsWalkable(c.SpawnPosition)&&!creatureForbidden.Contains(c.SpawnPosition));
    /// <summary>Returns the exact condition that prevents a unique magical effect from being consumed.</summary>
    internal string? UtilityIneligibility(ConsumableEffect effect)
    {
        if(!AllowsUtilityScrolls(Floor))return "This scroll cannot be used on the surface or a milestone floor.";
        if(effect==ConsumableEffect.Renewal&&!RenewableCreatures().Any())return "No defeated original creatures have an unoccupied, safe spawn square. Nothing consumed.";
        return null;
    }
    /// <summary>
    /// Applies a renewal or sight scroll, spends one scroll and a turn, then runs the enemy phase.
    /// </summary>
    private ConsumableUseResult UseUtilityScroll(ConsumableDefinition definition)
    {
        string message;
        if(definition.Effect==ConsumableEffect.Renewal)
        {
            var count=0;
            foreach(var creature in RenewableCreatures().ToArray())
            {
                // Rechecked per creature because a creature renewed just before may now occupy a
                // shared spawn square.
                if(CreatureAt(creature.SpawnPosition)!=null)continue;
                creature.Renew();count++;
            }
            message=$"Renewed {count} original creatures. Exploration and ground loot retained. Renewed defeats grant normal XP and at most 20 lead coins, never equipment.";
        }
        else
        {
            // The stored duration is one more than DurationTurns, while the message counts
            // DurationTurns subsequent turns.
            Player.CreatureSight=new(Floor,definition.DurationTurns+1);
            message=$"Creature Sight: {definition.DurationTurns} subsequent successful turns on explored or magically revealed terrain of Level {Floor}. No terrain revealed.";
        }
        Player.Inventory.Remove(definition.Item.Id,1);TurnNumber++;LastEnemyActions=Array.Empty<EnemyAction>();LastPickup=Array.Empty<LootStack>();LastCombatEvents=Array.Empty<CombatEvent>();
        var messages=new List<string>{message+" One scroll consumed; no MP spent."};FinishPlayerAction(messages);LastTurnMessages=messages.AsReadOnly();
        return new(true,messages[0],LastTurnMessages);
    }
    /// <summary>
    /// The first of five coin counts is rolled from 1 to min(20, Floor); on floor 7 that is 1–7.
    /// </summary>
    private IReadOnlyList<LootStack> RenewedReward()=>CoinTransactions.ReplaceCoins(Array.Empty<LootStack>(),[random.NextInclusive(1,Math.Min(20,Floor)),0,0,0,0]);

    /// <summary>
    /// Returns the same value for every roll, so a restored creature's HP roll yields its saved
    /// maximum.
    /// </summary>
    private sealed class FixedHp(int hp):IRandomSource{public int NextInclusive(int min,int max)=>hp;}
    private readonly HashSet<GridPosition> occupiedCreatures=new();private HashSet<GridPosition> creatureForbidden=new();
    public IReadOnlyList<EnemyAction> LastEnemyActions { get; private set; }= Array.Empty<EnemyAction>();
    public IReadOnlyList<string> LastTurnMessages { get; private set; }=Array.Empty<string>();
    private readonly Queue<SpecialTreasure> specialTreasures=new();
}
