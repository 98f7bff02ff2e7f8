/*
 * Exercises the Hall rankings client and the game updater against local servers on a free loopback
 * port. ToStandIn rewrites each outgoing request onto that local prefix while keeping path and
 * query, so both clients are built with their usual base addresses. The Hall tests refresh the
 * four ranking boards, then read them back from the on-disk cache after the server is gone, and
 * check that a submitted completion shows up in the boards. The update tests publish an installer
 * and a version.json manifest into the temp folder handed to UpdateServerStandIn. They then expect
 * a matching release to download intact, and a wrong hash or an installer URL on another host to
 * be refused.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using DungeonsOfDespair.GameLogic;
using DungeonsOfDespair.GameLogic.Online;
using DungeonsOfDespair.Stubs;
using Xunit;

namespace DungeonsOfDespair.Tests;

public sealed class OnlineTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory gives each test instance a unique folder; Dispose removes it together
    /// with every cache, manifest and download written inside it.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("dod-online-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    // The clients keep the addresses they build; only scheme, host and port move to the stand-in.
    private sealed class ToStandIn(string prefix) : DelegatingHandler(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    {
        // The inner handler follows no redirects and keeps no cookies, so every request reaches
        // the local server exactly as rewritten.
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Scheme, host and port come from the prefix, and only PathAndQuery is kept from the
            // original URI; a request for /rankings?page=1 goes to the prefix with that same path
            // and query.
            request.RequestUri = new Uri(new Uri(prefix), request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }

    private static string LocalPrefix()
    {
        // Port 0 makes the operating system choose a free port, which is read back and released;
        // the returned prefix ends in a slash so that Uri combining keeps the whole path.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    // Built as HallNetwork builds it, with the base URL that hall-staging.json holds.
    private HallOnlineClient Hall(string prefix) => new("https://staging.hall.example/", Path.Combine(folder, "hall"), new HttpClient(new ToStandIn(prefix)));

    [Fact]
    public async Task RankingsAreReadIntoTheFourBoardsAndKeptForOffline()
    {
        var prefix = LocalPrefix();
        // The server is disposed when this block ends, so the second client below finds no server.
        await using (new HallServerStandIn(prefix))
        using (var client = Hall(prefix))
        {
            var fetch = await client.RefreshAsync();
            Assert.Equal("Public rankings refreshed.", fetch.Status);
            // The boards come back in exactly the order of HallWire.Categories.
            Assert.Equal(HallWire.Categories, fetch.Data!.Lists.Select(l => l.Category));
        }
        // With the server gone, a new client shows the rankings cached on disk.
        using var offline = Hall(prefix);
        // With the server gone, a manual refresh falls back to the rankings the first client
        // cached under the same folder, and the status says so.
        var cached = await offline.RefreshAsync(manual: true);
        Assert.Equal("Showing the last retrieved public rankings (offline).", cached.Status);
        Assert.Equal(4, cached.Data!.Lists.Count);
    }

    [Fact]
    public async Task AcceptedSubmissionShowsInTheRankings()
    {
        var prefix = LocalPrefix();
        await using var server = new HallServerStandIn(prefix);
        using var client = Hall(prefix);
        // The assertions below expect the 57 to appear as the value on board index 3 and the 500
        // as donations on board index 2.
        var completion = new CompletionSave(Guid.NewGuid(), DateTimeOffset.UtcNow.AddMinutes(-1), 57, 1200, 900, 500, 100);
        var payload = HallWire.Submission(completion, RoyalRepayment.NoDebt, "Aria");

        // Submitting with consent is expected to be accepted and then to appear on the next
        // refresh.
        var receipt = await client.SubmitAsync(payload, consent: true);

        Assert.True(receipt.Accepted, receipt.Status);
        var lists = (await client.RefreshAsync()).Data!.Lists;
        Assert.Equal(("Aria", "57"), (lists[3].Rows.Single().Name, lists[3].Rows.Single().Value));
        Assert.Equal("500", lists[2].Rows.Single().Donations);
    }

    private GameUpdateService.Release Publish(byte[] installer, string? sha256 = null, string? url = null)
    {
        var version = new Version(1, 0, 2);
        File.WriteAllBytes(Path.Combine(folder, GameUpdateService.Filename(version)), installer);
        var release = new GameUpdateService.Release(GameUpdateService.Product, "1.0.2", url ?? GameUpdateService.InstallerUrl(version),
            installer.Length, sha256 ?? Convert.ToHexString(SHA256.HashData(installer)));
        // JsonSerializerOptions.Web writes camelCase property names.
        File.WriteAllText(Path.Combine(folder, "version.json"), JsonSerializer.Serialize(release, JsonSerializerOptions.Web));
        return release;
    }

    [Fact]
    public async Task NewerReleaseIsOfferedAndItsDownloadVerified()
    {
        var prefix = LocalPrefix();
        await using var server = new UpdateServerStandIn(prefix, folder);
        // Random bytes make the byte-for-byte comparison after the download meaningful.
        var installer = RandomNumberGenerator.GetBytes(200_000);
        Publish(installer);
        var updates = new GameUpdateService(new HttpClient(new ToStandIn(prefix)));

        var release = await updates.CheckAsync(CancellationToken.None);
        // CheckAsync finds the newer release in the manifest, and DownloadAsync saves it under the
        // updates folder and returns the file's path.
        var path = await updates.DownloadAsync(release!, Path.Combine(folder, "updates"), CancellationToken.None);

        Assert.Equal("DungeonsOfDespair-1.0.2-win-x64.msi", Path.GetFileName(path));
        Assert.Equal(installer, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task WrongHashOrMalformedManifestIsRefused()
    {
        var prefix = LocalPrefix();
        await using var server = new UpdateServerStandIn(prefix, folder);
        var updates = new GameUpdateService(new HttpClient(new ToStandIn(prefix)));
        var downloads = Path.Combine(folder, "updates");

        // The published hash does not match the bytes 1, 2, 3, so the download must throw
        // InvalidDataException.
        var tampered = Publish([1, 2, 3], sha256: new string('0', 64));
        await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAsync(tampered, downloads, CancellationToken.None));
        // GetFiles would throw if the folder were missing, so the folder exists, yet the failed
        // download left no file in it.
        Assert.Empty(Directory.GetFiles(downloads));

        // A manifest that points the installer at another address is refused at the check.
        Publish([1, 2, 3], url: "https://elsewhere.example/DungeonsOfDespair-1.0.2-win-x64.msi");
        // The foreign URL is caught by CheckAsync, before any download is attempted.
        await Assert.ThrowsAsync<InvalidDataException>(() => updates.CheckAsync(CancellationToken.None));
    }
}
