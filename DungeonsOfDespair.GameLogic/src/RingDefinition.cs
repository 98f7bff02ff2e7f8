using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DungeonsOfDespair.GameLogic;

/// <summary>Authored rings; purchase ability is controlled solely by PurchasePrice and ResalePercent.</summary>
public sealed record RingDefinition(string Id, string Name, string Description, int WeightGrams, int Regeneration,
    int Strength, int Wisdom, int Magica, int Defense, int MinimumLootFloor, bool OrdinaryLootEnabled,
    int PurchasePrice = 0, int ResalePercent = 0);

/// <summary>Loads rings.json.</summary>
public static class RingCatalog
{
    /// <summary>
    /// Built once, when Definitions is first read; an invalid ring throws from this static
    /// initialization, so the catalog can never hold unchecked authored entries.
    /// </summary>
    private static IReadOnlyDictionary<string, RingDefinition> Load()
    {
        // Only these authored rings pass the checks below; each stat must lie in 0..10 and the
        // loot floor must be at least 11.
        RingDefinition[] rings = ConsumableCatalog.Read<RingDefinition[]>("rings.json");
        // Any purchasable or resalable ring other than ring_strength fails, so selling another
        // ring needs this rule changed too.
        foreach (RingDefinition d in rings)
            if (string.IsNullOrWhiteSpace(d.Id) || string.IsNullOrWhiteSpace(d.Name) || string.IsNullOrWhiteSpace(d.Description)
                || d.WeightGrams <= 0 || new[] { d.Regeneration, d.Strength, d.Wisdom, d.Magica, d.Defense }.Any(n => n is < 0 or > 10)
                || d.MinimumLootFloor < 11 || d.PurchasePrice < 0 || d.ResalePercent is < 0 or > 100
                || (d.Id != "ring_strength" && (d.PurchasePrice != 0 || d.ResalePercent != 0)))
                throw new ArgumentException("Invalid or prematurely enabled ring definition.");
        // Authored rings then the spellblade rings: unique, and only ring_strength may be purchasable.
        return new ReadOnlyDictionary<string, RingDefinition>(
            rings.Concat(SorcererRings.Definitions).ToDictionary(r => r.Id));
    }

    /// <summary>Authored rings then the spellblade rings: unique, and only ring_strength may be purchasable.</summary>
    public static IReadOnlyDictionary<string, RingDefinition> Definitions { get; } = Load();
}

/// <summary>Ring occupancy by slot; evasion and regeneration persist as remaining move counts.</summary>
public sealed record RingSave(int Version, string[] Slots)
{
    /// <summary>
    /// Remaining moves rather than timestamps, so effects resume exactly after loading.
    /// </summary>
    public int EvasionMoves { get; init; }

    public int RegenerationMoves { get; init; }
}
