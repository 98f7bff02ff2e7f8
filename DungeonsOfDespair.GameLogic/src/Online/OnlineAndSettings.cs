/*
 * Builds the JSON that submits a finished Level 100 character to the hall, checks whether a
 * payload is in exactly that form, and turns a leaderboard response into four validated ranking
 * lists with display text. The overload taking a WorldSession picks the completion and hall
 * identity, then passes to the overload that derives the character reference and submission key
 * through CompletionReference and writes fields in the SubmissionFields order that Canonical
 * checks. Parse rejects anything outside fixed size, depth, time, rank and category rules, then
 * returns lists in Categories order for FormatValue and PreviewRow, whose category indices follow
 * that order.
 */
namespace DungeonsOfDespair.GameLogic.Online;

using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public static class HallWire
{
    public const string Api = "api/games/dungeons-of-despair/";
    public static readonly Uri PublicRankings = new("https://hall.example/api/games/dungeons-of-despair/leaderboards");
    /// <summary>
    /// Categories and DisplayTitles are parallel by index, and FormatValue's indices 0 and 3 mean
    /// the first and last entries here.
    /// </summary>
    public static readonly string[] Categories = ["Fastest Completion", "Greatest Wealth", "Most Generous", "Highest Character Level"];
    public static readonly string[] DisplayTitles = ["Fastest Adventurers", "Wealthiest Adventurers", "Most Generous", "Highest-Level Adventurers"];
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    // Rankings younger than FreshAge are shown without a request; after an attempt, a manual
    // refresh waits ManualCooldown and an automatic one AutomaticCooldown.
    public static readonly TimeSpan FreshAge = TimeSpan.FromMinutes(1), ManualCooldown = TimeSpan.FromSeconds(10), AutomaticCooldown = TimeSpan.FromMinutes(1);
    // Rewrites a parsed payload compactly; Submission's text is ASCII and its dates keep a raw '+'.
    static readonly JsonSerializerOptions Compact = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// Must list the dictionary keys in Submission in the same order, because Canonical compares
    /// names as a sequence; a new field needs both places changed.
    /// </summary>
    static readonly string[] SubmissionFields = ["version", "characterReference", "submissionKey", "publicName", "completedUtc", "activeMilliseconds", "characterLevel", "experience", "recordedTurns", "creaturesDefeated", "coins", "equipped", "inventory", "residence", "totalWealth", "donations", "forgiven", "repayment", "completedLevel100"];

    public static Uri StagingBase(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.Host == "staging.hall.example" && uri.Port == 443 && uri.UserInfo.Length == 0 && uri.AbsolutePath == "/" && uri.Query.Length == 0 && uri.Fragment.Length == 0
            ? uri
            : throw new ArgumentException("Only https://staging.hall.example/ is permitted in this integration phase.");

    public static string CompletionReference(CompletionSave completion)
    {
        // A null or empty Guid throws; the "N" format gives 32 hex digits without hyphens, so one
        // id always yields the same 64-character uppercase hash.
        var id = completion.CharacterId is { } value && value != Guid.Empty ? value : throw new ArgumentException("This historical character has no stable identity and cannot be submitted.");
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"DOD-HALL-2:{id:N}")));
    }

    public static string Submission(WorldSession world) =>
        world.Royal?.Completion is { } completed
            ? Submission(completed with { CharacterId = world.Player.Adventurer?.HallIdentity ?? completed.CharacterId }, world.Royal.Repayment, world.HallDisplayName)
            : throw new ArgumentException("Complete Level 100 before submitting.");

    public static string Submission(CompletionSave c, RoyalRepayment repayment, string publicName)
    {
        // A failed or null normalization throws with its own message, or the default one when that
        // message is empty.
        if (!PublicHallName.TryNormalize(publicName, out var cleanName, out var error) || cleanName is null) throw new ArgumentException(error.Length > 0 ? error : "Enter an optional public name first.");
        // HallStatistics may be null, and then every field read from it is written as JSON null.
        var s = c.HallStatistics;
        // Counts go through InvariantText so they are strings in invariant form, and an
        // activeMilliseconds of zero or less becomes null.
        return JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["version"] = 1,
            ["characterReference"] = CompletionReference(c),
            // One key per completion, so a retry after an unknown outcome carries the same key.
            ["submissionKey"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"DOD-HALL-SUBMIT-1:{CompletionReference(c)}:{c.CompletedUtc.UtcTicks}"))),
            ["publicName"] = cleanName,
            ["completedUtc"] = c.CompletedUtc,
            ["activeMilliseconds"] = InvariantText(s?.ActiveMilliseconds is > 0 ? s.ActiveMilliseconds : null),
            ["characterLevel"] = c.Level,
            ["experience"] = InvariantText(s?.Experience),
            ["recordedTurns"] = InvariantText(c.RecordedFloorTurns),
            ["creaturesDefeated"] = InvariantText(s?.CreaturesDefeated),
            ["coins"] = InvariantText(c.CoinValue),
            ["equipped"] = InvariantText(s?.Wealth.Equipped),
            ["inventory"] = InvariantText(s?.Wealth.Inventory),
            ["residence"] = InvariantText(s?.Wealth.Residence),
            ["totalWealth"] = InvariantText(s?.Wealth.Total),
            ["donations"] = InvariantText(c.Donations),
            ["forgiven"] = InvariantText(c.Forgiven),
            ["repayment"] = (s?.Repayment ?? repayment).ToString(),
            ["completedLevel100"] = true
        });
    }

    /// <summary>
    /// True only for text in the form Submission writes: the same fields in the same order, in
    /// compact JSON.
    /// </summary>
    public static bool Canonical(string payload)
    {
        // Only JsonException maps to false; malformed text therefore gives false rather than an
        // exception.
        try
        {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            // Matching names in order also rejects extra or duplicate keys, and the compact
            // re-serialization must equal the input, so added whitespace or other escaping fails.
            return root.ValueKind == JsonValueKind.Object && root.EnumerateObject().Select(p => p.Name).SequenceEqual(SubmissionFields) && JsonSerializer.Serialize(root, Compact) == payload;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Null stays null so the serializer writes JSON null; invariant culture keeps the text
    /// independent of locale settings.
    /// </summary>
    internal static string? InvariantText(object? value) => value is null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
    private static string Amount(JsonElement e)
    {
        var text = e.GetString() ?? throw new FormatException();
        // Allows 1 to 128 ASCII digits with no leading zero, so "0" and "250" pass while "007",
        // "-5" and "1.5" fail.
        return text.Length is >= 1 and <= 128 && !text.Any(c => c is < '0' or > '9') && (text.Length == 1 || text[0] != '0') ? text : throw new FormatException();
    }
    public static HallLists Parse(string json, DateTimeOffset now)
    {
        // The size limit counts UTF-8 bytes of the whole response before any parsing.
        if (Encoding.UTF8.GetByteCount(json) > 65_536) throw new FormatException("Leaderboard response is too large.");
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
        var root = doc.RootElement;
        // Missing properties or wrong value kinds throw from GetProperty or the getters, so
        // callers can see exception types other than FormatException.
        if (root.GetProperty("version").GetInt32() != 1) throw new FormatException();
        var generated = root.GetProperty("generatedUtc").GetDateTimeOffset();
        // The generation time must be in UTC, no earlier than the year bound, and at most five
        // minutes past now.
        if (generated.Offset != TimeSpan.Zero || generated.Year < 2020 || generated > now.AddMinutes(5)) throw new FormatException();
        var rankings = root.GetProperty("rankings");
        // Four boards, each required to be a known and unused category, means every category
        // appears exactly once, which the Single call below relies on.
        if (rankings.GetArrayLength() != 4) throw new FormatException();
        var lists = new List<HallList>();
        foreach (var board in rankings.EnumerateArray())
        {
            var category = board.GetProperty("category").GetString();
            if (!Categories.Contains(category) || lists.Any(b => b.Category == category)) throw new FormatException();
            var entries = board.GetProperty("entries");
            if (entries.GetArrayLength() > 10) throw new FormatException();
            var rows = new List<HallRow>();
            foreach (var element in entries.EnumerateArray())
            {
                var rank = element.GetProperty("rank").GetInt32();
                var name = element.GetProperty("publicName").GetString();
                // Ranks must run 1, 2, 3 in order, and the name must already equal its normalized
                // form.
                if (rank != rows.Count + 1 || !element.GetProperty("completedLevel100").GetBoolean() || !PublicHallName.ReadHistoricalName(name, out var cleanName, out _) || name != cleanName || name is null) throw new FormatException();
                var completed = element.GetProperty("completedUtc").GetDateTimeOffset();
                // Each completion may be at most five minutes after the generation time.
                if (completed.Offset != TimeSpan.Zero || completed.Year < 2020 || completed > generated.AddMinutes(5)) throw new FormatException();
                var stat = Amount(element.GetProperty("statistic"));
                // Fastest Completion rejects "0"; Highest Character Level must lie between 1 and
                // 10,000.
                if ((category == Categories[0] && stat == "0") || (category == Categories[3] && (BigInteger.Parse(stat) < 1 || BigInteger.Parse(stat) > 10_000))) throw new FormatException();
                string? donations = null;
                // An absent or null originalDonations leaves donations null.
                if (element.TryGetProperty("originalDonations", out var d) && d.ValueKind != JsonValueKind.Null) donations = Amount(d);
                // Most Generous needs donations of at least the statistic, so statistic "500" with
                // donations "400" is rejected.
                if (category == Categories[2] && (donations is null || BigInteger.Parse(donations) < BigInteger.Parse(stat))) throw new FormatException();
                rows.Add(new HallRow(rank, name, stat, donations, completed));
            }
            lists.Add(new HallList(category, rows));
        }
        // Output follows Categories order whatever order the response used.
        return new HallLists(generated, Categories.Select(c => lists.Single(b => b.Category == c)).ToArray());
    }
    public static string FormatValue(int category, string value)
    {
        if (category != 0) return category == 3 ? "Level " + value : value + " lead";
        // Category 0 is milliseconds truncated to seconds: "3725999" gives 3725 s, shown as "1h 2m
        // 5s"; hours are not capped.
        var seconds = BigInteger.Parse(value, CultureInfo.InvariantCulture) / 1000;
        return $"{seconds / 3600}h {seconds / 60 % 60}m {seconds % 60}s";
    }
    public static string PreviewRow(int category, HallRow row)
    {
        var stat = FormatValue(category, row.Value);
        // Text over 18 characters keeps its first 15 plus an ellipsis, so a 20-digit wealth shows
        // 15 digits then "…".
        return $"{row.Rank}. {row.Name} · {(stat.Length > 18 ? stat[..15] + "…" : stat)}";
    }
}
/// <summary>
/// Value holds the statistic as a digit string; Donations is null unless the response supplied it.
/// </summary>
public sealed record HallRow(int Rank, string Name, string Value, string? Donations, DateTimeOffset CompletedUtc);
public sealed record HallList(string Category, IReadOnlyList<HallRow> Rows);
public sealed record HallLists(DateTimeOffset GeneratedUtc, IReadOnlyList<HallList> Lists);
public sealed record HallFetch(HallLists? Data, DateTimeOffset? RetrievedUtc, string Status);
public sealed record HallSubmit(bool Accepted, string Status)
{
    /// <summary>
    /// Ok and Fail differ only in the Accepted flag; both keep the given status text.
    /// </summary>
    public static HallSubmit Ok(string status) => new(true, status);
    public static HallSubmit Fail(string status) => new(false, status);
}
