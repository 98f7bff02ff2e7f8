/*
 * Defines the Level 34 bazaar floor and its links, shops and price list. The floor is a walled
 * 19-by-15 grid whose open interior holds six 3-wide, 2-tall wall blocks. It has arrival and
 * return placements and two ladder connections to Level 33. It also has six shop interaction
 * points, each with an id that starts with "ivory-"; Service strips that prefix. Prices is built
 * once, when the type initialises, from the consumable and equipment catalogs.
 */
using System.Collections.ObjectModel;
using System.Numerics;

namespace DungeonsOfDespair.GameLogic;

public static class IvoryBazaar
{
    /// <summary>
    /// Both properties are expression-bodied, so each read builds a new PlayerState. The return
    /// position lies outside this grid because "sanctuary-exit" places it on Level 33.
    /// </summary>
    public static PlayerState Arrival => new(new GridPosition(9, 13), CardinalDirection.North);
    public static PlayerState SanctuaryReturn => new(new GridPosition(113, 23), CardinalDirection.West);
    /// <summary>
    /// Each call returns a new array, so a caller can change its copy without affecting later
    /// callers.
    /// </summary>
    public static string[] Rows() => ["###################", "#.................#", "#..###..###..###..#",
        "#..###..###..###..#", "#.................#", "#.................#", "#.................#", "#.................#",
        "#..###..###..###..#", "#..###..###..###..#", "#.................#", "#.................#", "#.................#",
        "#.................#", "###################"];
    /// <summary>
    /// The first two entries pair up. The Level 33 ladder sits at the return spot and leads to
    /// Arrival. The Level 34 ladder sits at Arrival and leads back to the return spot. The third
    /// entry passes no target level or player state.
    /// </summary>
    public static IEnumerable<WorldInteraction> Connections => new[]
    {
        new WorldInteraction("sanctuary-exit", 33, SanctuaryReturn.Position, "Ladder to the Ivory Bazaar · Level 34",
            "Requires victory in all nine Wizard Knight encounters; no weapon purchase required.", 34, Arrival),
        new WorldInteraction("ivory-up", 34, Arrival.Position, "Return to the Golden Sanctuary · Level 33", "E · climb", 33, SanctuaryReturn),
        new WorldInteraction("ivory-future", 34, new GridPosition(17, 1), "Future depths · unavailable", "Level 35 and deeper are not implemented. There is no passage yet.")
    };
    /// <summary>
    /// Unlike Connections, this list is built once and shared by every caller. Every entry is on
    /// Level 34.
    /// </summary>
    public static IReadOnlyList<WorldInteraction> Shops { get; } =
    [
        new WorldInteraction("ivory-smith", 34, new GridPosition(4, 3), "Ivory Armory", "Premium titanium, jade, diamond and obsidian equipment. No milestone exclusives."),
        new WorldInteraction("ivory-library", 34, new GridPosition(9, 3), "Archmage's Library", "Travel, discovery and protection magic for seasoned adventurers. Existing spell effects only."),
        new WorldInteraction("ivory-healer", 34, new GridPosition(14, 3), "Apothecary", "Complete-healing scrolls, Cure Poison, Cure Disease, Universal Cure and healing services."),
        new WorldInteraction("ivory-exchange", 34, new GridPosition(4, 9), "Currency Exchange", "Exact physical-coin exchange at the established rates. No fees."),
        new WorldInteraction("ivory-guild", 34, new GridPosition(9, 9), "Adventurer's Guild",
            "The Forgotten Kingdom · Levels 35–45.\n\n" +
            "Undead Brute (35+): heavy melee, high HP and defense.\n\n" +
            "Acid Lizardman (38+): one in four successful melee hits corrodes ordinary equipped weapon and armor by up to 3 durability each; indestructible gear is immune.\n\n" +
            "Ancient Dragon (41+): fire up to four squares with clear sight, every third turn; normal accuracy and defenses, capped at 18 HP.\n\n" +
            "Phase Wraith (44+): crosses single-cell interior walls into free walkable squares during pursuit. Cannot attack through walls; loses pursuit beyond ten unseen squares.\n\n" +
            "Forsaken Depths · Levels 46–65: Plague Revenants cause Poison or Disease; Fungal Colossi cause Poison; Abyssal Serpents cause Venom. Temporary afflictions tick on completed actions and cannot kill alone. Cure potions are sold at the Apothecary. Serpents track unseen prey up to 14 squares but never move twice. Infernal Sentinels have high defense. Dread Liches cast every third turn within five squares and clear sight, capped at 20 damage. Rare Behemoths have immense HP. Dragons and Phase Wraiths retain their abilities. The final original guardian on Level 60 carries a Great Strength ring; Renewal cannot repeat this reward.\n\n" +
            "Lower Abyss · Levels 68–82: Rotting Colossus (72+) has immense HP and occasional Disease. Infernal Drake (76+) breathes fire every third turn within five clear-sight squares, capped at 22 damage. Shadow Wraith (80+) uses safe single-wall phasing, cannot attack through walls and disengages beyond ten unseen squares. New nether equipment is durable and repairable, never indestructible.\n\n" +
            "Final Depths · Levels 83–98: returning Abyss creatures grow gradually. Rare Abyssal Guardians (88+) have immense HP and armor but one ordinary melee action. Void Archons (93+) cast every fourth turn within six clear-sight squares, capped at 26 damage after defenses. At most two Guardians and one Archon inhabit a floor. Final equipment is repairable. Level 98 is terminal; exclusive Sorcerer rings never drop."),
        new WorldInteraction("ivory-games", 34, new GridPosition(14, 9), "Hall of Games", "Optional Ivory Dice: two six-sided dice, earned fictional coins only. Review odds and total payout before confirming.")
    ];
    /// <summary>
    /// For example, "ivory-smith" becomes "smith", because "ivory-" is six characters long. The
    /// comparison is ordinal, so "Ivory-smith" is returned unchanged.
    /// </summary>
    public static string Service(string id) => id.StartsWith("ivory-", StringComparison.Ordinal) ? id[6..] : id;

    /// <summary>
    /// Either test is enough: an effect in the five listed effects, or a SpellId in the five listed
    /// ids.
    /// </summary>
    public static bool LibraryStock(ConsumableDefinition item) => item.Effect is ConsumableEffect.Teleport or
        ConsumableEffect.Scry or ConsumableEffect.RemoveCurse or ConsumableEffect.Reveal or ConsumableEffect.CursedReveal ||
        item.SpellId is "ascension" or "descension" or "stone_skin" or "illuminate" or "super_illuminate";
    private static IReadOnlyDictionary<string, BigInteger> BuildPrices()
    {
        // This selects library stock, healing items and potions at their catalog purchase price,
        // keyed by item id. ToDictionary throws if two selected consumables share an id.
        var prices = ConsumableCatalog.Definitions.Values
            .Where(c => LibraryStock(c) || c.Effect == ConsumableEffect.Healing || SurvivalSupplies.IsPotion(c))
            .ToDictionary(c => c.Item.Id, c => (BigInteger)c.PurchasePrice);
        // The equipment qualifies only when all four hold: it is ordinarily acquirable, it is not
        // indestructible, it is not a ring, and either its minimum floor is 16 to 32 inclusive or
        // its id starts with "obsidian_". Its price is twice ValueLead, so a ValueLead of 150
        // gives 300. Indexer assignment overwrites any consumable entry with the same id instead
        // of throwing.
        foreach (var equipment in EquipmentCatalog.Definitions.Values.Where(e => e.OrdinaryAcquisition &&
            !e.Indestructible && e.Kind != EquipmentKind.Ring && (e.MinimumFloor is >= 16 and <= 32 ||
            e.Id.StartsWith("obsidian_"))))
            prices[equipment.Id] = (BigInteger)equipment.ValueLead * 2;
        return new ReadOnlyDictionary<string, BigInteger>(prices);
    }
    public static IReadOnlyDictionary<string, BigInteger> Prices { get; } = BuildPrices();
}
