using System.Net.Http.Json;
using System.Text.Json;
using Bralavo.Licensing.Contracts;
using DungeonsOfDespair.GameLogic.Online;

namespace DungeonsOfDespair.GameLogic.Licensing;

/// <summary>
/// Where the licence service is; without an address activation is not configured and only the
/// free edition (and any entitlement already stored and verified) applies.
/// </summary>
public sealed record AdventureActivationOptions(Uri? ServiceUrl)
{
    public bool IsConfigured => ServiceUrl is not null;
}

/// <summary>
/// Activates, refreshes and deactivates this device with the licence service, and keeps the
/// device id and the stored activation under one directory. Every entitlement the service sends
/// goes through AdventureLicense.Verify before it counts or is stored.
/// </summary>
public sealed class AdventureActivationClient
{
    /// <summary>The licence service's base address, e.g. http://127.0.0.1:5071/; unset means not configured.</summary>
    public const string ServiceSetting = "DUNGEONS_LICENSE_SERVICE_URL";
    private const string KeyPrefix = "DODG";
    private static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(15);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    // The public keys that check the service's signatures belong to the production build and are
    // not in this source, so no entitlement document verifies here.
    private static readonly IReadOnlyDictionary<string, byte[]> Keys = new Dictionary<string, byte[]>();

    private sealed record Stored(Guid DeviceId, Guid? ActivationId, SignedEntitlement? Entitlement);

    private readonly AdventureActivationOptions options;
    private readonly string directory;
    private readonly HttpClient http;
    private Stored stored = new(Guid.NewGuid(), null, null);
    private DateTimeOffset refreshAt;
    private string? message;

    public AdventureActivationClient(AdventureActivationOptions options, string directory, HttpClient http)
    {
        this.options = options;
        this.directory = directory;
        this.http = http;
    }

    public static AdventureActivationOptions ProductionOptions { get; } = new(
        Uri.TryCreate(Environment.GetEnvironmentVariable(ServiceSetting), UriKind.Absolute, out var url) ? url : null);

    public static AdventureActivationClient CreateProduction(string directory)
        => new(ProductionOptions, directory, new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
            { Timeout = TimeSpan.FromSeconds(15) });

    public AdventureEntitlement Current { get; private set; } = new(LicenseState.Unlicensed, null);
    public bool Configured => options.IsConfigured;
    public bool HasActivation => stored.ActivationId is not null;
    public string Message => message ?? (Configured ? AdventureLicense.Status : "License activation is unavailable in this build. " + AdventureLicense.Status);
    public bool RefreshDue => Configured && HasActivation && DateTimeOffset.UtcNow >= refreshAt;
    private string StatePath => Path.Combine(directory, "activation.json");

    /// <summary>
    /// Offline only and never throws: a missing or unreadable file starts a new device with no
    /// activation.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            Directory.CreateDirectory(directory);
            if (File.Exists(StatePath) && JsonSerializer.Deserialize<Stored>(await File.ReadAllTextAsync(StatePath).ConfigureAwait(false), Json) is { } loaded && loaded.DeviceId != Guid.Empty)
                stored = loaded;
            else await Save(stored).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        Current = Verified(false);
        Due(DateTimeOffset.MinValue);
    }

    public async Task<bool> ActivateAsync(string licenseKey)
    {
        // A malformed key is refused here, before anything is sent.
        if (!ProductLicenseKey.TryParse(licenseKey, KeyPrefix, out _))
        {
            message = "That is not a valid DODG license key. Check the key in your license email.";
            return false;
        }
        var reply = await Post("api/licensing/v3/activations", new ActivationRequest(ProductLicenseKey.Normalize(licenseKey, KeyPrefix),
            AdventureLicense.ProductId, AdventureLicense.MajorVersion, stored.DeviceId, GameUpdateService.Installed.ToString())).ConfigureAwait(false);
        if (reply is null) return false;
        // A refusal, or a document that does not verify, leaves the current state as it was.
        if (reply is { Succeeded: true, Entitlement: { } doc, ActivationId: { } id } && id == doc.Entitlement?.ActivationId
            && AdventureLicense.Verify(doc, Keys, stored.DeviceId, DateTimeOffset.UtcNow) is { State: LicenseState.Active } verified)
        {
            await Save(stored with { ActivationId = id, Entitlement = doc }).ConfigureAwait(false);
            Current = verified;
            message = null;
            Due(DateTimeOffset.MinValue);
            return Current.FullAdventure;
        }
        message = reply.Message ?? "Activation was refused.";
        return false;
    }

    /// <summary>
    /// A service that cannot be reached keeps a verified entitlement (as ServiceUnavailable); an
    /// explicit answer replaces it.
    /// </summary>
    public async Task<bool> RefreshAsync()
    {
        if (stored.ActivationId is not { } id) return Current.FullAdventure;
        var reply = await Post("api/licensing/v3/refresh", new RefreshRequest(id, AdventureLicense.ProductId,
            AdventureLicense.MajorVersion, stored.DeviceId, GameUpdateService.Installed.ToString())).ConfigureAwait(false);
        if (reply is null)
        {
            Current = Verified(true);
            refreshAt = DateTimeOffset.UtcNow + RetryAfter;
            return Current.FullAdventure;
        }
        var result = reply is { Succeeded: true, Entitlement: { } doc }
            ? AdventureLicense.Verify(doc, Keys, stored.DeviceId, DateTimeOffset.UtcNow)
            : new AdventureEntitlement(reply.State, null);
        await Save(stored with { Entitlement = result.State == LicenseState.Active ? reply.Entitlement : null }).ConfigureAwait(false);
        Current = result;
        message = result.State == LicenseState.Active ? null : reply.Message;
        Due(DateTimeOffset.UtcNow + RetryAfter);
        return Current.FullAdventure;
    }

    public async Task<bool> DeactivateAsync()
    {
        if (stored.ActivationId is not { } id) return false;
        var reply = await Post("api/licensing/v3/deactivations", new DeactivationRequest(id, stored.DeviceId)).ConfigureAwait(false);
        if (reply is null) return false;
        if (!reply.Succeeded)
        {
            message = reply.Message ?? "Deactivation was refused.";
            return false;
        }
        await Save(stored with { ActivationId = null, Entitlement = null }).ConfigureAwait(false);
        Current = new AdventureEntitlement(LicenseState.Unlicensed, null);
        message = null;
        return true;
    }

    private AdventureEntitlement Verified(bool unavailable) => stored.Entitlement is { } doc
        ? AdventureLicense.Verify(doc, Keys, stored.DeviceId, DateTimeOffset.UtcNow, unavailable)
        : new AdventureEntitlement(stored.ActivationId is null ? LicenseState.Unlicensed : LicenseState.NotActivated, null);

    /// <summary>
    /// The next refresh is the earlier of the document's two check times (none: never), or
    /// otherwise when there is no usable document.
    /// </summary>
    private void Due(DateTimeOffset otherwise)
    {
        var e = Current.FullAdventure ? stored.Entitlement?.Entitlement : null;
        refreshAt = e is null ? otherwise
            : new[] { e.RefreshAfterUtc, e.RevocationCheckAfterUtc }.Min() ?? DateTimeOffset.MaxValue;
    }

    /// <summary>
    /// Returns the service's answer, or null (with Message set) when it is not configured, cannot
    /// be reached, fails with 5xx or answers with something other than a LicenseApiResponse.
    /// </summary>
    private async Task<LicenseApiResponse?> Post<T>(string path, T request)
    {
        if (options.ServiceUrl is not { } service)
        {
            message = "License activation is unavailable in this build.";
            return null;
        }
        try
        {
            var address = new Uri(service.AbsoluteUri.EndsWith('/') ? service : new Uri(service.AbsoluteUri + "/"), path);
            using var response = await http.PostAsJsonAsync(address, request, Json).ConfigureAwait(false);
            if ((int)response.StatusCode < 500
                && await response.Content.ReadFromJsonAsync<LicenseApiResponse>(Json).ConfigureAwait(false) is { } reply)
                return reply;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException) { }
        message = "License server unavailable. Try again later.";
        return null;
    }

    /// <summary>Writes a sibling .tmp file and moves it over the target; a failed write keeps the state in memory only.</summary>
    private async Task Save(Stored state)
    {
        stored = state;
        try
        {
            Directory.CreateDirectory(directory);
            await File.WriteAllTextAsync(StatePath + ".tmp", JsonSerializer.Serialize(state, Json)).ConfigureAwait(false);
            File.Move(StatePath + ".tmp", StatePath, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
