/*
 * Holds the active world session, or a standalone encounter when there is no world. Both switching
 * paths refuse to run while SaveCoordinator is busy.
 */
using System;
using DungeonsOfDespair.GameLogic;
using Godot;

namespace DungeonsOfDespair;

public static class GameSession
{
    static CombatEncounter standalone;
    public static WorldSession World { get; private set; }
    /// <summary>
    /// The getter is false when no GameAudio exists, and the setter then does nothing. Otherwise
    /// the setter saves the new setting straight away.
    /// </summary>
    public static bool SoundMuted { get => GameAudio.Instance?.Preferences.SoundEnabled == false; set { var a = GameAudio.Instance; if (a != null) a.SetPreferences(a.Preferences with { SoundEnabled = !value }); } }

    public static bool InteractionHeld { get; set; }

    public static CombatEncounter Current
    {
        // The world's encounter takes precedence over the standalone one.
        get => World?.Current ?? standalone;
        set
        {
            if (SaveCoordinator.Busy) throw new InvalidOperationException("Cannot switch characters while save processing is busy.");
            World = null; standalone = value; InteractionHeld = false;
        }
    }

    public static void Begin(WorldSession world)
    {
        if (SaveCoordinator.Busy) throw new InvalidOperationException("Cannot switch characters while save processing is busy.");
        var previous = World;
        if (previous != null)
        {
            // The new world takes over playtime and trial state from the world it replaces.
            world.ContinuePlaytimeFrom(previous);
            SaveCoordinator.TrialHandoff(previous, world);
        }
        world.ApplyEditionBoundary();
        // A relocated world needs an empty rescue slot, and it cancels the pending arrival save.
        if (world.EditionRelocated) { SaveCoordinator.RequireEmptyRescueSlot = true; SaveCoordinator.PendingArrivalSave = false; }
        World = world;
        standalone = null;
    }
}
