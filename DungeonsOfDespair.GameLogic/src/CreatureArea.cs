/*
 * Computes breadth-first walking distances on a dungeon map and runs a hunt that visits remembered
 * creatures on one floor, one at a time. GridPathField floods distances outward from a target so a
 * mover can step one cell closer at a time. CreatureHunt keeps the ids still to visit, picks the
 * one with the shortest AutoWalk route, and moves between the states Paused, Walking, Completed
 * and Cancelled. Refresh, which Resume also calls, drops defeated, moved or reached targets and
 * picks again. Leaving the starting floor cancels the hunt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace DungeonsOfDespair.GameLogic;
public sealed record EnemyAction(string CreatureId, GridPosition From, GridPosition To, bool Attacked)
{
    public bool Corroded { get; init; }
    public bool MagicalAttack { get; init; }
}
public sealed class GridPathField
{
    private readonly DungeonMap map;
    private readonly int[] distances;
    private readonly GridPosition[] queue;
    /// <summary>
    /// Neighbour offsets in the fixed order Next tries them, so when two steps are equally short
    /// the earlier entry wins.
    /// </summary>
    public static IReadOnlyList<GridPosition> Steps { get; } = Array.AsReadOnly(new GridPosition[] { new(0, -1), new(1, 0), new(0, 1), new(-1, 0) });
    public GridPathField(DungeonMap map)
    {
        // The queue has one slot per cell, and a cell's distance is set before it is queued, so no
        // cell is queued twice and tail never passes the array length.
        if (map.Width > 128 || map.Height > 128) throw new ArgumentException("AI supports maps up to 128 by 128.");
        this.map = map; distances = new int[map.Width * map.Height]; queue = new GridPosition[distances.Length]; Array.Fill(distances, -1);
    }
    public void Build(GridPosition target, IReadOnlySet<GridPosition>? forbidden = null)
    {
        // Cells left at -1 are unreachable; an unwalkable target leaves the whole field at -1.
        Array.Fill(distances, -1); if (!map.IsWalkable(target)) return;
        int head = 0, tail = 0; queue[tail++] = target; distances[target.Y * map.Width + target.X] = 0;
        while (head < tail)
        {
            GridPosition current = queue[head++];
            foreach (GridPosition step in Steps)
            {
                GridPosition next = new(current.X + step.X, current.Y + step.Y);
                if (!map.IsWalkable(next) || forbidden?.Contains(next) == true) continue;
                int index = next.Y * map.Width + next.X; if (distances[index] >= 0) continue;
                // Breadth-first order makes the first distance written the shortest: an unvisited
                // neighbour of a cell at 2 gets 3.
                distances[index] = Distance(current) + 1; queue[tail++] = next;
            }
        }
    }
    public int Distance(GridPosition position) => map.IsWalkable(position) ? distances[position.Y * map.Width + position.X] : -1;
    public GridPosition? Next(GridPosition from, GridPosition player, IReadOnlySet<GridPosition> occupied, IReadOnlySet<GridPosition> forbidden)
    {
        // 0 means already at the target and -1 means unreachable; both give null instead of a
        // step.
        int current = Distance(from); if (current <= 0) return null;
        for (int i = 0; i < Steps.Count; i++)
        {
            GridPosition candidate = new(from.X + Steps[i].X, from.Y + Steps[i].Y);
            // The player's cell is never entered even on the shortest path, so null can also mean
            // every closer neighbour is blocked.
            if (candidate == player || forbidden.Contains(candidate) || occupied.Contains(candidate)) continue;
            if (Distance(candidate) == current - 1) return candidate;
        }
        return null;
    }
}
public sealed record CreatureCallSave(int Floor, int Remaining, string[] Targets);
public sealed class CreatureHunt
{
    private readonly WorldSession world;
    private readonly HashSet<string> remaining;
    private readonly int floor;
    public string State { get; private set; } = "Paused";
    public AutoWalk? Walk { get; private set; }
    public RememberedCreature? Target { get; private set; }
    public int Remaining => remaining.Count;
    public int Skipped { get; private set; }
    /// <summary>
    /// The route must start on the player's cell and hold at least one step; a one-cell route means
    /// the player already stands there.
    /// </summary>
    public bool CanBegin => State == "Paused" && Target is not null && Walk?.Route is { Count: > 1 } && Walk.Route[0] == world.Player.State.Position;
    public string Status => $"Hunt {State} · {Remaining} target(s) · {(Target is null ? "no current target" : $"{CreatureDefinitions.Definitions[Target.Definition].Name} ({Target.Position.X},{Target.Position.Y})")} · {Skipped} skipped";
    public CreatureHunt(WorldSession world)
    {
        this.world=world; floor=world.CurrentFloor; remaining=world.HuntTargets.Select(t=>t.Id).ToHashSet(); SelectNext();
    }
    private void SelectNext()
    {
        // Ids no longer among the hunt targets are dropped; ToDictionary throws if two targets
        // share an id.
        Target=null; Walk=null; Dictionary<string,RememberedCreature> known=world.HuntTargets.ToDictionary(t=>t.Id); remaining.RemoveWhere(id=>!known.ContainsKey(id));
        int best=int.MaxValue;
        // Ordinal order plus the strict comparison below gives ties to the lowest id; the copy
        // lets remaining shrink inside the loop.
        foreach(string id in remaining.OrderBy(id=>id,StringComparer.Ordinal).ToArray())
        {
            RememberedCreature creature=known[id]; AutoWalk walk=new(world); walk.Plan(creature.Position,true);
            // An empty route means no path, so the target is dropped and counted as skipped.
            if(walk.Route.Count==0){remaining.Remove(id);Skipped++;continue;}
            // The route includes the start cell, so a route of 4 cells is 3 steps.
            if(walk.Route.Count-1<best){best=walk.Route.Count-1;Target=creature;Walk=walk;}
        }
        // The chosen walk is cancelled, so the hunt waits in Paused until Resume plans it again.
        Walk?.Cancel("Hunt paused. Resume explicitly."); State=remaining.Count==0?"Completed":"Paused";
    }
    public bool Resume()
    {
        Refresh(); if(State=="Cancelled")return false; if(world.CurrentFloor!=floor){Cancel();return false;}
        // A target whose walk already reached its destination counts as visited before the next
        // nearest is chosen.
        if(Target is not null && Walk?.Message=="Destination reached.")remaining.Remove(Target.Id); SelectNext(); if(Target is null||Walk is null)return false;
        if(!Walk.Plan(Target.Position, false))
        {State="Paused";return false;} State="Walking"; return true;
    }
    public void Refresh()
    {
        if(State=="Cancelled"||State=="Completed")return;
        if(world.CurrentFloor!=floor){Cancel();return;}
        world.ObserveCreatures(); remaining.ExceptWith(world.RememberedCreatures.Where(t=>t.Defeated).Select(t=>t.Id).ToHashSet()); bool needReselect=false;
        // A target that has left the set, or whose remembered position changed, needs a fresh
        // route.
        RememberedCreature? target=Target; if(target is not null && (!remaining.Contains(target.Id)||world.HuntTargets.Any(t=>t.Id==target.Id&&t.Position!=target.Position)))needReselect=true;
        // Standing on the target's cell after an inactive walk that reached it marks the target
        // visited.
        if(Target is {} arrived && Walk is {Active:false,Message:"Destination reached."} && world.Player.State.Position==arrived.Position){remaining.Remove(arrived.Id);needReselect=true;}
        if(remaining.Count==0&&State!="Cancelled"){Walk?.Cancel("Auto-Walk cancelled.");State="Completed";}
        if(State=="Walking"&&(Walk is null||!Walk.Active))State=remaining.Count==0?"Completed":"Paused";
        // While paused, a route that no longer starts at the player's cell is stale, so the target
        // is picked again from the current position.
        if(remaining.Count>0&&(needReselect||State=="Paused"&&Walk?.Route is {Count:>0}&&Walk.Route[0]!=world.Player.State.Position)){Walk?.Cancel("Auto-Walk cancelled.");SelectNext();}
    }
    public void Pause(){Walk?.Cancel("Hunt paused. Resume explicitly.");if(State!="Cancelled"&&State!="Completed")State="Paused";}
    /// <summary>
    /// Skipped grows only when the target was still pending.
    /// </summary>
    public void Skip(){if(Target is not null && remaining.Remove(Target.Id))Skipped++;Walk?.Cancel("Auto-Walk cancelled.");SelectNext();}
    public void Cancel(){Walk?.Cancel("Auto-Walk cancelled.");remaining.Clear();Target=null;State="Cancelled";}
}
