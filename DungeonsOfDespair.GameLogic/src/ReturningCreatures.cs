/*
 * Lists the returning creatures allowed on floors 35–45 and maps population indexes from 11 onward
 * onto that list.
 */
using System.Linq;

namespace DungeonsOfDespair.GameLogic;

public static class ReturningCreatures
{
    public static string[] Eligible(int floor) =>
        floor is < 35 or > 45 ? [] :
        new[] { "stone_golem", "fallen_knight", "cave_troll" }
            .Where(id => id == "stone_golem" || id == "fallen_knight" && floor <= 40 || id == "cave_troll" && floor <= 38)
            .ToArray();

    public static string? AtPopulationIndex(int floor, int index)
    {
        var eligible = Eligible(floor);
        var offset = index - 11;
        // E.g. floor 39 yields stone_golem and fallen_knight, so index 12 returns fallen_knight
        // and 13 returns null.
        return offset >= 0 && offset < eligible.Length ? eligible[offset] : null;
    }
}
