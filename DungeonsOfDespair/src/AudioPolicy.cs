using System;
using System.Collections.Generic;

namespace DungeonsOfDespair;

/// <summary>
/// Pure, scene-independent selection and throttling policy for the audio
/// boundary. All time is explicit and redundant cues are suppressed before a
/// playback operation is attempted.
/// </summary>
public static class AudioThreatPolicy
{
    /// <summary>
    /// A monster is adjacent, or pursuing within a bounded range.
    /// </summary>
    public static bool Engaged(bool alive, int distance, bool pursuing, bool adjacent) =>
        alive && (adjacent && distance <= 1 || pursuing && distance <= 10);
}

public sealed class MusicDirector
{
    ulong lastThreat;
    int previousFloor = -1;
    bool held;
    public MusicTheme Select(int floor, bool engaged, bool menu, ulong milliseconds)
    {
        // Changing floor or opening the menu clears the combat hold, so combat music never carries
        // over to a new floor.
        if (floor != previousFloor || menu) { held = false; previousFloor = floor; }
        if (engaged) { held = true; lastThreat = milliseconds; }
        if (menu) return MusicTheme.Menu;
        // Royal and Settlement floors take priority over combat, so an engagement there never
        // switches the theme.
        if (floor == 100) return MusicTheme.Royal;
        if (floor is 1 or 34 or 67) return MusicTheme.Settlement;
        // Combat music lingers for 2000 ms after the last engaged call; a threat at 5000 keeps
        // Combat until 6999.
        if (held && milliseconds - lastThreat < 2000) return MusicTheme.Combat;
        return floor is 33 or 66 ? MusicTheme.Sanctuary : MusicTheme.Exploration;
    }
}

public sealed class AudioCueGate
{
    readonly Dictionary<string, ulong> previous = new();
    ulong window;
    int burst;
    public bool Allow(string cue, ulong now)
    {
        // The same cue repeated within 80 ms is dropped without counting toward the burst.
        if (previous.TryGetValue(cue, out var old) && now - old < 80) return false;
        // Windows are 80 ms long and start at the first allowed-or-checked call after the previous
        // one expires.
        if (now - window >= 80) { window = now; burst = 0; }
        // At most three distinct cues pass per window; a rejected cue does not update its
        // timestamp.
        if (burst >= 3) return false;
        previous[cue] = now; burst++; return true;
    }
}

/// <summary>
/// A failure-tolerant cache: when loading fails, the failure is remembered and
/// playback is safely skipped without retrying.
/// </summary>
public sealed class AudioResourceCache<T> where T : class
{
    readonly System.Func<string, T> loader;
    readonly Dictionary<string, T?> cached = new();

    public AudioResourceCache(System.Func<string, T> loader) => this.loader = loader;

    public T? Get(string path)
    {
        if (cached.TryGetValue(path, out var value)) return value;
        // A failed load is cached as null, so later calls return null without calling the loader
        // again.
        try { value = loader(path); } catch { value = default; }
        cached[path] = value;
        return value;
    }
}
