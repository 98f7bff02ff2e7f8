/*
 * Holds per-level growth settings and applies them to a six-value attribute set when a character
 * reaches a new level. It also computes the triangular experience threshold for each level.
 */
namespace DungeonsOfDespair.GameLogic;

public sealed class ProgressionRules
{
    public int BaseExperience { get; }
    public int StrengthPerLevel { get; }
    public int VitalityPerLevel { get; }
    public AttributeGrowth Growth { get; }
    public int LowerAttributeInterval { get; }
    public int HitpointsPerLevel { get; }

    public ProgressionRules(int baseExperience = 20, int strengthPerLevel = 1, int vitalityPerLevel = 1, AttributeGrowth growth = AttributeGrowth.Fixed, int lowerAttributeInterval = 0, int hitpointsPerLevel = 0)
    {
        if (baseExperience < 1 || strengthPerLevel < 0 || vitalityPerLevel < 0 || lowerAttributeInterval < 0 || hitpointsPerLevel < 0 || !Enum.IsDefined(growth)) throw new ArgumentOutOfRangeException(nameof(baseExperience));
        BaseExperience = baseExperience; StrengthPerLevel = strengthPerLevel; VitalityPerLevel = vitalityPerLevel; Growth = growth; LowerAttributeInterval = lowerAttributeInterval; HitpointsPerLevel = hitpointsPerLevel;
    }

    public CharacterAttributes Grow(CharacterAttributes attributes, int newLevel)
    {
        // Growth starts at level 2, which also anchors the rotation index.
        if (newLevel < 2) throw new ArgumentOutOfRangeException(nameof(newLevel));
        var values = attributes.Values.ToArray();
        // Index 0 and index 5 grow by the configured amounts.
        if (Growth == AttributeGrowth.Fixed) { values[0] += StrengthPerLevel; values[5] += VitalityPerLevel; }
        else { var order = new[] { 0, 5, 3, 1, 4, 2 }; values[order[(newLevel - 2) % order.Length]]++; }
        // Every LowerAttributeInterval-th level, the smallest value after the main growth gains
        // one point. Ties go to the first index.
        if (LowerAttributeInterval > 0 && newLevel % LowerAttributeInterval == 0) { int index = Array.IndexOf(values, values.Min()); values[index]++; }
        return new(values[0], values[1], values[2], values[3], values[4], values[5]);
    }

    /// <summary>
    /// Rotating growth, with the lowest attribute boosted every 4th level.
    /// </summary>
    public static ProgressionRules Balanced { get; } = new(20, 0, 0, AttributeGrowth.Rotating, 4, 1);
    /// <summary>
    /// Base times n(n+1)/2. With base 20, level 3 needs 120. The long cast keeps large levels from
    /// overflowing int.
    /// </summary>
    public long NextLevelThreshold(int currentLevel) => (long)BaseExperience * currentLevel * (currentLevel + 1) / 2;
}
