/*
 * Loads the mineral reward rules once from a JSON catalog, checks them, and then uses them to roll
 * an optional equipment drop for eligible species on floor 26 or deeper. Stronger species get a
 * larger share of the roll. TreasureReveal is a two-step timer: it shows a teaser line, then the
 * treasure names, then it goes inactive.
 */
namespace DungeonsOfDespair.GameLogic;

public sealed record MineralRewardRules(int Denominator,string[]Eligible,MineralDrop[]Drops,long SpecialMinimumValue,LootRarity SpecialRarity,double RevealSeconds);
public static class MineralRewards
{
 public static MineralRewardRules Rules{get;}=Load();
 /// <summary>
 /// Total weight times three must stay below Denominator, so even at the x3 multiplier a miss is
 /// still possible. For example, weights summing to 10 need a Denominator above 30.
 /// </summary>
 static MineralRewardRules Load(){var r=ConsumableCatalog.Read<MineralRewardRules>("mineral-rewards.json"); if(r.Denominator<1||r.Drops.Any(d=>d.Weight<=0||!EquipmentCatalog.Definitions.ContainsKey(d.Id))||r.Drops.Sum(d=>d.Weight)*3>=r.Denominator||r.SpecialMinimumValue<1||r.RevealSeconds is <=0 or >5)throw new ArgumentException("Invalid mineral rewards."); return r;}
 public static EquipmentInstance?Roll(IRandomSource random,string species,int floor,string source,bool boosted=false)
 {
  if(floor<26||!Rules.Eligible.Contains(species))return null;
  // Scales every drop weight, which widens the hit range without changing Denominator.
  int multiplier=species=="stone_golem"?3:species=="crypt_wraith"?2:1;
  // Boosted rolls go through SorcererRings.RewardRoll, and an index equal to eligible.Length
  // counts as no drop. Durability is drawn from half the maximum up to the maximum, so a maximum
  // of 41 gives 20 to 41.
  if(boosted){var eligible=Rules.Drops.Where(d=>floor>=EquipmentCatalog.Definitions[d.Id].MinimumFloor).ToArray(); var index=SorcererRings.RewardRoll(random,Rules.Denominator,eligible.Select(d=>d.Weight*multiplier).ToArray(),true); if(index==eligible.Length)return null; var definition=EquipmentCatalog.Definitions[eligible[index].Id]; return new(source+"-mineral",definition,random.NextInclusive(definition.MaximumDurability/2,definition.MaximumDurability));}
  // The roll walks the drops in order, subtracting scaled weights. With Denominator 100, weights 5
  // and 3 and multiplier 2, rolls 1–10 give the first drop, 11–16 the second, and anything higher
  // gives nothing. Drops below their minimum floor are skipped, so the hit range shrinks.
  int roll=random.NextInclusive(1,Rules.Denominator); foreach(var d in Rules.Drops)
  {var definition=EquipmentCatalog.Definitions[d.Id]; if(floor<definition.MinimumFloor)continue; roll-=d.Weight*multiplier; if(roll<=0)return new(source+"-mineral",definition,random.NextInclusive(definition.MaximumDurability/2,definition.MaximumDurability));}
  return null;
 }
 public static bool IsSpecial(LootStack stack)=>stack.Definition.Rarity==Rules.SpecialRarity&&stack.Definition.UnitValueLead>=Rules.SpecialMinimumValue;
}
public sealed record SpecialTreasure(GridPosition Position,string[]Names);
public sealed class TreasureReveal
{
 /// <summary>
 /// Seconds left in the current step.
 /// </summary>
 double remaining;
 public bool Active{get;private set;}
 public bool Revealed{get;private set;}
 public SpecialTreasure?Treasure{get;private set;}
 public string Text=>Revealed?string.Join(", ",Treasure?.Names??[]):"You found something very special!";
 public void Begin(SpecialTreasure treasure){Treasure=treasure;Active=true;Revealed=false;remaining=MineralRewards.Rules.RevealSeconds;}
 /// <summary>
 /// A single call moves at most one step. Any overshoot is dropped because Next resets the timer.
 /// </summary>
 public void Advance(double seconds){if(!double.IsFinite(seconds)||seconds<0)throw new ArgumentOutOfRangeException(nameof(seconds)); if(!Active)return; remaining-=seconds; if(remaining<=0)Next();}
 /// <summary>
 /// The first Next reveals the names for 2 seconds, and the second ends the reveal.
 /// </summary>
 public void Skip(){if(Active)Next();} void Next(){if(Revealed){Active=false;return;} Revealed=true;remaining=2;}
}
