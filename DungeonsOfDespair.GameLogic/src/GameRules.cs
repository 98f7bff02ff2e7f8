/*
 * Defines the saved form of the elevator system, a fare quote and a ride result, and checks a
 * loaded session's elevator state against the rest of the save. Validate runs its checks in order:
 * the schema and presence match, the rules, the station count, the visited and discovered lists,
 * and then each station's placement on its floor map. The first failed check throws.
 */
using System;
using System.Linq;

namespace DungeonsOfDespair.GameLogic;

public sealed record ElevatorSave(int Version,ElevatorRules Rules,ElevatorStation[] Stations,int[] Visited,int[] Discovered,uint RandomState);
public sealed record ElevatorQuote(System.Guid Token,bool Valid,int Destination,System.Numerics.BigInteger Fare,string Message);
public sealed record ElevatorResult(bool Success,int Floor,bool Malfunction,string Message);
public static class ElevatorValidation{
 public static void Validate(SessionSave save){
  // Schema 14 or later must carry elevator state, and older schemas must not.
  Ensure(save.SchemaVersion>=14 == (save.Elevators!=null),"Elevators require schema14.");
  var e=save.Elevators; if(e==null)return;e.Rules.Validate();
  Ensure(e.Version==1&&e.RandomState!=0&&e.Stations!=null&&e.Visited!=null&&e.Discovered!=null,"Invalid elevator state.");
  // The expected station count is the floor count, minus one if Royal is set, minus the first
  // matching case of Prison, citadel prismatic, prismatic, schema 17+, no sanctuary, else 2. For
  // example, 20 floors with Royal, no Prison, no sanctuary and schema 16 gives 20-1-1=18.
  var spaces=save.Floors.Length-((save.Royal==null)?0:1)-((save.Prison!=null)?6:(save.Sanctuary?.Prismatic?.CitadelAdded==true)?5:(save.Sanctuary?.Prismatic!=null)?4:save.SchemaVersion>=17?3:save.Sanctuary==null?1:2);
  Ensure(e.Stations.Length==spaces && e.Stations.Select(s=>s.Floor).Distinct().Count()==e.Stations.Length,"Missing/duplicate elevator stations.");
  Ensure(e.Visited.Length<=save.Floors.Length && e.Visited.Distinct().Count()==e.Visited.Length && e.Visited.Contains(save.CurrentFloor) && e.Visited.All(f=>save.Floors.Any(s=>s.Id==f)),"Invalid visited floors.");
  // A discovered station counts only if its access tile appears in that floor's explored
  // positions.
  Ensure(e.Discovered.Length<=e.Stations.Length && e.Discovered.Distinct().Count()==e.Discovered.Length && e.Discovered.All(f=>e.Stations.Any(s=>s.Floor==f)&&save.Floors.Single(s=>s.Id==f).Exploration.Discovered.Contains(e.Stations.Single(s=>s.Floor==f).Access.Position)),"Invalid elevator discovery.");
  var features=WorldSession.FeatureInteractions(save.Depth,save.DungeonFeatures,save.Sanctuary,false);
  // The wall must be the tile one facing step past the access tile, inside the map and solid. For
  // example, access (4,7) with step (1,0) needs wall (5,7).
  foreach(var station in e.Stations){Ensure((station.Floor>=2&&station.Floor<100 && station.Floor is not (33 or 34)) && save.Floors.Any(f=>f.Id==station.Floor),"Invalid elevator floor.");var floor=save.Floors.Single(f=>f.Id==station.Floor);var map=new DungeonMap(floor.Rows);var at=station.Access.Position;var step=CardinalDirections.Step(station.Access.Facing);Ensure(Enum.IsDefined(station.Access.Facing)&&map.IsWalkable(at)&&station.Wall==new GridPosition(at.X+step.X,at.Y+step.Y)&&station.Wall.X>=0&&station.Wall.Y>=0&&station.Wall.X<map.Width&&station.Wall.Y<map.Height&&!map.IsWalkable(station.Wall),"Invalid elevator entrance.");Ensure(!features.Any(s=>s.Floor==station.Floor&&(s.Position==at||s.Position==station.Wall))&&!features.Any(s=>s.DestinationFloor==station.Floor&&s.Arrival!.Value.Position==at)&&!save.DungeonFeatures.Stations.Any(s=>s.Floor==station.Floor&&s.Access.Position==at),"Elevator overlaps existing features.");Ensure(!floor.Creatures.Any(c=>c.Position==at||c.Spawn==at),"Elevator overlaps creature.");
   // The access tile must be reachable from the floor's upward feature by a route that avoids
   // every sinkhole.
   var holes=save.Atmosphere.Sinkholes.Where(h=>h.Floor==station.Floor).Select(h=>h.Position).ToArray();Ensure(!holes.Any(h=>DungeonAtmosphere.Distance(h,at)<=1),"Elevator near sinkhole.");var upward=features.First(s=>s.Floor==station.Floor&&s.DestinationFloor<station.Floor);Ensure(EscapeConnectivity.Reachable(map,upward.Position,holes).Contains(at),"Elevator has no safe escape route.");}
 }
 /// <summary>
 /// DoesNotReturnIf(false) lets nullability analysis treat the condition as true after the call.
 /// </summary>
 internal static void Ensure([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)]bool ok,string message){if(!ok)throw new SaveValidationException(message);}
}
public sealed record DecayPatch(GridPosition Position,CardinalDirection Facing,bool White,bool Fungus,bool Water);
