/*
 * Holds one character's combat, progression, inventory, ring, affliction and magic state, and
 * turns it into save records and back again. Derived values such as EffectiveAttributes, carrying
 * capacity and maximum magic points are recomputed on each read from base attributes, worn rings
 * and affliction tiers. While TrialActive is set, rings stop counting and the magic and creature
 * timers stop. Per-turn work runs through TickAfflictions, CompleteMagicTurn, AdvanceMagicMovement
 * and AdvanceRingMovement. Each Capture method has a matching Restore method that rebuilds the
 * fields it saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace DungeonsOfDespair.GameLogic;

public sealed class PlayerCharacter
{
    private readonly Dictionary<AfflictionKind, AfflictionState> afflictions = new();
    /// <summary>
    /// Sorted by the AfflictionKind value and copied into an array. Because of that copy,
    /// TickAfflictions can replace or remove dictionary entries while it walks this list.
    /// </summary>
    public IReadOnlyList<AfflictionState> Afflictions => afflictions.Values.OrderBy(a => a.Kind).ToArray();
    public string AfflictionSummary => afflictions.Count == 0 ? "No active afflictions." : string.Join("\n", Afflictions.Select(a => a.Description));
    /// <summary>
    /// One "Kind:Remaining:Elapsed:Tier" entry per affliction, in kind order and joined by
    /// semicolons, for example "Venom:10:3:2".
    /// </summary>
    internal string AfflictionStamp => string.Join(";", Afflictions.Select(a => $"{a.Kind}:{a.Remaining}:{a.Elapsed}:{a.Tier}"));
    /// <summary>
    /// The tier doubles as the penalty: Disease lowers Strength and Venom lowers Agility in
    /// EffectiveAttributes, and each is 0 when absent.
    /// </summary>
    public int AfflictionStrengthPenalty => afflictions.GetValueOrDefault(AfflictionKind.Disease)?.Tier ?? 0;
    public int AfflictionAgilityPenalty => afflictions.GetValueOrDefault(AfflictionKind.Venom)?.Tier ?? 0;
    /// <summary>
    /// Reapplying an affliction never lowers its tier, restarts Remaining from the tier's duration
    /// and keeps Elapsed. Example: an existing tier 2 hit by tier 1 stays tier 2 with a fresh
    /// duration and no message.
    /// </summary>
    internal void ApplyAffliction(AfflictionKind kind, int tier, List<string> messages)
    {
        if (!Enum.IsDefined(kind) || tier < 1 || tier > 3) throw new ArgumentOutOfRangeException();
        if (!IsAlive || GodModeBenefits) return;
        bool existed = afflictions.TryGetValue(kind, out AfflictionState? current);
        tier = Math.Max(tier, current?.Tier ?? 1);
        afflictions[kind] = new(kind, AfflictionRules.Duration(tier), current?.Elapsed ?? 0, tier);
        if (!existed) messages.Add("Afflicted: " + afflictions[kind].Description + ". Cure potions or Aid Stations can treat it.");
        else if (tier > current!.Tier) messages.Add($"{kind} has become more severe.");
    }
    /// <summary>
    /// Iterates the Afflictions snapshot, so the entries replaced or removed inside the loop do not
    /// disturb the enumeration.
    /// </summary>
    internal void TickAfflictions(List<string> messages)
    {
        if (!IsAlive) return;
        foreach (AfflictionState affliction in Afflictions)
        {
            // Each tick takes 1 from Remaining and caps Elapsed at 24.
            AfflictionState next = affliction with { Remaining = affliction.Remaining - 1, Elapsed = Math.Min(24, affliction.Elapsed + 1) };
            // Once Elapsed has reached 24 it drops back to 21, so it cycles 21, 22, 23, 24. Damage
            // therefore keeps landing every fourth tick after the cap.
            if (affliction.Elapsed == 24) next = next with { Elapsed = 21 };
            if (next.Severity > affliction.Severity) messages.Add($"{affliction.Kind} has become more severe ({next.Severity} HP per pulse).");
            // Pulses fall when Elapsed is 4, 8, … 24. Damage is capped at CurrentHitpoints - 1, so
            // an affliction alone can bring the character to 1 HP but never to 0.
            if (next.Elapsed % 4 == 0) TakeDamage(Math.Min(next.Severity, Math.Max(0, CurrentHitpoints - 1)));
            if (next.Remaining == 0) { afflictions.Remove(affliction.Kind); messages.Add($"{affliction.Kind} expired. Temporary penalties removed."); }
            else afflictions[affliction.Kind] = next;
        }
    }
    /// <summary>
    /// Capacity as if the selected affliction were cured, where null means all of them. Curing
    /// Disease uses base plus ring Strength, and curing Venom uses base Agility. Example: Strength
    /// 8, a ring with +2 and Disease tier 2 give effective 8, but 10 after the cure.
    /// </summary>
    internal BigInteger CapacityAfterCure(AfflictionKind? selected) => Carrying.Capacity(selected is null or AfflictionKind.Disease ? Attributes.Strength + EquippedRings.Sum(r => r.Strength) : EffectiveAttributes.Strength, selected is null or AfflictionKind.Venom ? Attributes.Agility : EffectiveAttributes.Agility);
    internal string CureAfflictions(IEnumerable<AfflictionKind> kinds)
    {
        // Duplicates and kinds that are not present are dropped, so the message lists only what
        // was actually removed.
        AfflictionKind[] removed = kinds.Distinct().Where(afflictions.ContainsKey).ToArray();
        foreach (AfflictionKind kind in removed) afflictions.Remove(kind);
        return removed.Length == 0 ? "No applicable afflictions. Nothing changed." : "Cured: " + string.Join(", ", removed) + ". Temporary penalties removed.";
    }
    /// <summary>
    /// No save record is written when nothing is active. Version 1 stores the sorted states.
    /// </summary>
    internal AfflictionsSave? CaptureAfflictions() => afflictions.Count == 0 ? null : new(1, Afflictions.ToArray());
    /// <summary>
    /// Clears and then adds each condition. Dictionary.Add throws if a save lists the same kind
    /// twice.
    /// </summary>
    internal void RestoreAfflictions(AfflictionsSave? save) { afflictions.Clear(); foreach (AfflictionState c in save?.Conditions ?? Array.Empty<AfflictionState>()) afflictions.Add(c.Kind, c); }
    public AdventurerSave? Adventurer { get; private set; }
    public Guid? CharacterId => Adventurer?.CharacterId;
    /// <summary>
    /// Runs once, and later calls do nothing. A new character gets a fresh Guid, used as both
    /// CharacterId and HallIdentity, along with autosave turned off and one complete-healing
    /// scroll. Otherwise the id stays null.
    /// </summary>
    public void InitializeAdventurer(bool newCharacter = false)
    {
        if (Adventurer != null) return;
        Guid? id = newCharacter ? Guid.NewGuid() : null;
        Adventurer = new(1, id, newCharacter) { HallIdentity = id };
        if (newCharacter) AutosaveEnabled = false;
        if (newCharacter) Inventory.Add(new(ConsumableCatalog.Definitions["scroll_complete_healing"].Item, BigInteger.One));
    }
    /// <summary>
    /// A save that has a CharacterId but no HallIdentity gets HallIdentity filled from that id. Any
    /// other save is kept as it is.
    /// </summary>
    internal void RestoreAdventurer(AdventurerSave? saved) => Adventurer = saved is { HallIdentity: null, CharacterId: { } id } ? saved with { HallIdentity = id } : saved;
    private readonly HashSet<string> calledCreatures = new(StringComparer.Ordinal);
    private int callFloor, callRemaining;
    /// <summary>
    /// Targets are sorted ordinally so captured saves are stable. The property returns null once
    /// the call has run out.
    /// </summary>
    public CreatureCallSave? CreatureCall => callRemaining > 0 ? new(callFloor, callRemaining, calledCreatures.Order(StringComparer.Ordinal).ToArray()) : null;
    /// <summary>
    /// True only for the floor the call was cast on, while turns remain and no trial is active.
    /// </summary>
    internal bool IsCalled(int floor, string id) => !TrialActive && callRemaining > 0 && callFloor == floor && calledCreatures.Contains(id);
    internal void RestoreCreatureCall(CreatureCallSave? call)
    {
        calledCreatures.Clear();
        callRemaining = call?.Remaining ?? 0;
        callFloor = call?.Floor ?? 0;
        if (call != null) calledCreatures.UnionWith(call.Targets);
    }
    /// <summary>
    /// Counts down one turn. The target set is cleared on the turn Remaining reaches 0.
    /// </summary>
    internal void TickCreatureCall() { if (callRemaining > 0 && --callRemaining == 0) calledCreatures.Clear(); }
    internal void RemoveCalledCreature(int floor, string id) { if (callFloor == floor) calledCreatures.Remove(id); }
    public bool AutosaveEnabled { get; set; } = true;
    public bool IntroductionPending { get; set; }
    /// <summary>
    /// Manual saves are always allowed, and automatic ones only when AutosaveEnabled is set.
    /// </summary>
    public bool AllowsSave(bool automatic) => !automatic || AutosaveEnabled;
    public bool GodModeEnabled => false;
    /// <summary>
    /// The optional capacity lets callers test against a hypothetical limit, such as one from
    /// CapacityAfterCure.
    /// </summary>
    public bool CanCarry(BigInteger weight, BigInteger? capacity = null) => GodModeBenefits || weight <= (capacity ?? CarryingCapacityGrams);
    public MagicRules? MagicRules { get; private set; }
    private readonly HashSet<string> knownSpells = new();
    public IReadOnlyList<string> KnownSpells => knownSpells.Order().ToArray();
    private readonly Dictionary<string, int> spellEffects = new();
    public IReadOnlyList<ActiveSpell> ActiveSpells => spellEffects.OrderBy(p => p.Key).Select(p => new ActiveSpell(p.Key, p.Value)).ToArray();
    public int CurrentMagicPoints { get; private set; }
    public int MaximumMagicPoints => MagicRules == null ? 0 : MagicRules.Maximum(EffectiveAttributes) + RingMagicBonus;
    /// <summary>
    /// Needs any active Protection spell. The value is 2 + Wisdom/12, clamped to 2..4, so Wisdom 30
    /// gives 4 and Wisdom 6 gives 2.
    /// </summary>
    public int SpellDefense => TrialActive || !spellEffects.Any(p => SpellCatalog.Definitions[p.Key].Effect == SpellEffect.Protection) ? 0 : Math.Clamp(2 + EffectiveAttributes.Wisdom / 12, 2, 4);
    public bool SuperIlluminated => !TrialActive && spellEffects.ContainsKey("super_illuminate");
    public bool Illuminated => !TrialActive && spellEffects.Any(p => SpellCatalog.Definitions[p.Key].Effect == SpellEffect.Light);
    /// <summary>
    /// MagicRules must be set before MaximumMagicPoints is read, because that returns 0 while the
    /// rules are null. EnableMagicProgression also throws without them. New characters learn only
    /// minor_healing and step-based regeneration. Others learn every catalog spell except
    /// transportation, super_illuminate and creature_call.
    /// </summary>
    public void EnableMagic(MagicRules? rules = null, bool newCharacter = false)
    {
        if (MagicRules != null) return;
        rules ??= new(5, 3, 1, 10, 2);
        rules.Validate();
        MagicRules = rules;
        CurrentMagicPoints = MaximumMagicPoints;
        if (newCharacter) { knownSpells.Add("minor_healing"); EnableMagicProgression(10); }
        else knownSpells.UnionWith(SpellCatalog.Definitions.Values.Where(s => !Transportation.IsTransportation(s.Effect) && s.Id != "super_illuminate" && s.Id != "creature_call").Select(s => s.Id));
    }
    /// <summary>
    /// Uses Add for effects, so it expects spellEffects to be empty and throws on a duplicate id.
    /// Known spells are merged into the existing set.
    /// </summary>
    internal void RestoreMagic(MagicSave? save)
    {
        if (save == null) return;
        RestoreMagicMovement(save);
        RestoreCreatureCall(save.Call);
        MagicRules = save.Rules;
        CurrentMagicPoints = save.Current;
        knownSpells.UnionWith(save.Known);
        foreach (ActiveSpell active in save.Effects) spellEffects.Add(active.Id, active.Remaining);
    }
    /// <summary>
    /// Version 2 marks progression and carries Movement. RestoreMagicMovement reads Movement only
    /// for that version.
    /// </summary>
    public MagicSave? CaptureMagic() => MagicRules == null ? null : new(MagicProgressionEnabled ? 2 : 1, MagicRules, CurrentMagicPoints, MaximumMagicPoints, KnownSpells.ToArray(), ActiveSpells.ToArray()) { Call = CreatureCall, Movement = MagicProgressionEnabled ? new(StepsPerMagicPoint, MagicMovementSteps) : null };
    internal bool Knows(string id) => knownSpells.Contains(id);
    /// <summary>
    /// Throws rather than spend more than CurrentMagicPoints or a negative amount.
    /// </summary>
    internal void SpendMagic(int amount) { if (amount < 0 || amount > CurrentMagicPoints) throw new ArgumentOutOfRangeException(nameof(amount)); CurrentMagicPoints -= amount; }
    /// <summary>
    /// Adds in long so a large amount cannot overflow before the clamp. A negative amount counts as
    /// 0, and dead characters gain nothing.
    /// </summary>
    internal void RestoreMagicPoints(int amount) { if (IsAlive) CurrentMagicPoints = (int)Math.Min(MaximumMagicPoints, CurrentMagicPoints + (long)Math.Max(0, amount)); }
    /// <summary>
    /// A new Light spell first removes every other Light effect, so only one light is active.
    /// Recasting any spell resets its duration to the full value.
    /// </summary>
    internal void Activate(SpellDefinition spell) { if (spell.Effect == SpellEffect.Light) foreach (string id in spellEffects.Keys.Where(id => SpellCatalog.Definitions[id].Effect == SpellEffect.Light).ToArray()) spellEffects.Remove(id); spellEffects[spell.Id] = spell.Duration; }
    /// <summary>
    /// Does nothing during a trial, which freezes durations. Each effect loses one turn and is
    /// removed at 0 or below, using a key copy so removal is allowed mid-loop.
    /// </summary>
    internal void CompleteMagicTurn() { if (TrialActive) return; TickCreatureSight(); TickCreatureCall(); foreach (string id in spellEffects.Keys.ToArray()) if (--spellEffects[id] <= 0) spellEffects.Remove(id); }
    public bool MagicProgressionEnabled { get; private set; }
    public int StepsPerMagicPoint { get; private set; } = 10;
    public int MagicMovementSteps { get; private set; }
    public void EnableMagicProgression(int stepsPerMagicPoint = 10)
    {
        if (MagicProgressionEnabled) return;
        if (MagicRules == null) throw new InvalidOperationException("Enable magic before upgrading progression.");
        // The step interval must be 1..1000.
        if (stepsPerMagicPoint is < 1 or > 1000) throw new ArgumentOutOfRangeException(nameof(stepsPerMagicPoint));
        MagicProgressionEnabled = true; StepsPerMagicPoint = stepsPerMagicPoint; MagicMovementSteps = 0;
    }
    /// <summary>
    /// Returns false for a spell that is already known, because HashSet.Add reports the duplicate.
    /// </summary>
    internal bool LearnSpell(string id) => IsAlive && MagicProgressionEnabled && SpellCatalog.Definitions.ContainsKey(id) && knownSpells.Add(id);
    /// <summary>
    /// Every StepsPerMagicPoint-th call resets the counter and restores 1 point. It returns the
    /// amount actually gained, so with 10 steps the tenth call returns 1, or 0 if points are
    /// already full.
    /// </summary>
    internal int AdvanceMagicMovement()
    {
        if (!IsAlive || !MagicProgressionEnabled) return 0;
        if (++MagicMovementSteps < StepsPerMagicPoint) return 0;
        MagicMovementSteps = 0;
        int before = CurrentMagicPoints;
        RestoreMagicPoints(1);
        return CurrentMagicPoints - before;
    }
    private void RestoreMagicMovement(MagicSave save)
    {
        if (save.Version != 2) return;
        MagicProgressionEnabled = true;
        StepsPerMagicPoint = save.Movement!.StepsPerMagicPoint;
        MagicMovementSteps = save.Movement.Steps;
    }
    public CharacterAttributes Attributes { get; private set; }
    public int CharacterLevel { get; private set; } = 1;
    public Inventory Inventory { get; } = new();
    /// <summary>
    /// checked makes overflow throw. Example: StartingHitpoints 20, level 3 and 5 per level give
    /// 30.
    /// </summary>
    public int MaximumHitpoints => checked(Attributes.StartingHitpoints + (CharacterLevel - 1) * Progression.HitpointsPerLevel);
    public int CurrentHitpoints { get; private set; }
    public long Experience { get; private set; }
    public PlayerState State { get; internal set; }
    public ProgressionRules Progression { get; }
    public EquipmentLoadout Equipment { get; }
    public bool EquipmentEnabled { get; }
    public CarryingRules Carrying { get; private set; }
    public BigInteger CarryingCapacityGrams => Carrying.Capacity(EffectiveAttributes.Strength, EffectiveAttributes.Agility);
    internal void SetCarryingRules(CarryingRules rules) => Carrying = rules;
    /// <summary>
    /// Negative amounts are ignored, and the gain stops at MaximumHitpoints.
    /// </summary>
    internal void RestoreHitpoints(int amount) => CurrentHitpoints += Math.Min(Math.Max(0, amount), MaximumHitpoints - CurrentHitpoints);
    public bool IsOverencumbered => !CanCarry(Inventory.WeightGrams);
	public bool IsAlive => CurrentHitpoints > 0;
	public bool TrialActive { get; internal set; }
	public bool GodModeBenefits => GodModeEnabled && !TrialActive;
	public long NextLevelExperience => Progression.NextLevelThreshold(CharacterLevel);

    /// <summary>
    /// Attributes must be 3..12. Hitpoints are filled last because MaximumHitpoints depends on
    /// Attributes and Progression, which are set above.
    /// </summary>
    public PlayerCharacter(CharacterAttributes attributes, PlayerState state, ProgressionRules? progression = null, CarryingRules? carrying = null, bool startingEquipment = false)
    {
        ArgumentNullException.ThrowIfNull(attributes);
        if (attributes.Values.Any(value => value is < 3 or > 12))
            throw new ArgumentOutOfRangeException(nameof(attributes), "Initial attributes must be 3 through 12.");

        Attributes = attributes;
        State = state;
        Progression = progression ?? new(20, 1, 1, AttributeGrowth.Fixed);
        Carrying = carrying ?? new(500, 50, false);
        Equipment = new(Inventory);
        EquipmentEnabled = startingEquipment;
        if (startingEquipment)
        {
            // The starting club and cloth armor are added to the inventory before they are
            // equipped by instance id.
            Inventory.Add(new EquipmentInstance("starting-club", EquipmentCatalog.Definitions["wooden_club"]).AsLoot());
            Inventory.Add(new EquipmentInstance("starting-cloth", EquipmentCatalog.Definitions["cloth_armor"]).AsLoot());
            Equipment.Equip("starting-club", EquipmentSlot.Primary);
            Equipment.Equip("starting-cloth", EquipmentSlot.Body);
        }
        CurrentHitpoints = MaximumHitpoints;
    }

    public void TakeDamage(int damage)
    {
        if (damage < 0) throw new ArgumentOutOfRangeException(nameof(damage));
        if (GodModeBenefits) return;
        // Hitpoints floor at 0, which makes IsAlive false.
        CurrentHitpoints = Math.Max(0, CurrentHitpoints - damage);
    }

    /// <summary>
    /// One gain can cross several thresholds. NextLevelExperience is re-read after each level, and
    /// the loop returns how many levels were gained.
    /// </summary>
    public int GainExperience(int amount)
    {
        if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount));
        if (!IsAlive) return 0;
        Experience += amount;
        int levels = 0;
        while (Experience >= NextLevelExperience)
        {
            int oldMaximum = MaximumHitpoints;
            CharacterLevel++;
            Attributes = Progression.Grow(Attributes, CharacterLevel);
            // Only the increase in maximum is added to current HP. Example: max 20→25 with 12
            // current gives 17.
            CurrentHitpoints = Math.Min(MaximumHitpoints, CurrentHitpoints + MaximumHitpoints - oldMaximum);
            levels++;
        }
        return levels;
    }


    /// <summary>
    /// Ten ring slots, each holding an inventory instance id or null.
    /// </summary>
    private readonly string?[] ringSlots = new string?[10];

    /// <summary>
    /// Returns a copy, so callers cannot change the slots.
    /// </summary>
    public IReadOnlyList<string?> RingSlots => Array.AsReadOnly(ringSlots.ToArray());

    /// <summary>
    /// Empty during a trial. Slot ids are looked up in the inventory, and items that are missing or
    /// not in RingCatalog are skipped. The sequence is lazy and recomputed on every use.
    /// </summary>
    private IEnumerable<RingDefinition> EquippedRings => TrialActive ? Enumerable.Empty<RingDefinition>() : ringSlots.Where(id => id != null).Select(id => Inventory.Find(id!)?.Equipment?.Definition.Id).Where(id => id != null && RingCatalog.Definitions.ContainsKey(id)).Select(id => RingCatalog.Definitions[id!]);
    public int EquippedRingCount => EquippedRings.Count();
    /// <summary>
    /// At most 1, however many regeneration rings are worn.
    /// </summary>
    public int RingRegeneration => EquippedRings.Any(r => r.Regeneration > 0) ? 1 : 0;
    public int RegenerationMoves { get; private set; }
    internal void AdvanceRingMovement()
    {
        if (!IsAlive || RingRegeneration == 0) return;
        // Counts moves modulo 10, so every tenth move with regeneration heals 1 HP.
        RegenerationMoves = (RegenerationMoves + 1) % 10;
        if (RegenerationMoves == 0) RestoreHitpoints(1);
    }
    public int RingDefense => EquippedRings.Sum(r => r.Defense);
    /// <summary>
    /// Strength and Agility floor at 1 after penalties. Luck and Vitality ignore rings.
    /// </summary>
    public CharacterAttributes EffectiveAttributes => new(Math.Max(1, Attributes.Strength + EquippedRings.Sum(r => r.Strength) - AfflictionStrengthPenalty), Attributes.Wisdom + EquippedRings.Sum(r => r.Wisdom), Attributes.Luck, Math.Max(1, Attributes.Agility - AfflictionAgilityPenalty), Attributes.Magica + EquippedRings.Sum(r => r.Magica), Attributes.Vitality);

    /// <summary>
    /// Rejects an instance already worn in any slot, but overwrites whatever the target slot held.
    /// Clamping follows because removing a ring can lower maximum magic points.
    /// </summary>
    public bool EquipRing(string instance, int slot)
    {
        EquipmentInstance? item = Inventory.Find(instance)?.Equipment;
        if (TrialActive || !IsAlive || slot < 0 || slot >= 10 || ringSlots.Contains(instance) || item?.Definition.Kind != EquipmentKind.Ring || !RingCatalog.Definitions.ContainsKey(item.Definition.Id)) return false;
        ringSlots[slot] = instance;
        ClampRingResources();
        return true;
    }

    public bool UnequipRing(int slot)
    {
        if (TrialActive || !IsAlive || slot < 0 || slot >= 10 || ringSlots[slot] == null) return false;
        ringSlots[slot] = null;
        ClampRingResources();
        return true;
    }

    /// <summary>
    /// Clears every slot holding that id, then clamps points to the new maxima.
    /// </summary>
    internal void RemoveRing(string id) { for (int i = 0; i < 10; i++) if (ringSlots[i] == id) ringSlots[i] = null; ClampRingResources(); }
    private void ClampRingResources()
    {
        CurrentHitpoints = Math.Min(CurrentHitpoints, MaximumHitpoints);
        CurrentMagicPoints = Math.Min(CurrentMagicPoints, MaximumMagicPoints);
    }
    /// <summary>
    /// A null save leaves slots and counters untouched. Otherwise all 10 slots are copied.
    /// </summary>
    internal void RestoreRings(RingSave? saved) { if (saved != null) { Array.Copy(saved.Slots, ringSlots, 10); EvasionMoves = saved.EvasionMoves; RegenerationMoves = saved.RegenerationMoves; } }

    /// <summary>
    /// Builds the character with starting equipment, then unequips every slot and replaces the
    /// inventory before re-equipping the saved ids. Attributes are assigned directly, skipping the
    /// 3..12 check, in the order Strength, Wisdom, Luck, Agility, Magica, Vitality.
    /// </summary>
    internal static PlayerCharacter RestoreSnapshot(PlayerSave s, LootCatalog catalog)
    {
        var st = new PlayerCharacter(new(3, 3, 3, 3, 3, 3), s.Pose, ProgressionRules.Balanced, CarryingRules.SurfaceEconomy, true);
        st.Attributes = new(s.Attributes[0], s.Attributes[1], s.Attributes[2], s.Attributes[3], s.Attributes[4], s.Attributes[5]);
        st.CharacterLevel = s.Level; st.Experience = s.Experience; st.CurrentHitpoints = s.Hitpoints;
        foreach (EquipmentSlot x in Enum.GetValues<EquipmentSlot>()) st.Equipment.Unequip(x);
        st.Inventory.ReplaceContents(s.Inventory.Select(i => SaveSnapshots.RestoreItem(i, catalog)));
        if (s.Primary != null) st.Equipment.Equip(s.Primary, EquipmentSlot.Primary);
		if (s.Backup != null) st.Equipment.Equip(s.Backup, EquipmentSlot.Backup);
		if (s.Armor != null) st.Equipment.Equip(s.Armor, EquipmentSlot.Body);
		return st;
	}

	/// <summary>Whether the given ring id is currently worn (and active outside a trial).</summary>
	public bool HasSorcererRing(string id) => EquippedRings.Any(r => r.Id == id);

	/// <summary>Bonus maximum magic points from the Fortitude ring.</summary>
	public int RingMagicBonus => HasSorcererRing("ring_sorcerer_fortitude") ? 100 : 0;

	/// <summary>Whether the Luck ring is worn.</summary>
	public bool GreatLuck => HasSorcererRing("ring_sorcerer_luck");

	/// <summary>Whether the Night Sight ring is worn.</summary>
	public bool NightSight => HasSorcererRing("ring_sorcerer_night_sight");

	/// <summary>
	/// Restored from RingSave together with RegenerationMoves.
	/// </summary>
	internal int EvasionMoves { get; set; }

	public CreatureSightSave? CreatureSight { get; internal set; }

	/// <summary>
	/// Does nothing during a trial. The sight is removed when the tick starts at 1 or fewer turns,
	/// and otherwise one turn is taken off.
	/// </summary>
	internal void TickCreatureSight()
	{
		CreatureSightSave? s = CreatureSight;
		if (TrialActive || s == null) return;
		CreatureSight = s.Turns <= 1 ? null : s with { Turns = s.Turns - 1 };
	}

}
