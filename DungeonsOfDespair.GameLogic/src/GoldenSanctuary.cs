/*
 * Builds the fixed level-33 sanctuary: a character grid, its interaction points and a
 * floor-exploration check. Rows starts from solid '#' and carves '.' floor cells, using Draw with
 * the Glyphs table for the title and the two '3' shapes. Interactions turns a sanctuary save into
 * links between three level-32 entrances and one arrival square, plus the knight and two gates.
 */
using System.Linq;
namespace DungeonsOfDespair.GameLogic;

public static class GoldenSanctuary
{
    /// <summary>
    /// Rows returns Height strings of Width characters; the carving stays within columns 2–114 and
    /// rows 2–24, so the outer edge stays '#'.
    /// </summary>
    public const int Width = 117, Height = 26;
    public const string AlchemistDialogue =
        "Through the ancient art of transmutation, I have learned to turn common lead into precious gold. Lead is essential to my experiments, but I would never expect an adventurer to carry a hundred thousand pieces of it.\n\nBring me 100,000 lead in value (10 silver), in whatever coinage you possess, and I shall offer you my finest creation—provided you first prove your worth. I accept equivalent payment in larger denominations and return exact change. No transmutation service is offered.";
    public static PlayerState Arrival => new(new GridPosition(58, 23), CardinalDirection.North);
    public static GridPosition Knight => new(62, 21);
    public static GridPosition ChallengeGate => new(1, 23);
    public static GridPosition ExitGate => new(114, 23);
    /// <summary>
    /// Each glyph is 7 rows of 5 columns; a '1' becomes a floor cell when Draw stamps it.
    /// </summary>
    private static readonly Dictionary<char, string[]> Glyphs = new()
    {
        ['D'] = new[] { "11110", "10011", "10001", "10001", "10001", "10011", "11110" },
        ['U'] = new[] { "10001", "10001", "10001", "10001", "10001", "10001", "11111" },
        ['N'] = new[] { "10001", "11001", "11101", "10111", "10011", "10001", "10001" },
        ['G'] = new[] { "11111", "10000", "10000", "10111", "10001", "10001", "11111" },
        ['E'] = new[] { "11111", "10000", "10000", "11110", "10000", "10000", "11111" },
        ['O'] = new[] { "11111", "10001", "10001", "10001", "10001", "10001", "11111" },
        ['S'] = new[] { "11111", "10000", "10000", "11111", "00001", "00001", "11111" },
        ['F'] = new[] { "11111", "10000", "10000", "11110", "10000", "10000", "10000" },
        ['P'] = new[] { "11111", "10001", "10001", "11111", "10000", "10000", "10000" },
        ['A'] = new[] { "11111", "10001", "10001", "11111", "10001", "10001", "10001" },
        ['I'] = new[] { "11111", "00100", "00100", "00100", "00100", "00100", "11111" },
        ['R'] = new[] { "11110", "10011", "10001", "11110", "11100", "10110", "10011" },
        ['3'] = new[] { "11111", "00001", "00001", "01111", "00001", "00001", "11111" }
    };

    public static string[] Rows()
    {
        var cells = Enumerable.Range(0, Height).Select(_ => Enumerable.Repeat('#', Width).ToArray()).ToArray();
        for (var i = 0; i < "DUNGEONS OF DESPAIR".Length; i++) if ("DUNGEONS OF DESPAIR"[i] != ' ')
            {
                // Letters sit 6 columns apart (5 wide plus a gap), so 'R' at index 18 spans
                // columns 110–114.
                var x = 2 + i * 6; Draw("DUNGEONS OF DESPAIR"[i], x, 2, cells);
                // A path drops from the first lit column of each letter's bottom row (row 8)
                // through rows 9–11, joining the letter to the corridor carved along row 11.
                var index = Array.FindIndex(Glyphs["DUNGEONS OF DESPAIR"[i]][6].ToCharArray(), c => c == '1');
                for (var row = 9; row <= 11; row++) cells[row][x + index] = '.';
            }
        for (var x = 2; x <= 114; x++) cells[11][x] = '.';
        // Columns 2 and 113 run from the row-11 corridor down to row 23, closing a loop with the
        // row-23 corridor.
        for (var y = 11; y <= 23; y++) { cells[y][2] = '.'; cells[y][113] = '.'; }
        for (var x = 2; x <= 113; x++) cells[23][x] = '.';
        Draw('3', 54, 14, cells); Draw('3', 60, 14, cells);
        // Columns 54 and 64 are the outer edges of the two '3' shapes; these links join them to
        // the block carved below.
        for (var y = 21; y <= 23; y++) { cells[y][54] = '.'; cells[y][64] = '.'; }
        for (var y = 22; y <= 24; y++) for (var x = 54; x <= 64; x++) cells[y][x] = '.';
        return cells.Select(r => new string(r)).ToArray();
    }

    public static IReadOnlyList<WorldInteraction> Interactions(SanctuarySave state)
    {
        // A null save yields no interactions; otherwise exactly three entrances and a return index
        // of 0–2 are required, because the up link indexes Entrances by ReturnIndex.
        if (state is null) return Array.Empty<WorldInteraction>();
        if (state.Entrances is not { Length: 3 } || state.ReturnIndex is < 0 or > 2) throw new SaveValidationException("Invalid sanctuary entrances/return index.");
        var result = state.Entrances.Select((p, i) => new WorldInteraction($"sanctuary-down-{i}", 32, p.Position, "The Golden Sanctuary · Level 33", "E · descend to the single sanctuary entrance.", 33, state.Arrival)).ToList();
        // Going back up lands on the entrance chosen by ReturnIndex; for example, index 2 returns
        // to the third entrance.
        result.Add(new WorldInteraction("sanctuary-up", 33, state.Arrival.Position, "Return to Level 32", "E · return to the entrance used.", 32, state.Entrances[state.ReturnIndex]));
        result.Add(new WorldInteraction("wizard-knight", 33, state.Knight, "Wizard Knight · Master Alchemist", "E · speak"));
        result.Add(new WorldInteraction("sanctuary-challenge", 33, state.ChallengeGate, "Trial corridor", "Speak to the Wizard Knight to review and accept the trial."));
        // Only the text depends on ExitLocked; neither variant carries a destination.
        result.Add(new WorldInteraction("sanctuary-exit", 33, state.ExitGate, state.ExitLocked ? "Future descent · locked" : "Future descent · unlocked", state.ExitLocked ? "Complete the trial to unlock this cage. Level 34 is not implemented." : "You earned passage. Level 34 is not implemented; descent remains unavailable."));
        return result;
    }

    public static FloorQualification Qualification(int floor, DungeonMap map, GridPosition entry, IEnumerable<GridPosition> holes, ExplorationSnapshot exploration)
    {
        // Only squares reachable from entry, given the holes, are counted. For example, 190 of 200
        // discovered gives 19000 ≥ 19000, so the floor qualifies.
        var reachable = EscapeConnectivity.Reachable(map, entry, holes); var discovered = exploration.Discovered.ToHashSet();
        return new FloorQualification(floor, reachable.Count(discovered.Contains), reachable.Count);
    }
    private static void Draw(char c, int x, int y, char[][] cells)
    { var g = Glyphs[c]; for (var row = 0; row < 7; row++) for (var col = 0; col < 5; col++) if (g[row][col] == '1') cells[y + row][x + col] = '.'; }
}
