// Stand-in for the game's Hall of Fame server: accepts completion submissions and answers the
// rankings request from the submissions it has received, in the JSON the game's client speaks.
using System.Collections.Concurrent;
using System.Net;
using System.Numerics;
using System.Text.Json;

namespace DungeonsOfDespair.Stubs;

public sealed class HallServerStandIn(string prefix) : StandInServer(prefix)
{
    // The latest submission for each character reference.
    private readonly ConcurrentDictionary<string, JsonElement> submissions = new();

    // Each board's category, the submitted field it ranks by, and whether smaller values rank first.
    private static readonly (string Category, string Field, bool Ascending)[] Boards =
    [
        ("Fastest Completion", "activeMilliseconds", true),
        ("Greatest Wealth", "totalWealth", false),
        ("Most Generous", "donations", false),
        ("Highest Character Level", "characterLevel", false),
    ];

    protected override async Task Handle(HttpListenerContext context)
    {
        var (method, path) = (context.Request.HttpMethod, context.Request.Url!.AbsolutePath);
        if (method == "POST" && path.EndsWith("/death-submissions"))
        {
            using var document = await JsonDocument.ParseAsync(context.Request.InputStream);
            var submission = document.RootElement.Clone();
            submissions[submission.GetProperty("characterReference").GetString()!] = submission;
            await Reply(context, 202, "{}"u8.ToArray());
        }
        else if (method == "GET" && path.EndsWith("/leaderboards"))
            await Reply(context, 200, JsonSerializer.SerializeToUtf8Bytes(Rankings()));
        else await Reply(context, 404, "{}"u8.ToArray());
    }

    private object Rankings() => new
    {
        version = 1,
        generatedUtc = DateTimeOffset.UtcNow,
        rankings = Boards.Select(board =>
        {
            var ranked = submissions.Values.Select(s => (Entry: s, Value: Statistic(s, board.Field)))
                .Where(r => r.Value != null).ToList();
            ranked.Sort((a, b) => BigInteger.Parse(a.Value!).CompareTo(BigInteger.Parse(b.Value!)) * (board.Ascending ? 1 : -1));
            return new
            {
                category = board.Category,
                entries = ranked.Take(10).Select((r, i) => new
                {
                    rank = i + 1,
                    publicName = r.Entry.GetProperty("publicName").GetString(),
                    completedLevel100 = true,
                    completedUtc = r.Entry.GetProperty("completedUtc").GetString(),
                    statistic = r.Value,
                    originalDonations = board.Field == "donations" ? r.Value : null,
                }),
            };
        }),
    };

    private static string? Statistic(JsonElement submission, string field) => submission.GetProperty(field) switch
    {
        { ValueKind: JsonValueKind.Number } number => number.GetRawText(),
        { ValueKind: JsonValueKind.String } text => text.GetString(),
        _ => null,
    };
}
