/*
 * Checks when a floor counts as qualified, how its explored percentage is computed, and that
 * generation dimensions are limited.
 */
using DungeonsOfDespair.GameLogic;
using Xunit;

namespace DungeonsOfDespair.Tests;

public class FloorRulesTests
{
    [Fact]
    public void FloorQualifiesOnlyWhenClearedAndNinetyFivePercentExplored()
    {
        Assert.True(new FloorQualification(3, 95, 100).Qualified);
        Assert.False(new FloorQualification(3, 94, 100).Qualified);
        Assert.False(new FloorQualification(3, 100, 100, LivingHostiles: 1).Qualified);
        Assert.False(new FloorQualification(3, 0, 0).Qualified);
        // Two of three squares gives 66.6, so the percentage is cut off at one decimal rather than
        // rounded up to 66.7.
        Assert.Equal(66.6m, new FloorQualification(3, 2, 3).Percent);
    }

    [Fact]
    public void GenerationRejectsDimensionsPastTheLimit()
    {
        // Parameters of 51 by 20 fail validation with an exception.
        Assert.Throws<ArgumentException>(() => CurrentGenerationRules.Default.Validate(new GenerationParameters(51, 20)));
    }
}
