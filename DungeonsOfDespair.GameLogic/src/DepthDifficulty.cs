/*
 * Builds a creature's stat block for a given floor and variant (0–2) by adjusting a base
 * definition from SaveSnapshots. Floors 68 and deeper are handed to LowerAbyss or FinalDepths.
 * Shallower floors use the first matching growth rule, each measured from the species' first
 * eligible floor. Eligible sets the floor range each species may appear on, and RewardPercent
 * gives a floor-scaled reward percentage.
 */
using System;

namespace DungeonsOfDespair.GameLogic;

public static class DepthDifficulty
{
    public static CreatureDefinition Definition(string species,int floor,int variant=0)
    {
        var b=SaveSnapshots.CreatureDefinition(species);
        // These three species throw when ineligible even on floors 1–2, where every other species
        // gets its base definition unchecked.
        if((species is "skeleton_warrior"or"cave_troll"or"fallen_knight")&&!Eligible(species,floor))throw new ArgumentException("Species is not eligible at this depth.");
        if(floor<=2)return b;
        // Floors above 98, variants outside 0–2 and ineligible species all fall through to the
        // throw at the end.
        if(floor<=98&&variant is>=0 and<=2&&Eligible(species,floor))
        {
            if(floor>=83)return FinalDepths.Definition(species,floor,variant);
            if(floor>=68)return LowerAbyss.Definition(species,floor,variant);
            // Species listed in ForsakenDepths.FirstFloors scale from that floor: per floor, +3
            // hitpoints and +18 experience, with +1 damage every 5 floors and +1 defense every 6.
            if(ForsakenDepths.FirstFloors.TryGetValue(species,out var f)){int k=floor-f;return b with{MinimumHitpoints=b.MinimumHitpoints+k*3+variant,MaximumHitpoints=b.MaximumHitpoints+k*3+variant,MinimumDamage=b.MinimumDamage+k/5,MaximumDamage=b.MaximumDamage+k/5,Defense=b.Defense+k/6,ExperienceReward=b.ExperienceReward+k*18};}
            // The offsets 35, 38, 41 and 44 match these species' first eligible floors in
            // Eligible, so growth starts at zero there.
            if(floor>=35&&species is"undead_brute"or"acid_lizardman"or"ancient_dragon"or"phase_wraith"){int o=floor-(species=="undead_brute"?35:species=="acid_lizardman"?38:species=="ancient_dragon"?41:44);return b with{MinimumHitpoints=b.MinimumHitpoints+o*3+variant,MaximumHitpoints=b.MaximumHitpoints+o*3+variant,ExperienceReward=b.ExperienceReward+o*12};}
            // Any other species gets int.MaxValue, so the next check never matches it.
            int difficultyStart=species=="slime_crawler"?26:species=="crypt_wraith"?28:species=="stone_golem"?30:int.MaxValue;
            if(floor>=difficultyStart){int d=floor-difficultyStart;return b with{MinimumHitpoints=b.MinimumHitpoints+d*2+variant,MaximumHitpoints=b.MaximumHitpoints+d*2+variant,MinimumDamage=b.MinimumDamage+d/3,MaximumDamage=b.MaximumDamage+d/3,ExperienceReward=b.ExperienceReward+d*8};}
            // Uses fixed numbers instead of the base definition, counted from floor 16; floor 20,
            // variant 0 gives 46–52 hitpoints, 11–15 damage and 85 experience.
            if(species=="fallen_knight")return b with{MinimumHitpoints=38+(floor-16)*2+variant,MaximumHitpoints=44+(floor-16)*2+variant,MinimumDamage=9+(floor-16)/2,MaximumDamage=13+(floor-16)/2,ExperienceReward=65+(floor-16)*5};
            // Floor 10, variant 1: i=8, hitpoints +17, damage +4 (capped at +6 from floor 15),
            // experience ×150/100.
            int i=floor-2,dmg=Math.Min(i,13)/2;
            return b with{MinimumHitpoints=b.MinimumHitpoints+i*2+variant,MaximumHitpoints=b.MaximumHitpoints+i*2+variant,MinimumDamage=b.MinimumDamage+dmg,MaximumDamage=b.MaximumDamage+dmg+(variant==2?1:0),ExperienceReward=floor<=5?b.ExperienceReward:b.ExperienceReward*(100+10*(floor-5))/100};
        }
        throw new ArgumentException("Unsupported depth or creature variant.");
    }
    /// <summary>
    /// Floors 68 and deeper use the deeper tiers' rules, and an unknown species is never eligible.
    /// </summary>
    public static bool Eligible(string species,int floor)=>floor>=83?FinalDepths.Eligible(species,floor):floor>=68?LowerAbyss.Eligible(species,floor):species switch
    {
        "plague_revenant"=>floor is >=46 and<=65,"fungal_colossus"=>floor is >=49 and<=65,"abyssal_serpent"=>floor is >=52 and<=65,"infernal_sentinel"=>floor is >=55 and<=65,"dread_lich"=>floor is >=59 and<=65,"abyssal_behemoth"=>floor is >=62 and<=65,
        "undead_brute"=>floor>=35,"acid_lizardman"=>floor>=38,"ancient_dragon"=>floor>=41,"phase_wraith"=>floor>=44,"slime_crawler"=>floor>=26,"crypt_wraith"=>floor>=28,"stone_golem"=>floor is >=30 and<=45,"fallen_knight"=>floor is >=16 and<=40,
        "skeleton_warrior"=>floor>=6,"cave_troll"=>floor is >=8 and<=38,"giant_rat" or "cave_spider" or "goblin"=>floor>=2,_=>false
    };
    /// <summary>
    /// Each tier's floor is clamped so the bonus stops growing; floor 30 gives 100+15×28=520, while
    /// floor 25 caps at 18 steps for 370.
    /// </summary>
    public static int RewardPercent(int floor)=>floor>=83?1600+35*(Math.Min(floor,98)-83):floor>=68?1100+30*(Math.Min(floor,82)-68):floor>=46?600+20*(Math.Min(floor,65)-46):100+15*Math.Clamp(floor-2,0,floor>=26?30:18);
}
