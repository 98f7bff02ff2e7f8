/*
 * Defines a sound and music preference record with defaults, plus a static store that reads and
 * writes it as JSON. Normalized clamps each level to 0..1 and swaps a NaN or infinite level for
 * that field's default. Load normalizes whatever it reads and returns defaults on IO, permission
 * or JSON errors. Save writes to a sibling ".tmp" file, then moves it over the target, and returns
 * false on IO or permission errors.
 */
using System;
using System.IO;
using System.Text.Json;

namespace DungeonsOfDespair;

/// <summary>
/// A finite, renderer-free audio preference model and its
/// atomically replaced persistence helpers.
/// </summary>
public sealed record AudioPreferences(
    bool MusicEnabled = true,
    bool SoundEnabled = true,
    float Master = 0.8f,
    float Music = 0.5f,
    float Sound = 0.7f)
{
    /// <summary>Clamps all levels and restores independently invalid values.</summary>
    public AudioPreferences Normalized() => this with
    {
        Master = Level(Master, 0.8f),
        Music = Level(Music, 0.5f),
        Sound = Level(Sound, 0.7f)
    };

    /// <summary>
    /// Each level is handled on its own: 1.4 becomes 1, -0.2 becomes 0, and NaN returns the
    /// fallback.
    /// </summary>
    private static float Level(float n, float fallback) =>
        float.IsFinite(n) ? Math.Clamp(n, 0, 1) : fallback;
}

public static class AudioPreferencesStore
{
    public static AudioPreferences Load(string path)
    {
        try
        {
            var loaded = JsonSerializer.Deserialize<AudioPreferences>(File.ReadAllText(path));
            // A file holding the JSON literal null deserializes to null, so defaults are used in
            // that case.
            return (loaded ?? new AudioPreferences()).Normalized();
        }
        catch (Exception e) when (
            e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AudioPreferences();
        }
    }

    public static bool Save(string path, AudioPreferences preferences)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(preferences.Normalized()));
            // The overwrite flag lets the move replace an existing preferences file.
            File.Move(path + ".tmp", path, true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
