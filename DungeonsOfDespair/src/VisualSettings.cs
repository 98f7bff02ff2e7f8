/*
 * Keeps the visual preference in memory, loading it lazily on first use from a per-user JSON file.
 * A launch argument can redirect that file into a per-test folder. Reads and the setter both call
 * Initialize first, so the path and the loaded value are fixed once per process.
 */
using System;
using Godot;

namespace DungeonsOfDespair;

/// <summary>Shares the validated local visual choice.</summary>
public static class VisualSettings
{
    /// <summary>
    /// Null until Initialize has run once.
    /// </summary>
    private static VisualPreferences? preferences;
    /// <summary>
    /// Stays empty until the first read or set triggers Initialize.
    /// </summary>
    public static string Path { get; private set; } = "";

    public static bool FlickeringLights
    {
        get
        {
            Initialize();
            return preferences!.FlickeringLights;
        }
    }

    private static void Initialize()
    {
        if (preferences is not null) return;

        // Slicing from index 15 strips the 15-character prefix "--save-test-id=", leaving only the
        // identifier.
        var identity = Array.Find(
            LaunchArguments.Read(),
            argument => argument.StartsWith("--save-test-id=", StringComparison.Ordinal));
        // Any identifier that does not parse as a GUID aborts startup, so only a GUID-shaped
        // folder name reaches the path below.
        if (identity is not null &&
            !Guid.TryParse(identity[15..], out _))
        {
            throw new InvalidOperationException("Invalid disposable test identity.");
        }
        Path = ProjectSettings.GlobalizePath(identity is null
            ? "user://visual-settings.json"
            : "user://validation/" + identity[15..] + "/visual-settings.json");
        preferences = VisualPreferencesStore.Load(Path);
    }

    public static bool SetFlickeringLights(bool enabled)
    {
        Initialize();
        preferences = preferences! with { FlickeringLights = enabled };
        // The in-memory value is already changed even when this returns false, so the choice holds
        // for this session but is lost on restart.
        return VisualPreferencesStore.Save(Path, preferences);
    }
}
