/*
 * Declares fixed sets of named constants for combat sounds, appearance states, music themes and
 * story gestures; none sets explicit values, so each member's number is its position counted from
 * zero.
 */
namespace DungeonsOfDespair;

public enum CombatSound
{
    Fist,
    Wood,
    Metal,
    Hit,
    Miss,
    Break,
    Death,
    Healing,
    Bolt,
    Protection,
    Light,
    SpellFailure
}

public enum HeatherAppearance
{
    Innocent,
    Hostile,
    Redeemed,
    AnalysisProbe
}

public enum MusicTheme
{
    Menu,
    Exploration,
    Combat,
    Settlement,
    Sanctuary,
    Royal
}

public enum StoryGesture
{
    Welcome,
    Congratulations,
    Initiation,
    Rings,
    Relief,
    Reunion,
    Unlock,
    Bow,
    Knighting,
    Escort,
    Guidance,
    Warning,
    Celebration,
    Officiate,
    Teach,
    Guide
}
