/*
 * Reads and writes one visual preference as a small JSON file. Loading falls back to the default
 * record, with flickering lights on, whenever reading fails. Saving reports failure through its
 * return value instead of throwing.
 */
using System;
using System.IO;
using System.Text.Json;

namespace DungeonsOfDespair;

/// <summary>Holds the local visual preference.</summary>
public sealed record VisualPreferences(bool FlickeringLights = true);

/// <summary>Restores and saves the visual preference through a JSON file.</summary>
public static class VisualPreferencesStore
{
    public static VisualPreferences Load(string path)
    {
        try
        {
            // A file containing only the JSON literal null deserializes to null, so the fallback
            // also yields defaults there.
            return JsonSerializer.Deserialize<VisualPreferences>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or JsonException)
        {
            // A missing file raises FileNotFoundException, an IOException, so a first run lands
            // here and gets defaults.
            return new();
        }
    }

    public static bool Save(string path, VisualPreferences preferences)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The JSON goes to a sibling file first and is then moved over the target with
            // overwrite, so a write that fails partway leaves the earlier file unchanged.
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(preferences));
            File.Move(temporary, path, true);
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
