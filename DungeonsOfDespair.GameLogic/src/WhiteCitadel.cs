/*
 * Places the White Citadel on floor 67 with links to floor 66 and a shop, and builds the shop
 * price table in lead. It also holds the world seed, the interaction record used by every floor
 * and the check that an arrival cell is usable.
 */
using System.Numerics;
namespace DungeonsOfDespair.GameLogic;
public static class WhiteCitadel
{
    public static PlayerState Exit66=>new(new(7,9),CardinalDirection.North);public static PlayerState Arrival=>new(new(7,11),CardinalDirection.North);public static PlayerState ShopAccess=>new(new(7,7),CardinalDirection.North);
    /// <summary>
    /// In these rows (7,6) lies inside the wall block on rows 5 and 6, so the shop is reached from
    /// ShopAccess (7,7) just south of it.
    /// </summary>
    public static string[] Rows()=>new[]{"###############","#.............#","#.............#","#.............#","#.............#","#.....###.....#","#.....###.....#","#.............#","#.............#","#.............#","#.............#","#.............#","###############"};
    /// <summary>
    /// A null save, or CitadelAdded not true, yields no interactions at all.
    /// </summary>
    public static IEnumerable<WorldInteraction> Interactions(PrismaticSave? s)=>s?.CitadelAdded!=true?Array.Empty<WorldInteraction>():new[]{new WorldInteraction("citadel-down",66,Exit66.Position,"The White Citadel · Level 67","Trial victory required · E to descend",67,Arrival),new WorldInteraction("citadel-up",67,Arrival.Position,"Return to Level 66","E · climb",66,Exit66),new("citadel-shop",67,new(7,6),"White Citadel · Grand Emporium","Weapons, armor, ordinary rings, magic supplies and services.")};
    public static IReadOnlyDictionary<string,BigInteger> Prices{get;}=BuildPrices();
    /// <summary>
    /// Order sets precedence. Economy prices come first, and IvoryBazaar prices overwrite them.
    /// Equipment and consumables are added only if their id is still absent. Equipment is limited
    /// to ordinarily acquired, non-ring items with a minimum floor of 65 or less, excluding fists,
    /// and costs twice its lead value, so a ValueLead of 150 becomes 300.
    /// </summary>
    private static IReadOnlyDictionary<string,BigInteger> BuildPrices(){var d=new Dictionary<string,BigInteger>(new EconomyRules().PurchasePrices);foreach(var kv in IvoryBazaar.Prices)d[kv.Key]=kv.Value;foreach(var item in EquipmentCatalog.Definitions.Values.Where(e=>e.Id!="fists"&&e.OrdinaryAcquisition&&e.MinimumFloor<=65&&e.Kind is not EquipmentKind.Ring))d.TryAdd(item.Id,(BigInteger)item.ValueLead*2);foreach(var c in ConsumableCatalog.Definitions.Values)d.TryAdd(c.Item.Id,(BigInteger)c.PurchasePrice);return d;}
}
public readonly record struct WorldSeed(long Value);
/// <summary>
/// DestinationFloor and Arrival stay null for entries that only show text.
/// </summary>
public sealed record WorldInteraction(string Id,int Floor,GridPosition Position,string Title,string Description,int? DestinationFloor=null,PlayerState? Arrival=null);
public static class LevelTransitionRules
{
    /// <summary>
    /// Arrival needs a defined facing, a walkable cell and no creature already standing on it.
    /// </summary>
    public static bool CanArrive(CombatEncounter destination,PlayerState arrival)=>
        Enum.IsDefined(arrival.Facing) &&
        destination.Map.IsWalkable(arrival.Position) &&
        destination.CreatureAt(arrival.Position) is null;
}
