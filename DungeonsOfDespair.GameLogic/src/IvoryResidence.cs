/*
 * Describes a private home inside the bazaar map: its price, capacity, gate, interior bounds,
 * carved map rows and five interaction sites.
 */
namespace DungeonsOfDespair.GameLogic; public static class IvoryResidence{public const int Price=250000,Capacity=250000; public static GridPosition Gate=>new(18,7);
 /// <summary>
 /// Inclusive bounds match the floor carved by Rows; the gate at x=18 lies just outside them.
 /// </summary>
 public static bool Inside(GridPosition p)=>p.X is >=19 and <=26 && p.Y is >=3 and <=11;
 /// <summary>
 /// Appending nine walls needs bazaar rows at least 18 wide and 12 deep; the gate cell then opens
 /// the west wall.
 /// </summary>
 public static string[] Rows(){var rows=IvoryBazaar.Rows().Select(r=>(r+new string('#',9)).ToCharArray()).ToArray();for(var y=3;y<=11;y++)for(var x=19;x<=26;x++)rows[y][x]='.';rows[7][18]='.';return rows.Select(r=>new string(r)).ToArray();}
 /// <summary>
 /// Unknown ids return false rather than throwing.
 /// </summary>
 public static bool IsBook(string id){return ConsumableCatalog.Definitions.TryGetValue(id,out var d)&&d.Effect==ConsumableEffect.LearnSpell;}
 public static IReadOnlyList<WorldInteraction> Sites{get;}=new[]{new WorldInteraction("residence-gate",34,Gate,"Ivory Residence · steel gate","Permanent private home · 250,000 lead-equivalent · free rest, secure storage and physical bookshelf."),new WorldInteraction("residence-bed",34,new(23,2),"Private bedroom","Rest here to restore HP and MP. No repair or revival."),new WorldInteraction("residence-storage",34,new(27,5),"Secure storage","Deposit and withdraw physical items. Shared capacity: 250,000 grams."),new WorldInteraction("residence-books",34,new(27,9),"Spellbook bookshelf","Physical spellbooks only. Learned spells remain yours."),new WorldInteraction("residence-living",34,new(20,11),"Living area","Your peaceful private retreat in the Ivory Bazaar.")};}
