/*
 * Derives deterministic per-floor atmosphere visuals from the floor number and a per-tile hash:
 * fog density, lamp conditions, cobweb sites and lamp flicker brightness. Depth turns the floor
 * into a banded scale that drives fog, web chance and lamp-condition odds. Fixtures gives each
 * walkable lamp a condition unless electrical restoration makes every lamp Normal. Webs reuses
 * Fixtures so that lamps in a condition other than Normal raise web odds nearby. Floors that are
 * not regular masonry skip most of these rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DungeonsOfDespair.GameLogic;

namespace DungeonsOfDespair;

/// <summary>Cobweb geometry for the probabilistic placement rule.</summary>
public sealed record CobwebSite(GridPosition Position, CardinalDirection Wall, CardinalDirection Side, int Variant);

public static class AtmosphereVisualPolicy
{
    public const int MaximumWebs = 32, MaximumFlickeringFixtures = 4;

    /// <summary>
    /// Each band starts at a different offset: floor 17 gives 0.5 and floor 50 gives 1 + 15/30 =
    /// 1.5.
    /// </summary>
    public static float Depth(int floor) => floor <= MaximumWebs ? (floor - 2) / 30f : floor <= 65 ? 1f + (floor - 35) / 30f : 2f + (floor - 68) / 30f;
    /// <summary>
    /// On regular floors, structural restoration fixes fog at 0.0008; otherwise each depth band
    /// adds its own slope, so floor 17 gives 0.002 + 0.006 × 0.5 = 0.005.
    /// </summary>
    public static float Fog(int floor, RestorationSave? state) => MasonryAppearance.Regular(floor) ? RestorationRules.Structural(floor, state) ? 0.0008f : floor <= MaximumWebs ? 0.002f + 0.006f * Depth(floor) : floor <= 65 ? 0.009f + 0.005f * (Depth(floor) - 1f) : 0.015f + 0.007f * (Depth(floor) - 2f) : RestorationRules.Appearance(floor, state).Fog;
    /// <summary>
    /// Floor 17 gives 0.045 + 0.105 × 0.5 = 0.0975.
    /// </summary>
    public static float WebChance(int floor) => 0.045f + 0.105f * Depth(floor);

    public static LampCondition Condition(int floor, GridPosition position)
    {
        var d = Depth(floor);
        // The three odds form cumulative bands. At d = 0.5 they are 0.105, 0.10 and 0.04, so a
        // draw below 0.105 is Unlit, below 0.205 Sputtering, below 0.245 Flickering, and anything
        // higher is Normal.
        float unlit = d <= 1 ? 0.04f + 0.13f * d : d <= 2 ? 0.20f + 0.20f * (d - 1f) : 0.43f + 0.22f * (d - 2f);
        float sputtering = d <= 1 ? 0.07f + 0.06f * d : d <= 2 ? 0.17f + 0.06f * (d - 1f) : 0.20f - 0.01f * (d - 2f);
        float flickering = d <= 1 ? 0.025f + 0.03f * d : d <= 2 ? 0.07f + 0.05f * (d - 1f) : 0.12f - 0.02f * (d - 2f);
        // Scales the tile hash to [0, 1) in steps of 0.0001, so a given tile on a given floor
        // always gets the same condition.
        float draw = (EnvironmentalProfile.TileHash(floor, position) % 10_000u) / 10_000f;
        return draw < unlit ? LampCondition.Unlit : draw < unlit + sputtering ? LampCondition.Sputtering : draw < unlit + sputtering + flickering ? LampCondition.Flickering : LampCondition.Normal;
    }

    public static IReadOnlyList<DungeonLamp> Fixtures(DungeonMap map, int floor, RestorationSave? state)
    {
        var lamps = DungeonAtmosphere.Lamps(map, floor);
        if (!MasonryAppearance.Regular(floor)) return lamps;
        // The mains switch is a restoration outcome, not a broken-fixture setting or lighting object.
        var repaired = RestorationRules.Electrical(floor, state); int flickers = 0;
        // The captured counter counts in enumeration order, and the list is materialised once. The
        // first four flickering lamps keep flickering, and from the fifth on they are demoted to
        // Sputtering.
        return [.. lamps.Where(l => map.IsWalkable(l.Position)).Select(l =>
        {
            var condition = repaired ? LampCondition.Normal : Condition(floor, l.Position);
            if (condition == LampCondition.Flickering && flickers++ >= MaximumFlickeringFixtures) condition = LampCondition.Sputtering;
            return l with { Condition = condition };
        })];
    }

    public static IReadOnlyList<CobwebSite> Webs(DungeonMap map, int floor, RestorationSave? state, IReadOnlyList<WorldInteraction>? interactions = null)
    {
        if (!MasonryAppearance.Regular(floor) || RestorationRules.Structural(floor, state)) return [];
        var sites = new List<CobwebSite>();
        var relevantLights = Fixtures(map, floor, null);
        // Skipping the border row and column keeps every neighbour probe inside the map.
        for (int y = 1; y < map.Height - 1; y++) for (int x = 1; x < map.Width - 1; x++)
        {
            var tile = new GridPosition(x, y); var hash = EnvironmentalProfile.TileHash(floor, tile);
            if (!map.IsWalkable(tile) || interactions is not null && DungeonAtmosphere.Reserved(floor, tile, interactions)) continue;
            bool nearLight = relevantLights.Any(l => l.Condition != LampCondition.Normal && DungeonAtmosphere.Distance(tile, l.Position) <= 3);
            // A lamp that is not Normal within distance 3 multiplies the chance by 1.3, for
            // example 0.0975 becomes 0.12675.
            if ((hash % 10_000u) / 10_000f > WebChance(floor) * (nearLight ? 1.3f : 1f)) continue;
            foreach (var wall in Enum.GetValues<CardinalDirection>())
            {
                var outward = CardinalDirections.Step(wall);
                if (map.IsWalkable(new(x + outward.X, y + outward.Y))) continue;
                // A web needs both the wall and the next direction in enum order (mod 4) blocked,
                // which is a corner. The first wall that matches wins, and hash % 8 picks variant
                // 0–7.
                var side = (CardinalDirection)(((int)wall + 1) % 4);
                var delta = CardinalDirections.Step(side);
                if (map.IsWalkable(new(x + delta.X, y + delta.Y))) continue;
                sites.Add(new(tile, wall, side, (int)(hash % 8u))); break;
            }
        }
        var result = new List<CobwebSite>();
        // Hash order gives a stable shuffle. A site closer than 4 to one already kept is dropped,
        // and at most 32 are kept.
        foreach (var site in sites.OrderBy(s => EnvironmentalProfile.TileHash(floor, s.Position)))
            if (!result.Any(s => DungeonAtmosphere.Distance(s.Position, site.Position) < 4)) { result.Add(site); if (result.Count == MaximumWebs) break; }
        return result;
    }

    public static float Flicker(double seconds, double seed, bool enabled)
    {
        // When flicker is disabled, brightness stays at a constant 2.
        if (!enabled) return 2;
        double phase = seed * 0.173, time = seconds + phase;
        double flicker = 1.83 + 0.075 * Math.Sin(time * (0.71 + seed % 7 * 0.031)) + 0.055 * Math.Sin(time * 1.37 + phase);
        // Two sines vary brightness around 1.83 by up to ±0.13. Each cycle lasts 29–41 seconds,
        // and during its first 0.9 seconds a sin² dip scales brightness down to 0.28 of its value
        // at 0.45 seconds.
        double cycle = 29.0 + seed % 13.0, local = time % cycle;
        // A rare second-level local bulb failure; never an action or visibility input.
        if (local < 0.9) flicker *= 1 - 0.72 * Math.Pow(Math.Sin(Math.PI * local / 0.9), 2);
        return (float)flicker;
    }
}
