/*
 * Times a 1.4-second gesture pose for a story NPC and picks the gesture from changes in three
 * warrior flags. Callers feed frame time through Advance and read Amount as the pose weight.
 */
using System;

namespace DungeonsOfDespair;

public sealed class StoryNpcPoseClock
{
    public const double Duration = 1.4;
    /// <summary>
    /// Starting at Duration leaves the clock inactive until Play is called.
    /// </summary>
    private double elapsed = Duration;

    public double IdleTime { get; private set; }
    public StoryGesture Gesture { get; private set; }
    public bool Released { get; private set; }
    public bool Escort { get; private set; }
    public bool Unlocked { get; private set; }
    public int GesturesStarted { get; private set; }

    public bool Active => elapsed < Duration;
    /// <summary>
    /// Rises and falls as a sine arc: at 0.35 s it is sin(π/4) ≈ 0.71, peaks at 1 at 0.7 s and
    /// returns to 0 at 1.4 s.
    /// </summary>
    public float Amount => Active ? (float)Math.Sin(elapsed / Duration * Math.PI) : 0;

    public StoryNpcPoseClock(bool released = false, bool escort = false, bool unlocked = false)
    {
        Released = released;
        Escort = escort;
        Unlocked = unlocked;
    }

    public void Play(StoryGesture gesture)
    {
        // Repeating the running gesture does not restart or count it; a different gesture restarts
        // the clock.
        if (Active && Gesture == gesture)
        {
            return;
        }
        Gesture = gesture;
        elapsed = 0;
        GesturesStarted++;
    }

    public void ObserveWarrior(bool released, bool escort, bool unlocked)
    {
        // Only a flag turning on triggers a gesture, with Unlock before Reunion before Relief and
        // at most one per call; all flags are stored afterwards either way.
        if (unlocked && !Unlocked)
        {
            Play(StoryGesture.Unlock);
        }
        else if (escort && !Escort && released)
        {
            Play(StoryGesture.Reunion);
        }
        else if (released && !Released)
        {
            Play(StoryGesture.Relief);
        }
        Released = released;
        Escort = escort;
        Unlocked = unlocked;
    }

    public void Advance(double delta, bool nearby)
    {
        // Negative deltas count as zero; IdleTime grows only while nearby.
        delta = Math.Max(0, delta);
        if (nearby)
        {
            IdleTime += delta;
        }
        elapsed = Math.Min(Duration, elapsed + delta);
    }
}
