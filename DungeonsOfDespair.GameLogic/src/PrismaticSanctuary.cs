/*
 * Defines a fixed trial level 66 that is reached from level 65. It has a hard-coded map, fixed
 * positions, and the opponent pool it draws from. Interactions uses the saved entrance state to
 * link down to the trial and back up to that exact spot. It returns nothing until a save exists.
 * Species collects each creature that qualifies on any depth from 2 to 65, in ordinal id order, so
 * the list order is deterministic. Opponent turns each species into a trial version with
 * flattened, bounded stats.
 */
namespace DungeonsOfDespair.GameLogic;

/// <summary>
/// Entrance is the level 65 position and facing that the player returns to by climbing up.
/// </summary>
public sealed record PrismaticSave(PlayerState Entrance,bool Completed=false)
{
 public string[]?Purchased{get;set;}
 public bool CitadelAdded{get;init;}
}

public static class PrismaticSanctuary
{
 public const string Rules="Face one representative of every hostile species, up to four at once. Turn to face your target and attack physically. Every attack or turn gives each surviving opponent one melee opportunity; replacements enter afterward. No spells, scrolls, potions, services, ring bonuses, regeneration, God Mode, saving or travel. No XP or loot. Trial manifestations use bounded physical profiles; ranged powers, corrosion and new afflictions are suppressed. Defeat restores your exact pre-trial state. Victory preserves combat wear and remaining HP, and permanently completes the trial. Victory unlocks five exclusive rings for 1 gold each and the F5 expansion to Level 67.";
 /// <summary>
 /// Each of these points falls on an open cell of the 15 by 13 grid that Rows returns.
 /// </summary>
 public static PlayerState Arrival=>new(new(7,11),CardinalDirection.North); public static GridPosition Sorcerer=>new(7,2); public static PlayerState Audience=>new(new(7,3),CardinalDirection.North); public static PlayerState Arena=>new(new(7,6),CardinalDirection.North);
 public static string[]Rows()=>["###############","#####.....#####","#####.....#####","#####.....#####","##...........##","##...........##","##...........##","##...........##","##...........##","#####.....#####","#####.....#####","#####.....#####","###############"];
 public static IEnumerable<WorldInteraction>Interactions(PrismaticSave? s)=>s is null?[]:[new("prismatic-down",65,s.Entrance.Position,"The Prismatic Sanctuary · Level 66","E · descend",66,Arrival),new("prismatic-up",66,Arrival.Position,"Return to Level 65","E · climb",65,s.Entrance),new("great-sorcerer",66,Sorcerer,"The Great Sorcerer","E · speak")];
 /// <summary>
 /// Range(2,64) covers floors 2 through 65.
 /// </summary>
 public static IReadOnlyList<CreatureDefinition>Species{get;}=CreatureDefinitions.Definitions.Values.Where(d=>Enumerable.Range(2,64).Any(f=>DepthDifficulty.Eligible(d.Id,f))).OrderBy(d=>d.Id,StringComparer.Ordinal).ToArray();
 /// <summary>
 /// Hitpoints are fixed rather than ranged. A creature with maximum 90 gets exactly 80. Damage
 /// becomes 26+min/4 to 28+max/4, defense is halved and capped at 12, and no experience is given.
 /// </summary>
 public static CreatureDefinition Opponent(CreatureDefinition d)=>d with{MinimumHitpoints=50+d.MaximumHitpoints/3,MaximumHitpoints=50+d.MaximumHitpoints/3,MinimumDamage=26+d.MinimumDamage/4,MaximumDamage=28+d.MaximumDamage/4,Defense=Math.Min(12,d.Defense/2),ExperienceReward=0};
}
