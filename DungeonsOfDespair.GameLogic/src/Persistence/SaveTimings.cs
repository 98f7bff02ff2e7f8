using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace DungeonsOfDespair.GameLogic.Persistence;

/// <summary>Optional stage timings for the save path; nothing is reported until a listener is set.</summary>
public static class SaveTimings
{
    /// <summary>
    /// Receives (stage, milliseconds, files). A plain static box, so scopes on worker threads reach
    /// the same listener.
    /// </summary>
    public static readonly StrongBox<Action<string, double, int>?> Listener = new();

    /// <summary>Times the stage until the returned scope is disposed.</summary>
    public static IDisposable Measure(string stage, int files = 0) => new Scope(stage, files);

    private sealed class Scope(string stage, int files) : IDisposable
    {
        private readonly long started = Stopwatch.GetTimestamp();
        public void Dispose() => Listener.Value?.Invoke(stage, Stopwatch.GetElapsedTime(started).TotalMilliseconds, files);
    }
}
