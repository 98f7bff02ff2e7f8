/*
 * A floor qualifies only with no living hostiles, a nonzero total and at least 95% explored.
 */
namespace DungeonsOfDespair.GameLogic;

public sealed record FloorQualification(int Floor, int Explored, int Total, int LivingHostiles = 0)
{
    public bool Qualified => LivingHostiles == 0 && Total > 0 && Explored * 100L >= Total * 95L;
    public decimal Percent => Total == 0 ? 0 : Math.Floor(Explored * 1000m / Total) / 10m;
}
