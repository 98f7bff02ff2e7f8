using System.Runtime.CompilerServices;

namespace DungeonsOfDespair.GameLogic;

public enum CardinalDirection { North, East, South, West }
public enum DiscoveredTile { Unknown, Floor, Wall, Unseen = Unknown }
public enum AfflictionKind { Poison, Venom, Disease, Infection }
public enum IvoryBet { UnderSeven, OverSeven, ExactlySeven }
public enum EquipmentSlot { Primary, Backup, Body }
public enum EquipmentKind { Weapon, BodyArmor, Ring }

public enum AttributeGrowth { Fixed, Rotating }

/// <summary>
/// Alerted and Aware name a searching creature, Engaged a pursuing one; the AI only ever sets the first four.
/// </summary>
public enum CreatureAwareness { Idle, Pursuing, Searching, Disengaged, Alerted = Searching, Engaged = Pursuing, Aware = Searching }

public enum CombatEventKind { Attack, Hit, Miss, WeaponBroken, CreatureDied }

public static class DevelopmentBuild
{
    /// <summary>
    /// A const false; code branching on it is compiled out.
    /// </summary>
    public const bool HealthToolsEnabled = false;
}

public enum ConsumableEffect
{
    CompleteHealing, LearnSpell, CastSpell, Ascend, Descend, Renewal,
    CreatureSight, MapRevelation, CurePoison, CureDisease, UniversalCure, RestoreHealth, RestoreMana,
    // KnownSpell (the inventory's word for books) and Healing (the Apothecary's complete-healing
    // scrolls) alias existing values; no catalog item uses None or the five before the aliases.
    None, Teleport, Scry, RemoveCurse, Reveal, CursedReveal, KnownSpell = LearnSpell, Healing = CompleteHealing,
}

public enum InventorySection { All, BooksScrolls, Weapons, Armor, Potions, Rings, Other }
public enum ItemCategory { Currency, Valuable, Equipment, Consumable, TrialPotion }
public enum Denomination { Lead, Copper, Silver, Gold, Platinum }
/// <summary>
/// Values prefixed with Station are separate actions from the plain heal and magic actions. The last
/// line holds the front end's names for existing values.
/// </summary>
public enum EconomyAction
{
    Buy, Sell, Exchange, HealPartial, HealFull, RecoverMagic,
    StationHealPartial, StationHealFull, Repair, SellBook,
    StationMagicPartial, StationMagicFull, StationConsolidate,
    StationCureOne, StationCureAll,
    RestoreElectrical, RestoreStructural, RestoreRehabilitation, RestoreAbyss, SellGem,
    Heal = HealPartial, StationHeal = StationHealPartial, StationMagic = StationMagicPartial, Cure = StationCureOne,
    CureAll = StationCureAll, Consolidate = StationConsolidate, SellItem = Sell, SellBooks = SellBook,
}

/// <summary>
/// Both bounds are inclusive, so NextInclusive(1, 6) can return 1 through 6.
/// </summary>
public interface IRandomSource { int NextInclusive(int minimum, int maximum); }

public interface ILootGenerator { IReadOnlyList<LootStack> Generate(string creatureId, int floor, int luck); }
public interface IEquipmentLootGenerator { IReadOnlyList<EquipmentInstance> Generate(string creatureId, int floor, string sourceId); }
/// <summary>
/// Picks which of the given creatures respond to an event, based on the map and the player.
/// </summary>
public interface IRetaliationPolicy { IEnumerable<Creature> Eligible(DungeonMap map, PlayerCharacter player, IReadOnlyList<Creature> creatures); }
