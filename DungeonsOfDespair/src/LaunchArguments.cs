using System;

namespace DungeonsOfDespair;

/// <summary>Command-line arguments passed to the game; none are read.</summary>
internal static class LaunchArguments
{
    /// <summary>
    /// Always returns an empty array, so callers see no arguments.
    /// </summary>
    internal static string[] Read() => Array.Empty<string>();
}
