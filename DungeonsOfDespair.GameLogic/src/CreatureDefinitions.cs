/*
 * Holds base statistics for every creature species and gathers them into one lookup keyed by id.
 * The first nine are also named properties, so code such as LevelTwoEncounter can use them
 * directly. The later species exist only as dictionary entries. A Creature rolls its hitpoints
 * between the two hitpoint bounds, inclusive, and CombatRules takes damage and defense from these
 * records.
 */
namespace DungeonsOfDespair.GameLogic;

/// <summary>
/// Base statistics; DepthDifficulty and the depth tables scale them by floor and variant.
/// </summary>
public sealed record CreatureDefinition(string Id, string Name, int MinimumHitpoints, int MaximumHitpoints,
    int MinimumDamage, int MaximumDamage, int Defense, int ExperienceReward)
{
    /// <summary>
    /// Init-only and empty by default; each definition below sets it with an object initializer.
    /// </summary>
    public string Description { get; init; } = "";
}

/// <summary>
/// Static initialisers run in textual order, so these properties are set before Definitions uses
/// them. Moved below it, they would still be null when the array is built, and d.Id would throw.
/// </summary>
public static class CreatureDefinitions
{
    /// <summary>
    /// Arguments run id, name, hitpoints min–max, damage min–max, Defense, experience: a Giant Rat
    /// has 4–8 HP, hits for 1–3, has no defense and gives 5 experience.
    /// </summary>
    public static CreatureDefinition GiantRat { get; } = new("giant_rat", "Giant Rat", 4, 8, 1, 3, 0, 5) { Description = "A quick, filthy rodent the size of a dog." };
    public static CreatureDefinition CaveSpider { get; } = new("cave_spider", "Cave Spider", 6, 10, 1, 4, 0, 8) { Description = "A pale hunting spider whose bite carries venom." };
    /// <summary>
    /// Defense 1 comes off each player blow: a weapon roll of 3 with Strength 6 deals 3 + 6/3 − 1 =
    /// 4.
    /// </summary>
    public static CreatureDefinition Goblin { get; } = new("goblin", "Goblin", 9, 14, 2, 5, 1, 12) { Description = "A cunning scavenger that sometimes carries stolen arms." };
    public static CreatureDefinition SkeletonWarrior { get; } = new("skeleton_warrior", "Skeleton Warrior", 14, 20, 3, 6, 2, 20) { Description = "Old bones bound to sword and shield." };
    /// <summary>
    /// Defense 3 can wipe out a light blow: a roll of 2 with Strength 3 gives 2 + 1 − 3 = 0, which
    /// CombatRules raises to the minimum of 1.
    /// </summary>
    public static CreatureDefinition CaveTroll { get; } = new("cave_troll", "Cave Troll", 24, 32, 4, 8, 3, 40) { Description = "A hulking brute that shrugs off light blows." };
    public static CreatureDefinition FallenKnight { get; } = new("fallen_knight", "Fallen Knight", 38, 44, 9, 13, 5, 65) { Description = "A knight in blackened plate who never left the dark." };
    public static CreatureDefinition SlimeCrawler { get; } = new("slime_crawler", "Slime Crawler", 60, 72, 10, 14, 4, 110) { Description = "A creeping mass whose touch festers." };
    public static CreatureDefinition CryptWraith { get; } = new("crypt_wraith", "Crypt Wraith", 70, 84, 12, 17, 6, 140) { Description = "A cold shade that drifts out of sealed tombs." };
    /// <summary>
    /// Its damage roll is 13–18, and a critical doubles it to as much as 36 before Vitality, rings,
    /// spells and armor reduce it.
    /// </summary>
    public static CreatureDefinition StoneGolem { get; } = new("stone_golem", "Stone Golem", 95, 110, 13, 18, 9, 180) { Description = "Living rock, slow to fall and heavy of hand." };

    /// <summary>
    /// Every species that can appear; deep_nether_heather is defined by DepthClimax instead.
    /// </summary>
    public static IReadOnlyDictionary<string, CreatureDefinition> Definitions { get; } = new[]
    {
        GiantRat, CaveSpider, Goblin, SkeletonWarrior, CaveTroll, FallenKnight, SlimeCrawler, CryptWraith, StoneGolem,
        new("undead_brute", "Undead Brute", 120, 140, 17, 22, 11, 220) { Description = "A hulking corpse of heavy blows and thick hide; its wounds carry disease." },
        new("acid_lizardman", "Acid Lizardman", 105, 120, 18, 24, 9, 240) { Description = "A scaled raider whose acid infects every cut." },
        new("ancient_dragon", "Ancient Dragon", 150, 175, 22, 28, 10, 320) { Description = "An old wyrm that breathes fire down open halls." },
        new("phase_wraith", "Phase Wraith", 130, 150, 24, 30, 11, 300) { Description = "A wraith that slips between stone and shadow." },
        new("plague_revenant", "Plague Revenant", 180, 205, 25, 31, 12, 380) { Description = "A returned dead thing steeped in poison and plague." },
        new("fungal_colossus", "Fungal Colossus", 230, 260, 24, 30, 14, 420) { Description = "A towering growth of rot that sheds venomous spores." },
        new("abyssal_serpent", "Abyssal Serpent", 220, 250, 28, 35, 14, 460) { Description = "A venomous serpent that follows prey far beyond sight." },
        new("infernal_sentinel", "Infernal Sentinel", 270, 300, 30, 37, 24, 520) { Description = "A burning warden of the deep gates, heavily armoured." },
        new("dread_lich", "Dread Lich", 240, 270, 33, 40, 15, 580) { Description = "A sorcerer of the dead who casts from afar." },
        new("abyssal_behemoth", "Abyssal Behemoth", 360, 400, 36, 44, 20, 750) { Description = "The largest of the Forsaken giants; rarely more than one per floor." },
        new("rotting_colossus", "Rotting Colossus", 480, 540, 40, 48, 24, 1100) { Description = "A mountain of diseased flesh." },
        new("infernal_drake", "Infernal Drake", 440, 490, 44, 52, 26, 1250) { Description = "A lesser dragon of the abyss that breathes fire." },
        new("shadow_wraith", "Shadow Wraith", 460, 510, 48, 56, 28, 1400) { Description = "Darkness given hunger." },
        new("abyssal_guardian", "Abyssal Guardian", 900, 980, 55, 64, 38, 2500) { Description = "A guardian of the final depths with immense hitpoints and armour." },
        new("void_archon", "Void Archon", 950, 1050, 60, 70, 30, 3500) { Description = "A lord of the void who casts within sight." },
    }.ToDictionary(d => d.Id);
}
