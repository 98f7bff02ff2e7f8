/*
 * Builds the fixed table of consumables, keyed by item id: hand-written scrolls, spell books,
 * whatever SurvivalSupplies.Potions returns, and the cure potions. Build runs once, when the
 * static Definitions property is first initialised. It reads SpellCatalog.Definitions for book
 * names, so every spell a book names must be there by then. Read is a separate generic loader for
 * the library's embedded JSON resources, and every call shares one set of serializer options.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DungeonsOfDespair.GameLogic;

/// <summary>SpellId names the spell a book teaches or a scroll casts; Amount caps restoration; DurationTurns is Creature Sight's length.</summary>
public sealed record ConsumableDefinition(LootDefinition Item, ConsumableEffect Effect, int PurchasePrice,
    string Description, string? SpellId = null, int DurationTurns = 0, int Amount = 0);

/// <summary>Outcome of a consumable use; CastResult plus the spell whose feedback to play.</summary>
public sealed record ConsumableUseResult(bool Success, string Message, IReadOnlyList<string> Messages)
{
    public bool Transported { get; init; }
    public string? SpellId { get; init; }
}

public static class ConsumableCatalog
{
    /// <summary>
    /// Created once and reused by every Read call.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>Hand-authored scrolls and books, then the survival potions and cures.</summary>
    public static IReadOnlyDictionary<string, ConsumableDefinition> Definitions { get; } = Build();

    private static IReadOnlyDictionary<string, ConsumableDefinition> Build()
    {
        // Every scroll shares the Consumable category, Uncommon rarity and the BooksScrolls
        // section, and price goes both into the loot entry and into PurchasePrice; Amount stays 0.
        ConsumableDefinition Scroll(string id, string name, ConsumableEffect effect, int price, string description, string? spell = null, int turns = 0) =>
            new(new LootDefinition(id, name, ItemCategory.Consumable, 50, price, LootRarity.Uncommon, 1, 99, null, InventorySection.BooksScrolls), effect, price, description, spell, turns);
        // The id is "book_" plus the spell id, so Book("magic_bolt", 60) becomes
        // "book_magic_bolt". A spell missing from SpellCatalog makes the indexer throw during
        // Build.
        ConsumableDefinition Book(string spell, int price) =>
            new(new LootDefinition("book_" + spell, "Book of " + SpellCatalog.Definitions[spell].Name, ItemCategory.Consumable, 500, price, LootRarity.Rare, 1, 99, null, InventorySection.BooksScrolls),
                ConsumableEffect.LearnSpell, price, $"Teaches {SpellCatalog.Definitions[spell].Name} permanently. Reusable: reading keeps the book and spends no MP or turn.", spell);
        // The description is built from treats, so "Disease" reads "Cures Disease. Consumed only
        // when…". Cures go in the Potions section and carry no SpellId.
        ConsumableDefinition Cure(string id, string name, ConsumableEffect effect, int price, string treats) =>
            new(new LootDefinition(id, name, ItemCategory.Consumable, 100, price, LootRarity.Uncommon, 1, 99, null, InventorySection.Potions), effect, price,
                $"Cures {treats}. Consumed only when an affliction it treats is active; enemies act after use.");
        // Order here does not affect lookups; the spread places the survival potions between the
        // books and the cures.
        ConsumableDefinition[] all =
        [
            Scroll("scroll_complete_healing", "Scroll of Complete Healing", ConsumableEffect.CompleteHealing, 40, "Restores HP to full. Not consumed at full HP; enemies act after use."),
            Scroll("scroll_ascension", "Scroll of Ascension", ConsumableEffect.Ascend, 10, "Travel one level up to a safe square. Consumed only on success; no MP, enemy turn or movement regeneration."),
            Scroll("scroll_descension", "Scroll of Descension", ConsumableEffect.Descend, 10, "Travel one level down to a safe square. Consumed only on success; no MP, enemy turn or movement regeneration."),
            Scroll("scroll_renewal", "Scroll of Renewal", ConsumableEffect.Renewal, 100, "Returns this floor's defeated original creatures to their spawn squares. Renewed defeats grant normal XP and at most 20 lead coins, never equipment."),
            Scroll("scroll_creature_sight", "Scroll of Creature Sight", ConsumableEffect.CreatureSight, 60, "Shows creatures on explored terrain of this level for 50 turns. No terrain revealed.", null, 50),
            Scroll("scroll_map_revelation", "Scroll of Map Revelation", ConsumableEffect.MapRevelation, 80, "Reveals this floor's layout. No MP or turn spent."),
            Scroll("scroll_magic_bolt", "Scroll of Magic Bolt", ConsumableEffect.CastSpell, 15, "Casts Magic Bolt at the creature directly ahead without knowledge or MP; enemies act after use.", "magic_bolt"),
            Book("magic_bolt", 60),
            Book("stone_skin", 80),
            Book("illuminate", 40),
            Book("ascension", 150),
            Book("descension", 150),
            Book("super_illuminate", 600),
            Book("creature_call", 2000),
            .. SurvivalSupplies.Potions(),
            Cure("potion_cure_poison", "Cure Poison Potion", ConsumableEffect.CurePoison, 30, "Poison and Venom"),
            Cure("potion_cure_disease", "Cure Disease Potion", ConsumableEffect.CureDisease, 50, "Disease"),
            Cure("potion_universal_cure", "Universal Cure Potion", ConsumableEffect.UniversalCure, 120, "every affliction"),
        ];
        // ToDictionary throws on a repeated id, including one coming from SurvivalSupplies, so a
        // clash fails the whole type's initialisation. The read-only wrapper keeps callers from
        // adding entries.
        return new ReadOnlyDictionary<string, ConsumableDefinition>(all.ToDictionary(c => c.Item.Id));
    }

    /// <summary>
    /// Reads the embedded JSON resource of the logic library named by its file name (Data/*.json,
    /// e.g. "rings.json"). Options: property names are matched case-insensitively (PascalCase or
    /// camelCase both work) and enums are read as their names (JsonStringEnumConverter); positional
    /// records bind through their constructor parameters.
    /// </summary>
    public static T Read<T>(string resource)
    {
        // A name that matches no manifest resource returns null, which is turned into an
        // InvalidOperationException; the using releases the stream once reading ends.
        using var stream = typeof(ConsumableCatalog).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException($"Missing embedded resource {resource}.");
        // Only a document that is the JSON literal null gives null here; malformed JSON throws
        // JsonException from Deserialize instead.
        return JsonSerializer.Deserialize<T>(stream, Json) ?? throw new InvalidOperationException($"Empty resource {resource}.");
    }

}
