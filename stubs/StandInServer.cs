// Base of the stand-in servers (licence, Hall, release): each listens on a local address of this
// machine in place of the game's real server.
using System.Net;

namespace DungeonsOfDespair.Stubs;

/// <summary>
/// Shared base of the stand-in servers: an HttpListener on a local prefix that hands each request to Handle.
/// </summary>
public abstract class StandInServer : IAsyncDisposable
{
    private readonly HttpListener listener = new();
    private readonly Task loop;

    protected StandInServer(string prefix)
    {
        Prefix = prefix.EndsWith('/') ? prefix : prefix + "/";
        listener.Prefixes.Add(Prefix);
        listener.Start();
        loop = Task.Run(AcceptAsync);
    }

    public string Prefix { get; }

    protected abstract Task Handle(HttpListenerContext context);

    private async Task AcceptAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (!listener.IsListening) { return; }
            _ = Task.Run(async () =>
            {
                try { await Handle(context); }
                catch (Exception) { context.Response.StatusCode = 500; }
                finally { context.Response.Close(); }
            });
        }
    }

    protected static async Task Reply(HttpListenerContext context, int status, byte[] body, string type = "application/json")
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = type;
        context.Response.ContentLength64 = body.Length;
        await context.Response.OutputStream.WriteAsync(body);
    }

    public async ValueTask DisposeAsync()
    {
        listener.Stop();
        listener.Close();
        await loop;
    }
}
