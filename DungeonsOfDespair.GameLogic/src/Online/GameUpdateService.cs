/*
 * Checks a remote JSON manifest for a newer installer and downloads it. CheckAsync reads at most
 * 16 KiB of manifest, validates it and returns it only when its version is above Installed.
 * DownloadAsync validates the release again and streams the installer into a randomly named
 * partial file, capped at the declared size. It checks the file's length and SHA-256 hash before
 * moving it to its final name.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace DungeonsOfDespair.GameLogic.Online;

public sealed class GameUpdateService(HttpClient http)
{
    public const string Product = "DungeonsOfDespair";
    public const string ManifestUrl = "https://updates.example/Products/DungeonsOfDespair/version.json";
    public static readonly Version Installed = new(1, 0, 1);
    const long MaxInstallerBytes = 512L * 1024 * 1024;

    public sealed record Release(string ProductId, string Version, string InstallerUrl, long SizeBytes, string Sha256);
    public static string Filename(Version version) => $"DungeonsOfDespair-{version}-win-x64.msi";
    public static string InstallerUrl(Version version) => "https://updates.example/downloads/DungeonsOfDespair/" + Filename(version);

    public static Version Validate(Release release)
    {
        if (release.ProductId != Product || !Version.TryParse(release.Version, out var version)
            || version.Major != 1 || version.Build < 0 || version.Revision >= 0
            || version.ToString() != release.Version || release.InstallerUrl != InstallerUrl(version)
            || release.SizeBytes <= 0 || release.SizeBytes > MaxInstallerBytes
            || release.Sha256 is not { Length: 64 } || !release.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("Invalid release manifest.");
        return version;
    }

    public async Task<Release?> CheckAsync(CancellationToken ct)
    {
        using var response = await http.GetAsync(ManifestUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (response.StatusCode != System.Net.HttpStatusCode.OK) throw new IOException("Update check unavailable.");
        await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        await CopyBounded(input, buffer, 16 * 1024, ct).ConfigureAwait(false);
        // A JSON null deserializes to null and is rejected here.
        var release = JsonSerializer.Deserialize<Release>(buffer.ToArray(), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException("Empty release manifest.");
        // A valid release at or below Installed yields null, meaning no update.
        return Validate(release) > Installed ? release : null;
    }

    public async Task<string> DownloadAsync(Release release, string directory, CancellationToken ct,
        IProgress<long>? progress = null)
    {
        var version = Validate(release);
        if (version <= Installed) throw new InvalidDataException("A newer release is required.");
        Directory.CreateDirectory(directory);
        var final = Path.Combine(directory, Filename(version));
        // Bytes go to this partial file, so an unverified download never carries the final name.
        var temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            using var response = await http.GetAsync(release.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (response.StatusCode != System.Net.HttpStatusCode.OK) throw new IOException("Download unavailable.");
            await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 81920, true))
            {
                await CopyBounded(input, output, release.SizeBytes, ct, progress).ConfigureAwait(false);
                // CopyBounded rejects extra bytes; this rejects a stream that ended early.
                if (output.Length != release.SizeBytes) throw new InvalidDataException("Incomplete installer.");
                output.Position = 0;
                var digest = await SHA256.HashDataAsync(output, ct).ConfigureAwait(false);
                // Validate already ensured 64 hex digits, so this yields 32 bytes to compare.
                if (!CryptographicOperations.FixedTimeEquals(digest, Convert.FromHexString(release.Sha256)))
                    throw new InvalidDataException("Installer verification failed.");
            }
            // Overwrites an earlier file of the same name. After a successful move the finally
            // block finds nothing to delete; on any failure it removes the partial file.
            File.Move(temporary, final, true);
            return final;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    static async Task CopyBounded(Stream input, Stream output, long limit, CancellationToken ct, IProgress<long>? progress = null)
    {
        var buffer = new byte[81920];
        long total = 0, lastPercent = -1;
        int count;
        while ((count = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            total += count;
            if (total > limit) throw new InvalidDataException("Response exceeds the permitted size.");
            await output.WriteAsync(buffer.AsMemory(0, count), ct).ConfigureAwait(false);
            // Reports the byte total only when the whole percent changes. For example, a limit of
            // 1,000,000 and a total of 81,920 gives 8.
            if (progress != null && 100 * total / limit is var percent && percent != lastPercent)
            { lastPercent = percent; progress.Report(total); }
        }
    }
}
