/*
 * Keeps one lazily created online client for the public rankings, shared by all calls. Fetch and
 * Submit run its calls on the thread pool and turn any failure other than out-of-memory into a
 * result that carries a user-facing message. Shutdown disposes the client, so the next access
 * builds a fresh one.
 */
using System;
using System.Text.Json;
using System.Net.Http;
using System.Threading.Tasks;
using DungeonsOfDespair.GameLogic.Online;
using Godot;
using HttpClient = System.Net.Http.HttpClient;

namespace DungeonsOfDespair;

public static class HallNetwork
{
    static HallOnlineClient? client;

    public static string DestinationHost => "hall.example";

    static HallOnlineClient Client
    {
        get
        {
            if (client != null) return client;
            // The base address is read from a bundled JSON config, and responses are cached under
            // the user data folder. The handler does not follow redirects.
            using var document = JsonDocument.Parse(FileAccess.GetFileAsString("res://GameData/hall-staging.json"));
            string baseUrl = document.RootElement.GetProperty("BaseUrl").GetString()!;
            string cache = ProjectSettings.GlobalizePath("user://hall-staging-cache");
            return client = new HallOnlineClient(baseUrl, cache, new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }));
        }
    }

    public static async Task<HallFetch> Fetch(bool manual = false)
    {
        // The client is resolved on the calling thread before the work moves to the thread pool.
        try { var service = Client; return await Task.Run(() => service.RefreshAsync(manual)); }
        catch (Exception error) when (error is not OutOfMemoryException) { return new HallFetch(null, null, "Public rankings unavailable. Retry rankings or return to exploration."); }
    }

    public static async Task<HallSubmit> Submit(string payload, bool consent)
    {
        try { var service = Client; return await Task.Run(() => service.SubmitAsync(payload, consent)); }
        catch (Exception error) when (error is not OutOfMemoryException) { return new HallSubmit(false, "Submission unavailable; acceptance is unknown. Retrying uses the same reference."); }
    }

    public static void Shutdown() { client?.Dispose(); client = null; }
}
