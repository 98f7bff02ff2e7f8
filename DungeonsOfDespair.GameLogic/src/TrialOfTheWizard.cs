/*
 * Holds the fixed data of the wizard's trial: nine creature species fought in order, a healing
 * potion per encounter and the rules text. It also builds a corridor map by extending the golden
 * sanctuary rows. The index passed to Healing, Potion and ChamberX is an encounter position into
 * Species, from 0 to 8.
 */
namespace DungeonsOfDespair.GameLogic;
public sealed record TrialProposal(Guid Token,bool Valid,string Message);
public static class WizardTrial
{
    public const string BladeId="knights_eternal_blade"; public const int BladePriceLead=100000;
    public static IReadOnlyList<CreatureDefinition> Species{get;}=Array.AsReadOnly(new[]{CreatureDefinitions.GiantRat,CreatureDefinitions.CaveSpider,CreatureDefinitions.Goblin,CreatureDefinitions.SkeletonWarrior,CreatureDefinitions.CaveTroll,CreatureDefinitions.FallenKnight,CreatureDefinitions.SlimeCrawler,CreatureDefinitions.CryptWraith,CreatureDefinitions.StoneGolem});
    /// <summary>
    /// Healing grows by 5 per encounter, so index 0 gives 10 and index 8 gives 50.
    /// </summary>
    public static int Healing(int index)=>10+5*index;
    /// <summary>
    /// An index outside 0 to 8 makes the Species lookup throw.
    /// </summary>
    public static LootDefinition Potion(int index)=>new("trial-potion-"+index,Species[index].Name+"'s Healing Potion",ItemCategory.Consumable,1,0,LootRarity.Common,33,33,null,InventorySection.Potions);
    public const string Rules="Nine physical encounters, one at a time. No saving, leaving, spells, scrolls, ordinary consumables, ring effects, regeneration or God Mode benefits. No XP or ordinary loot. Only weapons and armor help. No consumables are permitted. Inventory cannot be dropped or collected. On defeat or abandonment your exact pre-trial resources return at the sanctuary entrance. Nothing is automatically saved. Save before accepting if you want a disk checkpoint.";
    /// <summary>
    /// Chambers are 12 columns apart, so index 0 starts at x 3 and index 8 at x 99.
    /// </summary>
    public const int CorridorY=28;public static int ChamberX(int index)=>3+index*12;
    /// <summary>
    /// Appends five solid rows of 117 walls below the sanctuary rows, then opens row 28 from x 2 to
    /// 111 as a walkable corridor. Row 28 must exist and be at least 112 characters wide.
    /// </summary>
    public static string[] CorridorRows(){var rows=GoldenSanctuary.Rows().Concat(Enumerable.Repeat(new string('#',117),5)).ToArray();var line=rows[CorridorY].ToCharArray();for(var x=2;x<=111;x++)line[x]='.';rows[CorridorY]=new string(line);return rows;}
}
