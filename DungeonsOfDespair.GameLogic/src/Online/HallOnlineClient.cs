/*
 * Fetches public leaderboard rankings over HTTP and posts death entries, keeping the last good
 * rankings in memory and in a JSON cache file. RefreshAsync and SubmitAsync each link the
 * client-wide shutdown token with the caller's token and allow two timeouts plus half a second.
 * Both then try a single-permit gate without waiting, so an overlapping call gets a "busy" result
 * instead of queuing. A refresh first loads the disk cache once and returns fresh in-memory data
 * if it has some; otherwise it respects a cooldown before sending a request. The refresh failure
 * paths handled here go through Fallback, which keeps the previous data and only swaps the status
 * text.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace DungeonsOfDespair.GameLogic.Online;

public sealed class HallOnlineClient : IDisposable
{
    private readonly HttpClient http;
    private readonly Uri endpoint;
    private readonly string directory;
    private readonly TimeProvider time;
    private readonly TimeSpan timeout;
    /// <summary>
    /// Cancelled by Dispose; every public call links to it, so disposal aborts requests that are in
    /// flight.
    /// </summary>
    private readonly CancellationTokenSource shutdown = new();
    /// <summary>
    /// One permit, always taken with a zero wait, so it never blocks a caller.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Set before the read is attempted, so a missing or unreadable cache is not retried for the
    /// client's lifetime.
    /// </summary>
    private bool diskRead;
    private HallFetch latest = new(null, null, "Public rankings have not been retrieved.");
    /// <summary>
    /// MinValue makes the first cooldown check pass.
    /// </summary>
    private DateTimeOffset lastAttempt = DateTimeOffset.MinValue;
    /// <summary>
    /// Digests of payloads the server accepted. They are held only in memory, so the set starts
    /// empty for each client.
    /// </summary>
    private readonly HashSet<string> accepted = [];
    private Uri rankings = HallWire.PublicRankings;

    public HallOnlineClient(string baseUrl, string cacheDirectory, HttpClient http,
        TimeProvider? time = null, TimeSpan? timeout = null, bool publicSubmissions = false)
    {
        // Resolving "/" against PublicRankings keeps only its scheme and host, so submissions go
        // to that host's root. The default timeout is 8 seconds per request.
        endpoint = publicSubmissions ? new Uri(HallWire.PublicRankings, "/") : HallWire.StagingBase(baseUrl);
        directory = cacheDirectory;
        this.http = http;
        this.time = time ?? TimeProvider.System;
        this.timeout = timeout ?? TimeSpan.FromSeconds(8);
    }

    public static HallOnlineClient ForStaging(string baseUrl, string cacheDirectory, HttpClient http,
        TimeProvider? time = null)
    {
        var client = new HallOnlineClient(baseUrl, cacheDirectory, http, time);
        // Standard relative-URI resolution applies, so this path replaces the endpoint's last
        // segment unless the endpoint ends in a slash.
        client.rankings = new Uri(client.endpoint, "api/games/dungeons-of-despair/leaderboards");
        return client;
    }

    public HallFetch Cached => latest;
    private string CachePath => Path.Combine(directory, "public-leaderboards-v1.json");

    /// <summary>
    /// Writes a .tmp sibling and then moves it over the target with overwrite. A reader sees the
    /// old file or the whole new one, never a partial write.
    /// </summary>
    private async Task Atomic(string path, string content, CancellationToken ct)
    {
        Directory.CreateDirectory(directory);
        await File.WriteAllTextAsync(path + ".tmp", content, ct).ConfigureAwait(false);
        File.Move(path + ".tmp", path, true);
    }

    /// <summary>
    /// Only I/O and permission errors are swallowed; every other exception propagates to the
    /// caller.
    /// </summary>
    private static bool IoFailure(Exception e) => e is IOException || e is UnauthorizedAccessException;

    private async Task LoadCache(CancellationToken ct)
    {
        // If the file is absent or HallCache.Load returns null, latest keeps its placeholder.
        if (diskRead) return;
        diskRead = true;
        try
        {
            var path = CachePath;
            if (File.Exists(path)
                && JsonSerializer.Deserialize<CacheFile>(await File.ReadAllTextAsync(path, ct).ConfigureAwait(false), HallWire.Options) is { } file
                && HallCache.Load(file.Json) is { } cached)
                latest = new HallFetch(cached, file.RetrievedUtc, "Showing the last retrieved public rankings (offline).");
        }
        catch (Exception e) when (IoFailure(e)) { }
    }

    private sealed record CacheFile(DateTimeOffset RetrievedUtc, string Json);

    /// <summary>
    /// A GET always goes to the rankings URI and ignores path; other methods build the URI under
    /// the endpoint. Each call gets its own timeout on top of the caller's token.
    /// </summary>
    private async Task<(HttpStatusCode Status, string Body)> Request(HttpMethod method, string path, string? body, CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(timeout);
        using var request = new HttpRequestMessage(method, method == HttpMethod.Get ? rankings
            : new Uri(endpoint, "api/games/dungeons-of-despair/" + path));
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        if (body != null)
        {
            // Bodies over 16384 UTF-8 bytes throw FormatException, which both callers turn into a
            // failure result.
            if (Encoding.UTF8.GetByteCount(body) > 16384) throw new FormatException();
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        }
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
        // ResponseHeadersRead allows this declared-length check before any body is read. The loop
        // below also enforces the cap when the length is absent or understated.
        if (response.Content.Headers.ContentLength is > 65536) throw new FormatException();
        await using var stream = await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[4096]; int read;
        while ((read = await stream.ReadAsync(chunk, linked.Token).ConfigureAwait(false)) > 0)
        {
            // For example, 61440 buffered bytes plus a 4096 chunk reaches exactly 65536 and
            // passes, but any further byte throws.
            if (buffer.Length + read > 65536) throw new FormatException();
            buffer.Write(chunk, 0, read);
        }
        // The status is returned unchecked; callers decide what counts as success.
        return (response.StatusCode, Encoding.UTF8.GetString(buffer.ToArray()));
    }

    public async Task<HallFetch> RefreshAsync(bool manual = false, CancellationToken cancellation = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token, cancellation);
        var ct = linked.Token;
        // With the default 8 s timeout this budget is 16.5 s. WaitAsync stops waiting even if the
        // inner work lags behind the token.
        linked.CancelAfter(timeout + timeout + TimeSpan.FromMilliseconds(500));
        // Only this method's own deadline becomes a Fallback; cancellation by shutdown or by the
        // caller propagates as an exception.
        try { return await ReadRankings(manual, ct).WaitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!shutdown.IsCancellationRequested && !cancellation.IsCancellationRequested) { return Fallback("Rankings request timed out."); }
    }

    private HallFetch Fallback(string reason) => latest with
        { Status = reason + (latest.Data == null ? " Retry rankings or return to exploration." : " Offline/stale public cache shown.") };

    private async Task<HallFetch> ReadRankings(bool manual, CancellationToken ct)
    {
        // Captured once and used both for the freshness check and as the stored retrieval time.
        var now = time.GetUtcNow();
        try { await LoadCache(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return Fallback("Public rankings are busy."); }
        var cooldown = manual ? HallWire.ManualCooldown : HallWire.AutomaticCooldown;
        // Checked before the gate, so fresh data is returned even while another call holds it.
        if (latest.Data is not null && now - latest.RetrievedUtc < HallWire.FreshAge) return latest;
        if (!await gate.WaitAsync(0, ct).ConfigureAwait(false))
            return Fallback("Public rankings are busy.");
        try
        {
            // Re-read under the gate. Recording the attempt before the request means failed
            // attempts also start the cooldown.
            if (time.GetUtcNow() - lastAttempt < cooldown)
                return Fallback("Using the recent public rankings attempt.");
            lastAttempt = time.GetUtcNow();
            var (status, body) = await Request(HttpMethod.Get, "leaderboards", null, ct).ConfigureAwait(false);
            if (status is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable)
                return Fallback("Public rankings are busy.");
            if (status != HttpStatusCode.OK) return Fallback("Public rankings are temporarily unavailable.");
            // Parsing happens before the cache write, so a body rejected here is never saved to
            // disk.
            if (HallCache.Parse(body, now) is not { } list)
                return Fallback("Public rankings response was invalid.");
            // Stores the raw body with its time; LoadCache later rebuilds the data through
            // HallCache.Load.
            await Atomic(CachePath, JsonSerializer.Serialize(new CacheFile(now, body), HallWire.Options), ct).ConfigureAwait(false);
            latest = new HallFetch(list, now, "Public rankings refreshed.");
            return latest;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return Fallback("Public rankings are busy."); }
        catch (FormatException) { return Fallback("Public rankings response was invalid."); }
        catch (HttpRequestException) { return Fallback("Public rankings are temporarily unavailable."); }
        finally { gate.Release(); }
    }

    public async Task<HallSubmit> SubmitAsync(string payload, bool consent, CancellationToken cancellation = default)
    {
        // Consent is checked before the gate, so refusing never blocks other calls.
        if (!consent) return HallSubmit.Fail("Enter, select Submit, and confirm Yes.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token, cancellation);
        var ct = linked.Token;
        linked.CancelAfter(timeout + timeout + TimeSpan.FromMilliseconds(500));
        if (!await gate.WaitAsync(0, ct).ConfigureAwait(false))
            return HallSubmit.Fail("Public rankings are busy.");
        try
        {
            if (HallWire.Canonical(payload) is false) return HallSubmit.Fail("Death entry was incomplete.");
            using var document = JsonDocument.Parse(payload);
            var hash = document.RootElement.GetProperty("submissionKey").GetString()!.ToLowerInvariant();
            // The dedup key hashes the prefixed payload. Only accepted submissions are recorded,
            // so a failed one can be retried, and a repeat of an accepted one returns Ok without
            // network traffic.
            var digestInput = Encoding.UTF8.GetBytes("DOD-Hall-Death-v1:" + payload);
            var digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(digestInput)).ToLowerInvariant();
            if (accepted.Contains(digest)) return HallSubmit.Ok("Public rankings already have this death.");
            var (status, body) = await Request(HttpMethod.Post, "death-submissions", payload, ct).ConfigureAwait(false);
            // Any of 200, 201 or 202 counts as accepted.
            if ((int)status is 200 or 201 or 202)
            {
                accepted.Add(digest);
                return HallSubmit.Ok("Your public death entry was accepted.");
            }
            // Only 429 reads as busy; every other status reports the service as unavailable.
            if (status == HttpStatusCode.TooManyRequests) return HallSubmit.Fail("Public rankings are busy.");
            return HallSubmit.Fail("Public rankings are temporarily unavailable.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return HallSubmit.Fail("Public rankings are busy."); }
        catch (Exception e) when (e is FormatException or ArgumentException or HttpRequestException or JsonException) { return HallSubmit.Fail("Public rankings are temporarily unavailable."); }
        finally { gate.Release(); }
    }

    public void Dispose()
    {
        shutdown.Cancel();
        // The HttpClient passed to the constructor is disposed here, so the caller must not reuse
        // it.
        http.Dispose();
    }
}
