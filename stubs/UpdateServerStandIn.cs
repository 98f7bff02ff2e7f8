// Stand-in for the game's release server: serves the update manifest (version.json) and the
// installer files from one folder, each found by the last segment of the requested path.
using System.Net;

namespace DungeonsOfDespair.Stubs;

public sealed class UpdateServerStandIn(string prefix, string folder) : StandInServer(prefix)
{
    protected override async Task Handle(HttpListenerContext context)
    {
        var file = Path.Combine(folder, Path.GetFileName(context.Request.Url!.AbsolutePath));
        if (context.Request.HttpMethod == "GET" && File.Exists(file))
            await Reply(context, 200, await File.ReadAllBytesAsync(file), file.EndsWith(".json") ? "application/json" : "application/octet-stream");
        else await Reply(context, 404, []);
    }
}
