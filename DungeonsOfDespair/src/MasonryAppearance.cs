/*
 * Maps a level number to a masonry wear value. Regular levels fall in three bands, each ramping
 * linearly from a higher start than the band before.
 */
using DungeonsOfDespair.GameLogic;

namespace DungeonsOfDespair;

/// <summary>Masonry levels age continuously from chronology 1 to 100.</summary>
public static class MasonryAppearance
{
    public static bool Regular(int level) => (level is >= 2 and <= 32) ||
                                             (level is >= 35 and <= 65) ||
                                             (level is >= 68 and <= 98);

    /// <summary>
    /// Level 2 gives 0.04, level 35 gives 0.34 and level 98 gives 1. A non-regular or structurally
    /// restored level gives 0.
    /// </summary>
    public static float Age(int level, RestorationSave restoration)
    {
        if (!Regular(level) || RestorationRules.Structural(level, restoration))
            return 0;
        if (level <= 32)
            return .04f + .28f * (level - 2) / 30;
        if (level <= 65)
            return .34f + .31f * (level - 35) / 30;
        return .67f + .33f * (level - 68) / 30;
    }
}
