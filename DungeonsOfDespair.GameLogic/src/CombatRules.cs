namespace DungeonsOfDespair.GameLogic;

public sealed record AttackResult(bool Hit, int Damage, bool Critical = false, bool ArmorMitigated = false);

/// <summary>A sound-worthy moment of one exchange; WeaponId is set for swings and breakages.</summary>
public sealed record CombatEvent(CombatEventKind Kind, string? WeaponId);

/// <summary>
/// Rolls for one blow. Weapon damage comes before Strength and defense; Agility improves accuracy
/// and evasion, Luck the critical chance, Vitality and worn armor reduce damage received. A hit
/// always deals at least 1, a miss deals 0.
/// </summary>
public static class CombatRules
{
    public static AttackResult PlayerAttack(PlayerCharacter player, Creature creature, IRandomSource random)
    {
        CharacterAttributes a = player.EffectiveAttributes;
        if (random.NextInclusive(1, 100) > Math.Clamp(70 + a.Agility * 2, 5, 95)) return new(false, 0);
        EquipmentDefinition weapon = player.Equipment.Weapon;
        int damage = Math.Max(1, random.NextInclusive(weapon.MinimumDamage, weapon.MaximumDamage) + a.Strength / 3 - creature.Definition.Defense);
        bool critical = random.NextInclusive(1, 100) <= 5 + a.Luck / 2;
        return new(true, critical ? damage * 2 : damage, critical);
    }

    public static AttackResult CreatureAttack(Creature creature, PlayerCharacter player, IRandomSource random)
    {
        CharacterAttributes a = player.EffectiveAttributes;
        if (random.NextInclusive(1, 100) > Math.Clamp(85 - a.Agility * 2, 5, 95)) return new(false, 0);
        int rolled = random.NextInclusive(creature.Definition.MinimumDamage, creature.Definition.MaximumDamage);
        bool critical = random.NextInclusive(1, 100) <= 5;
        if (critical) rolled *= 2;
        int armor = player.EquipmentEnabled ? player.Equipment.Body?.EffectiveDefense ?? 0 : 0;
        int withoutArmor = Math.Max(1, rolled - a.Vitality / 5 - player.RingDefense - player.SpellDefense);
        int damage = Math.Max(1, withoutArmor - armor);
        // Armor counts as mitigating only when it actually lowered this hit.
        return new(true, damage, critical, damage < withoutArmor);
    }

    /// <summary>Magica raises bolt damage: 4 plus half of effective Magica.</summary>
    public static int MagicBoltDamage(PlayerCharacter player) => 4 + player.EffectiveAttributes.Magica / 2;
}
