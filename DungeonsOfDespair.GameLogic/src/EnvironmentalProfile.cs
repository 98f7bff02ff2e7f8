/*
 * Maps a floor number to lighting and wear values, and derives wall-decay patches from a
 * coordinate hash, so the same map and floor always give the same patches. ForFloor picks a fixed,
 * delegated or per-band interpolated profile, and Patches gates first 4x4 tile regions and then
 * single wall-facing sides through TileHash.
 */
namespace DungeonsOfDespair.GameLogic;

public sealed record EnvironmentalProfile(float Ambient, float Fog, int StainPercent, float StoneAge, int FailedLampPercent)
{
    public static EnvironmentalProfile ForFloor(int floor)
    {
        // Floors 99, 66 and 67 share one bright, fog-free profile, while 68 to 98 are handed to
        // the band classes.
        if (floor == 99) return new(.95f,0,0,0,0);
        if (floor is >=83 and <=98) return FinalDepths.Profile(floor);
        if (floor is >=68 and <=82) return LowerAbyss.Profile(floor);
        if (floor is 66 or 67) return new(.95f,0,0,0,0);
        // Each band moves linearly with floor and Min clamps hold the band's last value; floor 8
        // gives ambient .34-3*.012=.304, stain 5+2*2=9 and failed lamps 12+2*4=20.
        return floor < 46 ? (floor < 35 ? (floor is 33 or 34 ? new(floor==34?.9f:.72f,0,0,0,0) : floor<11 ? (floor>5 ? new(.34f-((floor-5)*.012f),.023f+((floor-5)*.0006f),5+((floor-6)*2),.02f*(floor-5),12+((floor-6)*4)) : new(floor==5?.34f:floor==4?.38f:.42f,floor==3?.016f:floor==5?.023f:.018f,0,0,0)) : floor<16 ? new(.27f-((Math.Min(floor,15)-11)*.005f),.027f+((Math.Min(floor,15)-11)*.0005f),0,.12f+((Math.Min(floor,15)-11)*.015f),34+((Math.Min(floor,15)-11)*4)) : floor<21 ? new(.245f-((Math.Min(floor,20)-16)*.008f),.03f+((Math.Min(floor,20)-16)*.001f),0,.22f+((Math.Min(floor,20)-16)*.02f),floor<=17?65+((floor-16)*5):85+((Math.Min(floor,20)-18)*3)) : floor<26 ? new(.207f-((Math.Min(floor,25)-21)*.003f),.035f+((Math.Min(floor,25)-21)*.0005f),0,.31f+((Math.Min(floor,25)-21)*.01f),93+Math.Min(floor,25)-21) : new(.195f,.037f+((Math.Min(floor,32)-26)*.0002f),0,.36f+((Math.Min(floor,32)-26)*.008f),98))
            : new(.32f-((Math.Min(floor,45)-35)*.012f),.025f,0,0,Math.Min(90,35+((floor-35)*5)))) : new(.19f-((Math.Min(floor,65)-46)*.003f),.026f+((Math.Min(floor,65)-46)*.0003f),12+((Math.Min(floor,65)-46)),.4f,Math.Min(99,90+((floor-46)/2)));
    }
    /// <summary>
    /// Large multipliers spread nearby coordinates apart, and the uint cast lets callers take
    /// non-negative remainders.
    /// </summary>
    public static uint TileHash(int floor,GridPosition p)=>(uint)(p.X*374761393+p.Y*668265263+floor*1274126177);
}
public static class EnvironmentalDecay
{
    public static IReadOnlyList<DecayPatch> Patches(DungeonMap map,int floor)
    {
        var result=new List<DecayPatch>();
        if(floor<11) return result;
        for(int y=1;y<map.Height-1;y++)for(int x=1;x<map.Width-1;x++)
        {
            var p=new GridPosition(x,y);
            if(!map.IsWalkable(p))continue;
            uint region=EnvironmentalProfile.TileHash(floor,new(x/4,y/4));
            // A whole 4x4 block is kept or skipped together: floor 18 keeps blocks whose hash mod
            // 100 is below 60+2*4=68, and from floor 68 on the profile's StainPercent sets the
            // cut.
            if(region%100>= (floor<14?38:floor<16?58:floor<21?60+(Math.Min(floor,20)-16)*4:floor<46?80+(Math.Min(floor,25)-21)*2:floor<68?Math.Min(96,88+(floor-46)/2):EnvironmentalProfile.ForFloor(floor).StainPercent))continue;
            foreach(var d in Enum.GetValues<CardinalDirection>())
            {
                var step=CardinalDirections.Step(d);
                // Only sides facing an unwalkable neighbour get a patch, and the loop bounds skip
                // the border so neighbours stay inside the map.
                if(map.IsWalkable(new(x+step.X,y+step.Y)))continue;
                uint h=EnvironmentalProfile.TileHash(floor,p)+(uint)d*37;
                if(h%100>=(floor<14?55:78))continue;
                result.Add(new(p,d,h%3==0,floor>=14&&h%7==0,h%5==0));
            }
        }
        return result.AsReadOnly();
    }
}
