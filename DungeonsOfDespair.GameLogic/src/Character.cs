using System.Numerics;

namespace DungeonsOfDespair.GameLogic;

/// <summary>The six attributes, in the order PlayerSave.Attributes stores them.</summary>
public sealed record CharacterAttributes(int Strength, int Wisdom, int Luck, int Agility, int Magica, int Vitality)
{
    public IReadOnlyList<int> Values => new[] { Strength, Wisdom, Luck, Agility, Magica, Vitality };
    public int Total => Strength + Wisdom + Luck + Agility + Magica + Vitality;
    /// <summary>
    /// 15 + Vitality × 2, as the creation screen's footer says.
    /// </summary>
    public int StartingHitpoints => 15 + Vitality * 2;
}

/// <summary>Rolls attributes (3–12 each) until the player accepts them once.</summary>
public sealed class CharacterCreation
{
    private readonly IRandomSource random;
    public CharacterCreation(IRandomSource random) { this.random = random; Attributes = Roll(); }
    public CharacterAttributes Attributes { get; private set; }
    public bool IsAccepted { get; private set; }
    public void Regenerate() { if (IsAccepted) throw new InvalidOperationException("The character has already been accepted."); Attributes = Roll(); }
    public PlayerCharacter Accept(PlayerState start, ProgressionRules? progression = null, bool startingEquipment = false)
    {
        if (IsAccepted) throw new InvalidOperationException("The character has already been accepted.");
        IsAccepted = true;
        return new PlayerCharacter(Attributes, start, progression, null, startingEquipment);
    }
    private CharacterAttributes Roll() => new(random.NextInclusive(3, 12), random.NextInclusive(3, 12), random.NextInclusive(3, 12), random.NextInclusive(3, 12), random.NextInclusive(3, 12), random.NextInclusive(3, 12));
}

/// <summary>
/// Capacity in grams: base plus Strength × PerPoint, times Agility when agility scales.
/// </summary>
public sealed record CarryingRules(int BaseGrams, int GramsPerPoint, bool AgilityScales)
{
    /// <summary>1000 + Strength × Agility × 100 grams, as the library's capacity entry says.</summary>
    public static CarryingRules SurfaceEconomy { get; } = new(1000, 100, true);
    public BigInteger Capacity(int strength, int agility) => BaseGrams + (BigInteger)strength * (AgilityScales ? agility : 1) * GramsPerPoint;
}

/// <summary>The adventurer identity; legacy characters have no CharacterId.</summary>
public sealed record AdventurerSave(int Version, Guid? CharacterId, bool StartingScrollGranted)
{
    public Guid? HallIdentity { get; init; }
}
