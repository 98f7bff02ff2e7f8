using System.Text.Json.Serialization;

namespace DungeonsOfDespair.GameLogic;

/// <summary>An ailment persists on the hero across encounters until it lapses or a
/// consumable is spent upon it.</summary>
public sealed record AfflictionState(AfflictionKind Kind, int Remaining, int Elapsed, int Tier)
{
    [JsonIgnore]
    public int Severity => Tier + (Kind is AfflictionKind.Disease or AfflictionKind.Infection ? Math.Min(2, Elapsed / 8) : 0);
    [JsonIgnore]
    public string Description => $"{Kind.ToString().ToUpperInvariant()} · {Remaining} actions remaining · {Severity} HP every 4 actions" + (Kind == AfflictionKind.Venom ? $" · Agility −{Tier}" : Kind == AfflictionKind.Disease ? $" · Strength −{Tier}" : "");
}

/// <summary>The versioned persisted list of active ailments.</summary>
public sealed record AfflictionsSave(int Version, AfflictionState[] Conditions);

/// <summary>Tiers, durations and chances of ailments by floor, and which consumables cure them.</summary>
public static class AfflictionRules
{
    /// <summary>
    /// Tier rises every 25 floors and is clamped to 1–3: floors 1–25 give 1, 26–50 give 2, 51 and
    /// deeper give 3, and floor 0 or below stays at 1.
    /// </summary>
    public static int Tier(int floor) => 1 + Math.Clamp((floor - 1) / 25, 0, 2);
    /// <summary>
    /// Tier 1 lasts 16 actions, tier 3 lasts 24.
    /// </summary>
    public static int Duration(int tier) => 12 + 4 * tier;
    /// <summary>
    /// The percentage chance follows tier: 16 on shallow floors and 24 at tier 3.
    /// </summary>
    public static int Chance(int floor) => 12 + 4 * Tier(floor);

    public static AfflictionKind[] Eligible(string creature) => creature switch
    {
        "cave_spider" or "abyssal_serpent" => [AfflictionKind.Venom],
        "undead_brute" or "rotting_colossus" => [AfflictionKind.Disease],
        "plague_revenant" => [AfflictionKind.Poison, AfflictionKind.Disease],
        "acid_lizardman" or "slime_crawler" => [AfflictionKind.Infection],
        "fungal_colossus" => [AfflictionKind.Venom],
        _ => [],
    };

    /// <summary>A roll from 1 to 100 within the floor's chance picks one of the creature's
    /// ailments. A roll past that chance, or a creature that carries none, yields nothing.</summary>
    public static AfflictionKind? Roll(string creature, int floor, int roll)
    {
        var kinds = Eligible(creature);
        // Rolls outside 1–100 yield nothing. Within the chance, the roll cycles through the
        // creature's ailments, so for plague_revenant odd rolls pick poison and even rolls pick
        // disease.
        return roll >= 1 && roll <= 100 && roll <= Chance(floor) && kinds.Length > 0
            ? kinds[(roll - 1) % kinds.Length]
            : null;
    }

    public static bool IsCure(ConsumableEffect effect) => effect is ConsumableEffect.CurePoison or ConsumableEffect.CureDisease or ConsumableEffect.UniversalCure;
    /// <summary>
    /// The universal cure treats every ailment; the poison cure covers venom and poison, and the
    /// disease cure covers disease and infection.
    /// </summary>
    public static bool Treats(ConsumableEffect effect, AfflictionKind kind) => effect == ConsumableEffect.UniversalCure || (effect == ConsumableEffect.CurePoison && kind is AfflictionKind.Venom or AfflictionKind.Poison) || (effect == ConsumableEffect.CureDisease && kind is AfflictionKind.Disease or AfflictionKind.Infection);
}
