using DungeonsOfDespair.GameLogic;
using Xunit;
using Xunit.Abstractions;
namespace DungeonsOfDespair.Tests;
public class CharacterTests(ITestOutputHelper o)
{
    [Fact]
    public void Probe()
    {
        var w = TestWorld.Create();
        o.WriteLine($"restored: {w.Floors.Count(f => f.Value.TransportationWorld is null)} unbound of {w.Floors.Count}; same={w.Floors.All(f => ReferenceEquals(f.Value.TransportationWorld, w))}");
        var b = TestWorld.Build(42);
        o.WriteLine($"built: {b.Floors.Count(f => f.Value.TransportationWorld is null)} unbound of {b.Floors.Count}; same={b.Floors.All(f => ReferenceEquals(f.Value.TransportationWorld, b))}");
    }
}
