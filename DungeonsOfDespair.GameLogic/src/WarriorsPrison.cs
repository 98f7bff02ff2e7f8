/*
 * Builds and validates the Warrior's Prison on floor 99: an open 65 by 43 room, a cage holding the
 * warrior and companion, a hatch above the cage and a seeded population of 99 creatures.
 * Connections link it to a saved entrance on floor 98. Validate checks a loaded save against the
 * same room layout and enforces the order of prison flags, throwing through Ensure on the first
 * broken rule.
 */
namespace DungeonsOfDespair.GameLogic;
public static class WarriorsPrison
{
    public const int Width=65,Height=43;
    public static PlayerState Arrival=>new(new(32,40),CardinalDirection.North);
    public static GridPosition Warrior=>new(32,27);public static GridPosition Companion=>new(34,27);public static GridPosition Hatch=>new(32,23);
    /// <summary>
    /// A null save yields no links. Otherwise it returns a down link from the saved floor 98
    /// entrance to Arrival, and an up link back to that entrance.
    /// </summary>
    public static IReadOnlyList<WorldInteraction> Connections(PrisonSave? p)=>p is null?Array.Empty<WorldInteraction>():new[]{new WorldInteraction("prison-down",98,p.Entrance98.Position,"The Warrior's Prison · Level 99","E · descend",99,Arrival),new("prison-up",99,Arrival.Position,"Return to Level 98","E · return",98,p.Entrance98)};
    public static IReadOnlySet<GridPosition> Letters{get;}=BuildLetters();
    /// <summary>
    /// A 7 by 7 box covering x 29 to 35 and y 24 to 30. It contains Warrior (32,27) and Companion
    /// (34,27), while Hatch (32,23) lies just north of it.
    /// </summary>
    public static bool InCage(GridPosition p)=>p.X is>=29 and<=35&&p.Y is>=24 and<=30;
    public static string[] Rows()=>Enumerable.Range(0,Height).Select(y=>new string(Enumerable.Range(0,Width).Select(x=>x==0||y==0||x==Width-1||y==Height-1?'#':'.').ToArray())).ToArray();
    /// <summary>
    /// Copies the 5 by 7 glyph of each letter from sanctuary rows 2 to 8 (column 2+l*6). "DUNGEONS"
    /// is placed at y 3 starting from x 6, and the rest at y 13 starting from x 2. The spaces are
    /// skipped but still advance the column.
    /// </summary>
    private static HashSet<GridPosition> BuildLetters(){const string T="DUNGEONS OF DESPAIR";var result=new HashSet<GridPosition>();var rows=GoldenSanctuary.Rows();for(int l=0;l<T.Length;l++){if(T[l]is' ')continue;int e=l<8?l:l-9,x=l<8?6:2,y=l<8?3:13;for(int r=0;r<7;r++)for(int c=0;c<5;c++)if(rows[r+2][2+l*6+c]=='.')result.Add(new(x+e*6+c,y+r));}return result;}
    /// <summary>
    /// Level must be 1 to 1000 and the id must be known. For a base with 20 maximum hp and 6
    /// maximum damage at level 1: hp = 40+10+1 = 51, damage 22, minimum 12. At level 1000 hp
    /// becomes 1050, still under the 1800 cap.
    /// </summary>
    public static CreatureDefinition Definition(string id,int level){if(level is<1 or>1000||!CreatureDefinitions.Definitions.TryGetValue(id,out var b))throw new ArgumentException("Invalid prison combat level/species.");int hp=Math.Clamp(40+b.MaximumHitpoints/2+level,50,1800),dmg=Math.Clamp(20+b.MaximumDamage/3+level/100,20,62);return b with{Name=$"{b.Name} · Lv {level}",MinimumHitpoints=hp,MaximumHitpoints=hp,MinimumDamage=Math.Max(10,dmg-10),MaximumDamage=dmg,Defense=Math.Min(38,b.Defense/2+level/80),ExperienceReward=b.ExperienceReward/2+level*5};}
    /// <summary>
    /// The same seed always gives the same result. Sorting ids before the shuffle keeps the order
    /// independent of dictionary order. Candidate cells stay more than 12 from Arrival, more than 3
    /// from Hatch and outside the cage. Each drawn cell is removed even if it is rejected for being
    /// closer than 3 to a placed creature. The first creature is level 1000, and the next
    /// ids.Length creatures each get a distinct species. Other levels are roll²/1000, which skews
    /// low: roll 500 gives 250, and roll 30 gives 0, raised to 1.
    /// </summary>
    public static IReadOnlyList<Creature> Population(uint seed){var r=new SeededRandom(seed^0x00990001);var ids=CreatureDefinitions.Definitions.Keys.Order().ToArray();for(var i=ids.Length-1;i>0;i--){var j=r.NextInclusive(0,i);(ids[i],ids[j])=(ids[j],ids[i]);}var cells=new List<GridPosition>();for(var y=1;y<Height-1;y++)for(var x=1;x<Width-1;x++){var p=new GridPosition(x,y);if(DungeonAtmosphere.Distance(p,Arrival.Position)>12&&!InCage(p)&&DungeonAtmosphere.Distance(p,Hatch)>3)cells.Add(p);}var result=new List<Creature>();while(result.Count<99){var p=cells[r.NextInclusive(0,cells.Count-1)];cells.Remove(p);if(result.Any(c=>DungeonAtmosphere.Distance(c.Position,p)<3))continue;var roll=r.NextInclusive(1,1000);var level=result.Count==0?1000:Math.Max(1,roll*roll/1000);var id=result.Count<ids.Length?ids[result.Count]:ids[r.NextInclusive(0,ids.Length-1)];result.Add(new Creature(Definition(id,level),p,r){CombatLevel=level});}return result;}
    /// <summary>
    /// Schema 22 must match prison presence. Floors 98 and 99 must each appear exactly once,
    /// because Single throws otherwise. The flags form a chain: Return is set exactly when powers
    /// are suppressed, and suppression needs a completed challenge and an escaped Heather. An
    /// apology needs suppression, a deferred debt needs an apology, Escort must equal Apologized,
    /// and an unlocked hatch needs an escort. Refunded must equal Heather.Given when the player
    /// apologized without deferring, and 0 otherwise.
    /// </summary>
    public static void Validate(SessionSave s){var prison=s.Prison;Ensure(s.SchemaVersion==22==(prison is not null),"Prison requires schema 22.");var last=s.LastHostileDefeat;if(last is not null){var lf=last.Floor;Ensure(lf is>=2 and<=99&&s.Floors.Any(f=>f.Id==last.Floor&&new DungeonMap(f.Rows).IsWalkable(last.Position)),"Invalid last-defeat location.");}if(prison is null)return;var p=s.Floors.Single(f=>f.Id==99);Ensure(p.Rows.SequenceEqual(Rows())&&p.Creatures.Length==99&&!p.Creatures.Any(c=>c.Renewed),"Invalid prison room/population.");var f98=s.Floors.Single(f=>f.Id==98);Ensure(new DungeonMap(f98.Rows).IsWalkable(prison.Entrance98.Position)&&Enum.IsDefined(prison.Entrance98.Facing),"Invalid prison connection.");Ensure(!prison.ChallengeComplete||p.Creatures.All(c=>c.Hp==0),"Invalid prison completion.");Ensure(prison.Return is not null==prison.PowersSuppressed&&(!prison.PowersSuppressed||(prison.ChallengeComplete&&(s.Heather?.Escaped ?? false)))&&(!prison.Apologized||prison.PowersSuppressed)&&(!prison.DebtDeferred||prison.Apologized)&&prison.Escort==prison.Apologized&&prison.Refunded==((prison.Apologized&&!prison.DebtDeferred)?s.Heather!.Given:0)&&(!prison.HatchUnlocked||prison.Escort),"Invalid Heather return/refund/hatch state.");var location=prison.Return;if(location is not null)Ensure(s.Floors.Any(f=>f.Id==location.Floor&&new DungeonMap(f.Rows).IsWalkable(location.Position)),"Invalid Heather return location.");Ensure(!s.Atmosphere.Sinkholes.Any(h=>h.Floor==99||h.DestinationFloor==99),"Prison cannot contain sinkholes.");}
    internal static void Ensure(bool ok,string why){if(!ok)throw new SaveValidationException(why);}
}
