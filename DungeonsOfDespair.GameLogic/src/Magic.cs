using System.Collections.ObjectModel;

namespace DungeonsOfDespair.GameLogic;

public enum SpellEffect { Healing, Bolt, Protection, Light, CreatureCall, Ascend, Descend }
public enum SpellTarget { Self, AdjacentAhead }

/// <summary>Duration is the number of actions a timed effect (or Creature Call) lasts; 0 for instant spells.</summary>
public sealed record SpellDefinition(string Id, string Name, SpellEffect Effect, int Cost, int Duration, string Description,
    SpellTarget Target = SpellTarget.Self, int MinimumMagica = 0, int MinimumWisdom = 0);

/// <summary>A timed spell still running, with the actions it has left; saved in MagicSave.Effects.</summary>
public sealed record ActiveSpell(string Id, int Remaining);

/// <summary>
/// Saved with the player. Maximum MP is BasePoints + Magica × PointsPerMagica + Wisdom × PointsPerWisdom;
/// the surface healer restores up to RecoveryPoints MP at LeadPerPoint lead each.
/// </summary>
public sealed record MagicRules(int BasePoints, int PointsPerMagica, int PointsPerWisdom, int RecoveryPoints, int LeadPerPoint)
{
    public int Maximum(CharacterAttributes attributes) => BasePoints + attributes.Magica * PointsPerMagica + attributes.Wisdom * PointsPerWisdom;
    public void Validate()
    {
        if (BasePoints < 1 || PointsPerMagica < 0 || PointsPerWisdom < 0 || RecoveryPoints < 1 || LeadPerPoint < 1)
            throw new ArgumentException("Invalid magic rules.");
    }
}

public static class SpellCatalog
{
    /// <summary>
    /// Enumeration order is the spell panel's hotkey order (1–8), so entries keep this order.
    /// </summary>
    public static IReadOnlyDictionary<string, SpellDefinition> Definitions { get; } = new ReadOnlyDictionary<string, SpellDefinition>(new SpellDefinition[]
    {
        new("minor_healing", "Minor Healing", SpellEffect.Healing, 3, 0, "Restores 5 + Wisdom/3 HP (5–15). Enemies act after casting."),
        new("magic_bolt", "Magic Bolt", SpellEffect.Bolt, 4, 0, "Strikes the living creature directly ahead; damage grows with Magica. Enemies act after casting.", SpellTarget.AdjacentAhead),
        new("stone_skin", "Stone Skin", SpellEffect.Protection, 5, 20, "Adds 2 + Wisdom/12 defense (2–4) for 20 actions."),
        new("illuminate", "Illuminate", SpellEffect.Light, 2, 50, "Lights your surroundings for 50 actions."),
        new("ascension", "Ascension", SpellEffect.Ascend, 8, 0, "Travel one level up to a safe square. No enemy turn."),
        new("descension", "Descension", SpellEffect.Descend, 8, 0, "Travel one level down to a safe square. No enemy turn."),
        new("super_illuminate", "Super Illuminate", SpellEffect.Light, 6, 100, "Brightly lights your surroundings for 100 actions; replaces ordinary Illuminate."),
        new("creature_call", "Creature Call", SpellEffect.CreatureCall, 10, 50, "Known living creatures on this floor pursue you for 50 actions."),
    }.ToDictionary(s => s.Id));
}
