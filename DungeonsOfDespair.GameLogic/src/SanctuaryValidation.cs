/*
 * Checks that a save's optional sanctuary state agrees with the fixed sanctuary floors and items.
 * Sanctuary state covers floor 33 and the exclusive blade; its optional prismatic part covers
 * floors 65 to 67 and the exclusive rings. From schema 17 it also covers the bazaar on floor 34,
 * and the entrances on merchant floor 32 are always checked. Each rule calls ok, which throws
 * SaveValidationException with its message on the first failure. The checks mostly compare stored
 * rows with generated layouts, require empty creature lists and no loot generators, and forbid
 * sinkholes or stations on the peaceful floors.
 */
namespace DungeonsOfDespair.GameLogic;

public static class SanctuaryValidation
{
    public static void Validate(SessionSave save)
    {
        // Saves from schema 16 onward must carry sanctuary state, and older saves must not.
        ok(save.SchemaVersion >= 16 == save.Sanctuary is not null, "Sanctuary requires schema16.");
        var s = save.Sanctuary;
        if (s is null)
        {
            // With no sanctuary, the blade may not appear in the inventory, residence storage or
            // books, or in items lying on any floor.
            ok(!save.Player.Inventory.Concat(save.Residence?.Storage ?? []).Concat(save.Residence?.Books ?? []).Concat(save.Floors.SelectMany(f => f.Ground).SelectMany(g => g.Items)).Any(i => i.Definition == "knights_eternal_blade"), "Exclusive blade requires sanctuary provenance.");
            return;
        }
        // Positions must equal the GoldenSanctuary constants, the challenge gate stays locked, the
        // exit is locked exactly until the trial is won, and the blade can be bought only after
        // the trial.
        ok(s.Version == 1 && s.Entrances is { Length: 3 } && s.ReturnIndex is >= 0 and < 3 &&
            s.Arrival == GoldenSanctuary.Arrival && s.Knight == GoldenSanctuary.Knight && s.ChallengeGate == GoldenSanctuary.ChallengeGate && s.ExitGate == GoldenSanctuary.ExitGate && s.ChallengeLocked &&
            s.ExitLocked == !s.TrialCompleted && (!s.BladePurchased || s.TrialCompleted), "Invalid sanctuary state.");
        var blades = save.Player.Inventory.Concat(save.Residence?.Storage ?? []).Concat(save.Residence?.Books ?? []).Concat(save.Floors.SelectMany(f => f.Ground).SelectMany(g => g.Items)).Where(i => i.Definition == "knights_eternal_blade").ToArray();
        // At most one blade may exist in those places, and any blade needs a recorded purchase.
        ok(blades.Length <= 1 && (blades.Length == 0 || s.BladePurchased), "Invalid exclusive blade provenance.");
        var floor = save.Floors.Single(f => f.Id == 33); ok(floor.Rows.SequenceEqual(GoldenSanctuary.Rows()) && floor.Creatures.Length == 0 && floor.LootRandom is null && floor.EquipmentRandom is null, "Sanctuary layout/inhabitants changed.");
        var p = s.Prismatic;
        if (p is not null)
        {
            // A null purchase list counts as empty; otherwise it may hold up to five distinct
            // exclusive rings, and only after the sorcerer is beaten.
            var purchases = p.Purchased ?? []; ok(purchases.Length <= 5 && purchases.Distinct().Count() == purchases.Length && purchases.All(SorcererRings.IsExclusive) && (purchases.Length == 0 || p.Completed), "Invalid exclusive ring purchases.");
            ok(!p.CitadelAdded || p.Completed, "Citadel requires sorcerer victory.");
            if (p.CitadelAdded)
            {
                var white = save.Floors.Single(f => f.Id == 67);
                ok(white.Rows.SequenceEqual(WhiteCitadel.Rows()) && white.Creatures.Length == 0 && white.LootRandom is null && white.EquipmentRandom is null, "Invalid White Citadel.");
            }
            // The floor count depends on royal state, schema and citadel. Royal state needs 100
            // floors; otherwise, with the citadel, schema 22 needs 99, schema 21 needs 98, schema
            // 20 needs 82 and schema 19 needs 67. Without the citadel the count is 66 for every
            // schema from 19 to 22.
            ok(save.SchemaVersion is >= 19 and <= 22 && save.Floors.Length == (save.Royal is not null ? 100 : save.SchemaVersion == 22 && p.CitadelAdded ? 99 : save.SchemaVersion == 21 && p.CitadelAdded ? 98 : save.SchemaVersion == 20 && p.CitadelAdded ? 82 : p.CitadelAdded ? 67 : 66), "Prismatic Sanctuary requires a complete 66-floor world.");
            var sorcFloor = save.Floors.Single(f => f.Id == 66);
            // The prismatic entrance is a position on floor 65, so it is tested against that
            // floor's map and its creatures.
            var sorcMap = new DungeonMap(save.Floors.Single(f => f.Id == 65).Rows);
            ok(sorcFloor.Rows.SequenceEqual(PrismaticSanctuary.Rows()) && sorcFloor.Creatures.Length == 0 && sorcFloor.LootRandom is null && sorcFloor.EquipmentRandom is null, "Invalid Prismatic Sanctuary.");
            ok(System.Enum.IsDefined(p.Entrance.Facing) && sorcMap.IsWalkable(p.Entrance.Position) && !save.Floors.Single(f => f.Id == 65).Creatures.Any(c => c.Hp > 0 && c.Position == p.Entrance.Position), "Unsafe prismatic entrance.");
            ok(!p.Completed || s.TrialCompleted, "Sorcerer completion requires prior sanctuary victory.");
            ok(!save.Atmosphere.Sinkholes.Any(h => h.Floor == 66 || h.DestinationFloor == 66) && !save.DungeonFeatures.Stations.Any(st => st.Floor == 66), "Prismatic Sanctuary must be peaceful.");
        }
        var exclusiveRings = save.Player.Inventory.Concat(save.Residence?.Storage ?? []).Concat(save.Residence?.Books ?? []).Concat(save.Floors.SelectMany(f => f.Ground).SelectMany(g => g.Items)).Where(i => SorcererRings.IsExclusive(i.Definition)).ToArray();
        // Every exclusive ring found must be a recorded purchase with the fixed id from
        // SorcererRings.Instance and quantity 1, with no definition repeated; without prismatic
        // state any such ring fails.
        ok(exclusiveRings.All(i => p is not null && p.Purchased?.Contains(i.Definition) == true && i.Id == SorcererRings.Instance(i.Definition) && i.Quantity == 1) && exclusiveRings.Select(i => i.Definition).Distinct().Count() == exclusiveRings.Length, "Invalid or duplicated exclusive ring.");
        ok(!save.Floors.SelectMany(f => f.Creatures).SelectMany(c => c.GeneratedLoot ?? []).Any(i => SorcererRings.IsExclusive(i.Definition)), "Exclusive rings cannot be creature loot.");
        ok(!save.Atmosphere.Sinkholes.Any(h => h.Floor == 33 || h.DestinationFloor == 33) && !save.DungeonFeatures.Stations.Any(station => station.Floor == 33), "Sanctuary cannot contain hazards or healing stations.");
        // Schema 17 adds the bazaar on floor 34; being on floor 34 or deeper needs the trial won,
        // and the layout switches to the residence when one exists.
        if (save.SchemaVersion >= 17)
        {
            ok(save.CurrentFloor < 34 || s.TrialCompleted, "Bazaar arrival requires completed trial.");
            var bazaar = save.Floors.Single(f => f.Id == 34);
            ok(bazaar.Rows.SequenceEqual(save.Residence is null ? IvoryBazaar.Rows() : IvoryResidence.Rows()) && bazaar.Creatures.Length == 0 && bazaar.LootRandom is null && bazaar.EquipmentRandom is null, "Invalid Ivory Bazaar layout/population.");
            ok(!save.Atmosphere.Sinkholes.Any(h => h.Floor == 34 || h.DestinationFloor == 34) && !save.DungeonFeatures.Stations.Any(st => st.Floor == 34), "Bazaar must remain peaceful.");
        }
        var merchantFloor = save.Floors.Single(f => f.Id == 32);
        var merchantMap = new DungeonMap(merchantFloor.Rows);
        // These interactions let each entrance be checked both against tiles where an interaction
        // sits on floor 32 and against tiles where one lands there.
        var merchantInteractions = WorldSession.FeatureInteractions(save.Depth, save.DungeonFeatures, null, false);
        ok(s.Entrances.Select(e => e.Position).Distinct().Count() == 3, "Duplicate sanctuary entrance.");
        // Each of the three entrances must be walkable with a defined facing, and must not share a
        // tile with an interaction, an arrival point, elevator access or a living creature.
        foreach (var entrance in s.Entrances) ok(merchantMap.IsWalkable(entrance.Position) && System.Enum.IsDefined(entrance.Facing)
            && !merchantInteractions.Any(i => i.Floor == 32 && i.Position == entrance.Position || i.DestinationFloor == 32 && i.Arrival?.Position == entrance.Position)
            && !save.Elevators.Stations.Any(i => i.Floor == 32 && i.Access.Position == entrance.Position)
            && !merchantFloor.Creatures.Any(c => c.Hp > 0 && c.Position == entrance.Position), "Unsafe sanctuary entrance.");
        var arrivalMap = new DungeonMap(floor.Rows);
        // The check passes only when the number of cells Distances returns from the arrival equals
        // the number of '.' cells, so any floor tile cut off from the arrival fails it.
        var walkable = floor.Rows.Sum(row => row.Count(c => c is '.'));
        ok(DungeonGenerator.Distances(arrivalMap, s.Arrival.Position).Count == walkable, "Disconnected sanctuary passages.");
    }
    internal static void ok(bool v, string why) { if (!v) throw new SaveValidationException(why); }
}
