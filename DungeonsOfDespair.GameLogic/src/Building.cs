/*
 * Works out which restoration upgrades are finished on each floor and turns that into floor
 * lighting and appearance. RestorationRules reads a RestorationSave, using per-floor work arrays
 * or else through-floor counters plus a partial Moves value. Electrical and Structural check that
 * progress against the full rate, and Appearance applies the result to the floor profile.
 * RehabilitationLighting gates lighting on structural completion and spreads fixtures over the
 * walkable cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DungeonsOfDespair.GameLogic;

public static class RehabilitationLighting
{
    public const int LightBudget = 8;

    /// <summary>
    /// Only floors 35–65 and 68–98, the rehabilitation and abyss spans, can qualify; other floors
    /// stay unlit this way even when structurally complete.
    /// </summary>
    public static bool Enabled(int floor, RestorationSave restoration) =>
        floor is >= 35 and <= 65 or >= 68 and <= 98 && RestorationRules.Structural(floor, restoration);

    /// <summary>
    /// Greedy cover in row-major order: a walkable cell becomes a fixture when no earlier fixture
    /// reaches it in three walkable steps, then a breadth-first walk from it marks everything in
    /// that range.
    /// </summary>
    public static IReadOnlyList<GridPosition> Fixtures(DungeonMap map)
    {
        var fixtures = new List<GridPosition>();
        var visited = new HashSet<GridPosition>();
        for (var y = 0; y < map.Height; y++)
            for (var x = 0; x < map.Width; x++)
            {
                var start = new GridPosition(x, y);
                if (!map.IsWalkable(start) || visited.Contains(start)) continue;
                fixtures.Add(start);
                var local = new HashSet<GridPosition> { start };
                var queue = new Queue<(GridPosition Position, int Distance)>();
                queue.Enqueue((start, 0));
                while (queue.TryDequeue(out var current))
                {
                    visited.Add(current.Position);
                    // Distance-3 cells are marked visited but not expanded, so each fixture covers
                    // a three-step radius.
                    if (current.Distance == 3) continue;
                    foreach (var direction in Enum.GetValues<CardinalDirection>())
                    {
                        var delta = CardinalDirections.Step(direction);
                        var next = new GridPosition(current.Position.X + delta.X, current.Position.Y + delta.Y);
                        if (map.IsWalkable(next) && local.Add(next)) queue.Enqueue((next, current.Distance + 1));
                    }
                }
            }
        return fixtures;
    }
}

public sealed record ContractorSite(int Floor, GridPosition Wall, PlayerState Access);
public sealed record RestorationSave(
    int Version,
    bool ElectricalPurchased,
    int ElectricalThrough,
    bool StructuralPurchased,
    int StructuralThrough,
    int Moves,
    ContractorSite? Worker)
{
    public int[]? ElectricalWork { get; init; }
    public int[]? StructuralWork { get; init; }
    public int[]? RehabilitationWork { get; init; }
    public bool RehabilitationPurchased { get; init; }
    public bool AbyssPurchased { get; init; }
    public int[]? AbyssWork { get; init; }
}

public static class RestorationRules
{
    public const int ElectricalPrice = 500000;
    public const int StructuralPrice = 1000000;
    public const int FirstFloor = 2;
    public const int LastFloor = 32;
    public const int RehabilitationPrice = 3000000;
    public const int AbyssPrice = 5000000;
    public static int Rate(int kind) => kind == 0 ? 100 : kind == 1 ? 200 : kind == 2 ? 75 : 50;
    public static int First(int kind) => kind == 3 ? 68 : kind == 2 ? 35 : FirstFloor;
    public static bool Purchased(RestorationSave r, int kind)
    {
        return kind == 0 ? r.ElectricalPurchased : kind == 1 ? r.StructuralPurchased : kind == 2 ? r.RehabilitationPurchased : r.AbyssPurchased;
    }
    public static int Progress(RestorationSave? r, int kind, int floor)
    {
        // Each upgrade spans 31 floors from First(kind): 2–32, 35–65 or 68–98; outside its span,
        // when unpurchased or with no save, progress is 0.
        if (r is null || floor < First(kind) || floor >= First(kind) + 31 || !Purchased(r, kind)) return 0;
        var work = kind == 0 ? r.ElectricalWork : kind == 1 ? r.StructuralWork : kind == 2 ? r.RehabilitationWork : r.AbyssWork;
        // A work array needs an entry for every floor of the span, at least 31, or this index
        // throws.
        if (work is not null) return work[floor - First(kind)];
        if (kind == 3) return 0;
        int through = kind == 0 ? r.ElectricalThrough : kind == 1 ? r.StructuralThrough : 34;
        // Floors up to through are complete, and the next floor holds Moves; structural advances
        // only after electrical reached LastFloor. E.g. electrical through 5 with Moves 40 gives
        // floor 3 100, floor 6 40 and floor 7 0.
        return floor <= through ? Rate(kind) : floor == through + 1 && ((kind == 0 && r.ElectricalThrough < LastFloor) || (kind == 1 && r.ElectricalThrough == LastFloor)) ? r.Moves : 0;
    }
    /// <summary>
    /// From floor 35 up, a finished rehabilitation or abyss floor counts as both electrical and
    /// structural; floors 33–34 and 66–67 lie outside every span and stay false.
    /// </summary>
    public static bool Electrical(int floor, RestorationSave state) => floor >= 68
        ? Progress(state, 3, floor) == 50
        : floor >= 35 ? Progress(state, 2, floor) == 75 : Progress(state, 0, floor) == 100;
    public static bool Structural(int floor, RestorationSave state) => floor >= 68
        ? Progress(state, 3, floor) == 50
        : floor >= 35 ? Progress(state, 2, floor) == 75 : Progress(state, 1, floor) == 200;

    public static EnvironmentalProfile Appearance(int floor, RestorationSave state)
    {
        var profile = EnvironmentalProfile.ForFloor(floor);
        if (Electrical(floor, state)) profile = profile with { Ambient = 0.55f, FailedLampPercent = 0 };
        if (Structural(floor, state)) profile = profile with { StoneAge = 0f, StainPercent = 0, Fog = Math.Min(profile.Fog, 0.018f) };
        return profile;
    }
}
