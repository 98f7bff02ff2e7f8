/*
 * Rejects generation requests whose width or height exceed MaximumDimension, and also rejects a
 * MaximumDimension configured outside 11 to 100.
 */
namespace DungeonsOfDespair.GameLogic;

public sealed record CurrentGenerationRules(int MaximumDimension = 50)
{
    public static CurrentGenerationRules Default { get; } = new();

    public void Validate(GenerationParameters parameters)
    {
        if (MaximumDimension is < 11 or > 100 ||
            parameters.Width > MaximumDimension || parameters.Height > MaximumDimension)
            throw new ArgumentException("Current generation dimensions exceed the configured limit (maximum 100).");
    }
}
