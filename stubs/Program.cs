// Starts one of the stand-in servers on this machine: `dotnet run --project stubs -- <license|hall|update> <prefix> [folder]`,
// e.g. `dotnet run --project stubs -- license http://127.0.0.1:5071/`. Each runs until the process is stopped.
namespace DungeonsOfDespair.Stubs;

public static class Program
{
    public static async Task Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: <license|hall|update> <prefix> [folder]");
            Environment.Exit(2);
        }
        await using StandInServer server = args[0] switch
        {
            "license" => new LicenseServerStandIn(args[1]),
            "hall" => new HallServerStandIn(args[1]),
            "update" => new UpdateServerStandIn(args[1], args.Length > 2 ? args[2] : "."),
            _ => throw new ArgumentException($"unknown stand-in {args[0]}"),
        };
        Console.WriteLine($"{args[0]} stand-in listening on {args[1]}");
        await Task.Delay(Timeout.Infinite);
    }
}
