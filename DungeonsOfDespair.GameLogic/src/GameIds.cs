namespace DungeonsOfDespair.GameLogic;

/// <summary>Creature ids with special rules; const so they work in is-patterns.</summary>
public static class DirectorIds
{
    public const string UndeadBrute = "undead_brute", AcidLizardman = "acid_lizardman", AncientDragon = "ancient_dragon",
        PhaseWraith = "phase_wraith", PlagueRevenant = "plague_revenant", FungalColossus = "fungal_colossus",
        AbyssalSerpent = "abyssal_serpent", InfernalSentinel = "infernal_sentinel", DreadLich = "dread_lich",
        AbyssalBehemoth = "abyssal_behemoth", InfernalDrake = "infernal_drake";
}

/// <summary>Ring ids of rings.json; const so they work in is-patterns.</summary>
public static class RingIds
{
    public const string ModerateStrength = "ring_moderate_strength", GreatStrength = "ring_great_strength", Wisdom = "ring_wisdom",
        Magica = "ring_magica", Protection = "ring_protection", Regeneration = "ring_regeneration";
}
