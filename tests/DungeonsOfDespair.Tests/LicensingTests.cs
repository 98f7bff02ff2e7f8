/*
 * Checks the activation client's startup and key handling without reaching any outside licensing
 * service. A fresh directory with no stored activation yields the free edition. A malformed key is
 * refused locally before any HTTP request is made. A well-formed random key sent to a local
 * LicenseServerStandIn is refused, and the edition stays free. Each test instance owns its own
 * temporary directory, which Dispose deletes.
 */
using System.Net;
using System.Net.Sockets;
using Bralavo.Licensing.Contracts;
using DungeonsOfDespair.GameLogic;
using DungeonsOfDespair.GameLogic.Licensing;
using DungeonsOfDespair.GameLogic.ServerIntegration;
using DungeonsOfDespair.Stubs;
using Xunit;

namespace DungeonsOfDespair.Tests;

public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// A new GUID per test instance keeps tests from reading each other's stored activation files.
    /// </summary>
    private readonly string directory = Path.Combine(Path.GetTempPath(), "dod-licensing-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The directory is deleted only if something actually created it.
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
    }

    /// <summary>
    /// Counts every request and fails it, so a test can prove that the client made no network call.
    /// </summary>
    private sealed class CountingHandler : HttpMessageHandler
    {
        public int Calls;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Calls++;
            throw new HttpRequestException("No request is expected.");
        }
    }

    private static int FreePort()
    {
        // Binding port 0 lets the operating system pick a free loopback port, which is read back
        // and then released for the server to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task StartupWithoutStoredActivationIsTheFreeEdition()
    {
        var client = AdventureActivationClient.CreateProduction(directory);
        await client.InitializeAsync();
        // UseVerified publishes the client's state as AdventureLicense.Current, which the next two
        // assertions read.
        AdventureLicense.UseVerified(client.Current);
        Assert.Equal(LicenseState.Unlicensed, client.Current.State);
        Assert.False(AdventureLicense.Current.FullAdventure);
        Assert.StartsWith("Free Edition", AdventureLicense.Status);
    }

    [Fact]
    public async Task MalformedKeyIsRefusedWithoutARequest()
    {
        var handler = new CountingHandler();
        var client = new AdventureActivationClient(new(new Uri("http://licensing.invalid/")), directory, new HttpClient(handler));
        await client.InitializeAsync();
        // Right length and prefix, but "01" is outside the key alphabet, so the checksum fails.
        Assert.False(await client.ActivateAsync("DODG-2345-6789-ABCD-EF01"));
        // Zero calls shows that the key format check runs locally, before any request is made.
        Assert.Equal(0, handler.Calls);
        Assert.Contains("not a valid DODG license key", client.Message);
    }

    [Fact]
    public async Task StandInRefusesAWellFormedKeyAndTheEditionStaysFree()
    {
        var prefix = $"http://127.0.0.1:{FreePort()}/";
        await using var server = new LicenseServerStandIn(prefix);
        var client = new AdventureActivationClient(new(new Uri(prefix)), directory, new HttpClient());
        await client.InitializeAsync();
        // A random key of the right shape: it passes the local format check and nothing else.
        Assert.False(await client.ActivateAsync(ProductLicenseKey.Create("DODG").Value));
        Assert.Contains("refused", client.Message);
        Assert.False(client.Current.FullAdventure);
        // A refused key leaves the edition free and stores no activation.
        Assert.False(client.HasActivation);
    }
}
