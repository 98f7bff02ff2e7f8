/*
 * Tracks owned weapons, armor and rings as instances with durability, equips them into slots, and
 * generates combat equipment drops. EquipmentLoadout stores only ids and resolves each one through
 * the shared inventory's stacks on every read. After an attack, WearAfterAttack wears the primary
 * weapon and, when it breaks, clears the primary slot and promotes the backup. Reward generation
 * tries floor-band handlers first, then mineral, rare ring and titanium rolls, then
 * creature-specific drops, all drawing from one random stream.
 */
namespace DungeonsOfDespair.GameLogic;

/// <summary>A unique owned instance from an expanded catalog weapon or three-piece armor set.</summary>
public sealed class EquipmentInstance
{
    public string InstanceId { get; }
    public EquipmentDefinition Definition { get; }
    public int Durability { get; private set; }
    /// <summary>
    /// Rings never count as broken; every other kind is broken exactly at zero durability.
    /// </summary>
    public bool IsBroken => Definition.Kind != EquipmentKind.Ring && Durability == 0;

    /// <summary>
    /// Integer form of rounding max/5 upward: max 20 gives 24/5 = 4, max 21 gives 25/5 = 5.
    /// </summary>
    public int LowThreshold => (Definition.MaximumDurability + 4) / 5;

    /// <summary>
    /// With max 20, durability 4 is low and 5 is not; indestructible, broken and ring items are
    /// never low.
    /// </summary>
    public bool IsLow => !Definition.Indestructible && !IsBroken && Definition.Kind != EquipmentKind.Ring && Durability <= LowThreshold;

    public EquipmentInstance(string instanceId, EquipmentDefinition definition, int? durability = null)
    {
        definition.Validate();
        // Blank ids and the "fists" definition are rejected because fists are the loadout's
        // empty-hand fallback, not an owned item.
        if (string.IsNullOrWhiteSpace(instanceId) || definition.Id == "fists") throw new ArgumentException("Fists are not an inventory instance.");
        InstanceId = instanceId;
        Definition = definition;
        Durability = durability ?? definition.MaximumDurability;
        // An explicit durability must lie in 0..max, and indestructible items must start full.
        if (Durability is < 0 || Durability > definition.MaximumDurability || (definition.Indestructible && Durability != definition.MaximumDurability)) throw new ArgumentOutOfRangeException(nameof(durability));
    }

    /// <summary>
    /// Only non-indestructible weapons lose durability here, one point per call, stopping at zero;
    /// armor wears through WearArmor.
    /// </summary>
    internal void Wear() { if (!Definition.Indestructible && Definition.Kind == EquipmentKind.Weapon && Durability > 0) Durability--; }
    public int EffectiveDefense => IsBroken ? 0 : Definition.Defense;
    /// <summary>
    /// Negative amounts clamp to zero so armor wear can never raise durability; durability 3 hit
    /// for 5 ends at 0.
    /// </summary>
    internal void WearArmor(int amount) { if (!Definition.Indestructible && Definition.Kind == EquipmentKind.BodyArmor) Durability = Math.Max(0, Durability - Math.Max(0, amount)); }
    internal void Repair() => Durability = Definition.MaximumDurability;
    /// <summary>
    /// The loot definition's id is the instance id, so each instance forms its own stack and
    /// EquipmentLoadout.Find can locate it by that id.
    /// </summary>
    public LootStack AsLoot() => new(new LootDefinition(InstanceId, Definition.Name, ItemCategory.Equipment, Definition.WeightGrams, Definition.ValueLead, Definition.Rarity, Definition.MinimumFloor, 99), 1, this);
    /// <summary>
    /// Chooses one of four texts in order: indestructible, ring (looked up in RingCatalog by
    /// definition id), any non-weapon such as armor, then weapon.
    /// </summary>
    public string Description => Definition.Indestructible ? $"{Definition.Name} [{InstanceId}] · damage {Definition.MinimumDamage}–{Definition.MaximumDamage} · {Definition.WeightGrams} g\nIndestructible · no repair required · cannot be resold" : Definition.Kind == EquipmentKind.Ring ? $"{Definition.Name} [{InstanceId}] · {Definition.WeightGrams} g\n{RingCatalog.Definitions[Definition.Id].Description} No durability loss. {(Definition.Id == "ring_strength" ? "Traded at the surface smith." : "Not traded.")}" : Definition.Kind != EquipmentKind.Weapon ? $"{Definition.Name} [{InstanceId}]\nDefense {EffectiveDefense} · {Definition.WeightGrams} g · Durability {Durability}/{Definition.MaximumDurability} · {(IsBroken ? "BROKEN — no protection" : IsLow ? "Badly damaged — repair at smith" : "Repairable at smith")}\n{Definition.MagicalProperties}" : $"{Definition.Name} [{InstanceId}] · damage {Definition.MinimumDamage}–{Definition.MaximumDamage}\n{(IsBroken ? "BROKEN — unusable" : $"Durability {Durability}/{Definition.MaximumDurability}")} · {Definition.WeightGrams} g · Repairable at smith\n{Definition.MagicalProperties}";
}

/// <summary>Weapon and body slots; equipment remains in inventory and still adds weight when not worn.</summary>
public sealed class EquipmentLoadout
{
    /// <summary>
    /// Slots hold ids only; an id whose stack is no longer in the inventory resolves to null.
    /// </summary>
    private readonly Inventory inventory;
    public EquipmentLoadout(Inventory inventory) => this.inventory = inventory;
    public string? PrimaryId { get; private set; }
    public string? BackupId { get; private set; }
    public string? BodyId { get; private set; }
    private EquipmentInstance? Find(string? id) => id == null ? null : inventory.Stacks.FirstOrDefault(s => s.Definition.Id == id)?.Equipment;
    public EquipmentInstance? Primary => Find(PrimaryId);
    public EquipmentInstance? Backup => Find(BackupId);
    public EquipmentInstance? Body => Find(BodyId);
    /// <summary>
    /// With no resolvable primary, attacks use the fists definition.
    /// </summary>
    public EquipmentDefinition Weapon => Primary?.Definition ?? EquipmentCatalog.Fists;
    public bool Equip(string id, EquipmentSlot slot)
    {
        // Missing ids, rings, broken weapons and undefined slot values are refused; broken armor
        // can still be worn.
        if (Find(id) is not { } item || item.Definition.Kind == EquipmentKind.Ring || (item.IsBroken && item.Definition.Kind == EquipmentKind.Weapon) || !Enum.IsDefined(slot)) return false;
        // Body armor fits only the body slot, and the body slot accepts only body armor.
        if ((slot == EquipmentSlot.Body) != (item.Definition.Kind == EquipmentKind.BodyArmor)) return false;
        // Putting the backup weapon into primary empties backup, while the backup slot refuses the
        // current primary, so one weapon never fills both.
        if (slot == EquipmentSlot.Body) BodyId = id;
        else if (slot == EquipmentSlot.Primary) { if (BackupId == id) BackupId = null; PrimaryId = id; }
        else { if (PrimaryId == id) return false; BackupId = id; }
        return true;
    }
    /// <summary>
    /// An undefined slot throws here, whereas Equip returns false for one.
    /// </summary>
    public void Unequip(EquipmentSlot slot) { if (slot == EquipmentSlot.Primary) PrimaryId = null; else if (slot == EquipmentSlot.Backup) BackupId = null; else if (slot == EquipmentSlot.Body) BodyId = null; else throw new ArgumentOutOfRangeException(nameof(slot)); }
    public bool Switch()
    {
        // Needs a resolvable, unbroken backup; with primary empty and backup holding an axe, the
        // swap leaves the axe in primary and backup empty.
        if (Backup is not { IsBroken: false }) return false;
        (PrimaryId, BackupId) = (BackupId, PrimaryId);
        return true;
    }
    /// <summary>
    /// Clears every slot holding the id, since one body item and one weapon per slot may share it.
    /// </summary>
    internal void Remove(string id)
    {
        if (PrimaryId == id) PrimaryId = null;
        if (BackupId == id) BackupId = null;
        if (BodyId == id) BodyId = null;
    }
    internal string? WearAfterAttack()
    {
        if (Primary is not { } item) return null;
        item.Wear();
        if (!item.IsBroken) return item.IsLow ? $"Low durability: {item.Definition.Name} {item.Durability}/{item.Definition.MaximumDurability}." : null;
        // Primary is cleared before Switch so a failed switch leaves fists, and the message then
        // names fists.
        PrimaryId = null;
        Switch();
        return $"{item.Definition.Name} broke! Switched to {Weapon.Name}. Broken equipment still weighs {item.Definition.WeightGrams} g.";
    }
}

/// <summary>Caller-provided deterministic equipment generation for combat rewards.</summary>
public sealed class IntroductoryEquipmentLoot : IEquipmentLootGenerator
{
    /// <summary>
    /// Every roll below draws from this one stream, so the order of checks decides which values
    /// later rewards receive.
    /// </summary>
    private readonly IRandomSource random;
    public IntroductoryEquipmentLoot(IRandomSource random) => this.random = random;
    /// <summary>
    /// Saving is possible only for a SeededRandom stream; any other source throws.
    /// </summary>
    internal uint SavedRandom => random is SeededRandom seeded ? seeded.State : throw new InvalidOperationException("Unsupported equipment stream for saving.");
    public IReadOnlyList<EquipmentInstance> Generate(string creatureId, int floor, string sourceId) => Generate(creatureId, floor, sourceId, false);
    public IReadOnlyList<EquipmentInstance> Generate(string creatureId, int floor, string sourceId, bool boosted)
    {
        // Bands are tested top down; floors 66–67 and above 98 skip the first three handlers, and
        // stone golems skip the 46–65 handler.
        if (floor is >= 83 and <= 98) return FinalDepths.EquipmentReward(random, creatureId, floor, sourceId, boosted);
        if (floor is >= 68 and <= 82) return LowerAbyss.EquipmentReward(random, creatureId, floor, sourceId, boosted);
        if (floor is >= 46 and <= 65 && creatureId != "stone_golem") return ForsakenDepths.EquipmentReward(random, creatureId, floor, sourceId, boosted);
        if (floor is >= 35 && ForgottenKingdom.Species(creatureId)) return ForgottenKingdom.EquipmentReward(random, creatureId, floor, sourceId, boosted);
        // The first of these three rolls to produce an item wins and the rest are not rolled.
        if (MineralRewards.Roll(random, creatureId, floor, sourceId, boosted) is { } mineral) return [mineral];
        if (RareRingRewards.Roll(random, creatureId, floor, sourceId, boosted: boosted) is { } rareRing) return [rareRing];
        if (DeepRewards.Titanium(random, creatureId, floor, sourceId, boosted) is { } titanium) return [titanium];
        if (creatureId is "skeleton_warrior" or "cave_troll")
        {
            // Floors below 6 return nothing without drawing; otherwise a RewardRoll result of 0 is
            // the drop case.
            if (floor < 6 || SorcererRings.RewardRoll(random, 100, [creatureId == "cave_troll" ? 5 : 8], boosted) != 0) return Array.Empty<EquipmentInstance>();
            // Candidates are ordinary items first available on floors 3 to 15 and no deeper than
            // the current floor, excluding rings, fists and leather armor, so armor can also drop.
            EquipmentDefinition[] weapons = EquipmentCatalog.Definitions.Values.Where(d => d.OrdinaryAcquisition && d.MinimumFloor < 16 && d.Kind != EquipmentKind.Ring && d.MinimumFloor >= 3 && d.MinimumFloor <= floor && d.Id != "fists" && d.Id != "leather_armor").ToArray();
            if (creatureId == "cave_troll") weapons = weapons.Where(d => d.MinimumFloor >= 6).ToArray();
            if (weapons.Length == 0) return Array.Empty<EquipmentInstance>();
            EquipmentDefinition weapon = weapons[random.NextInclusive(0, weapons.Length - 1)];
            // Weapons arrive worn, between a quarter and three quarters of max (at least 1): max
            // 40 gives 10..30; armor arrives full.
            int durability = weapon.Kind == EquipmentKind.Weapon ? random.NextInclusive(Math.Max(1, weapon.MaximumDurability / 4), Math.Max(1, weapon.MaximumDurability * 3 / 4)) : weapon.MaximumDurability;
            return [new EquipmentInstance($"{sourceId}-weapon", weapon, durability)];
        }
        // For goblins from floor 2, a zero roll drops a club or a dagger with durability 4 to 9.
        if (creatureId is "goblin" or "skeleton_warrior" && floor >= (creatureId == "skeleton_warrior" ? 6 : 2) && SorcererRings.RewardRoll(random, 100, [8], boosted) == 0)
        {
            EquipmentDefinition weapon = random.NextInclusive(0, 1) == 0 ? EquipmentCatalog.Definitions["wooden_club"] : EquipmentCatalog.Definitions["rusty_dagger"];
            return [new EquipmentInstance($"{sourceId}-weapon", weapon, random.NextInclusive(4, 9))];
        }
        return Array.Empty<EquipmentInstance>();
    }
}
