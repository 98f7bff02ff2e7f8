using System.Text.Json;

namespace DungeonsOfDespair.GameLogic.Online;

/// <summary>
/// Reads a rankings body through HallWire.Parse, giving null instead of an exception when the body
/// is malformed or fails a check.
/// </summary>
public static class HallCache
{
    public static HallLists? Parse(string body, DateTimeOffset now)
    {
        try { return HallWire.Parse(body, now); }
        catch (Exception e) when (e is FormatException or JsonException or KeyNotFoundException or InvalidOperationException or ArgumentException) { return null; }
    }

    // The cached raw body is checked again, against the current clock, when it is read back.
    public static HallLists? Load(string json) => Parse(json, DateTimeOffset.UtcNow);
}
