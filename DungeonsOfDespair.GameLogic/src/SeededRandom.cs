/*
 * Xorshift generator giving uniform integers in an inclusive range from a 32-bit state.
 */
namespace DungeonsOfDespair.GameLogic;

public sealed class SeededRandom : IRandomSource
{
    uint state;
    /// <summary>
    /// Xorshift stays zero forever from zero, so that seed is replaced.
    /// </summary>
    public SeededRandom(uint seed) => state=seed==0?0x6D2B79F5u:seed;
    public uint State=>state;
    public int NextInclusive(int minimum,int maximum)
    {
        if(minimum>maximum)throw new System.ArgumentOutOfRangeException(nameof(maximum));
        ulong n=(ulong)maximum-(ulong)minimum+1;
        // Values at or above a multiple of n are redrawn to avoid modulo bias.
        ulong rejection=(1UL<<32)/n*n;
        uint value;
        do
        {
            state^=state<<13;state^=state>>17;state^=state<<5;value=state;
        }while(value>=rejection);
        return(int)(minimum+(long)(value%n));
    }
}
