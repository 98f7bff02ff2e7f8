/*
 * Carves a walled maze by depth-first backtracking from (1,1), stamps random rooms over it, then
 * opens some dead ends into loops. Every random choice comes from one SeededRandom, so a seed and
 * parameter set give a fixed layout. A breadth-first search from the start picks the down stairs
 * as the farthest reachable cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DungeonsOfDespair.GameLogic;

public sealed record GeneratedFloor(int Floor, uint Seed, int AlgorithmVersion, GenerationParameters Parameters, GridPosition Up, GridPosition? Down);
public sealed record DepthSave(uint WorldSeed, GeneratedFloor[] Floors);
public sealed record GeneratedDungeon(DungeonMap Map, GridPosition Up, GridPosition Down);
public static class DungeonGenerator
{
    public const int AlgorithmVersion = 1;
    public static void Validate(uint seed,GenerationParameters p){if(seed==0||p==null||p.Width<11||p.Width>100||p.Height<11||p.Height>100||p.Rooms<2||p.Rooms>20||p.RoomMinimum<3||p.RoomMaximum<p.RoomMinimum||p.RoomMaximum>7||p.BraidPercent is<0 or>60)throw new ArgumentException("Use a nonzero seed, dimensions 11–100, 2–20 rooms sized 3–7 and braid percent 0–60.");}
    public static GeneratedDungeon Generate(uint seed,GenerationParameters p)
    { Validate(seed,p);var r=new SeededRandom(seed);var c=Enumerable.Range(0,p.Height).Select(_=>Enumerable.Repeat('#',p.Width).ToArray()).ToArray();var s=new Stack<GridPosition>();var start=new GridPosition(1,1);c[1][1]='.';s.Push(start);var o=new[]{new GridPosition(0,-1),new GridPosition(1,0),new GridPosition(0,1),new GridPosition(-1,0)};
      // Steps two cells and opens the wall between, so corridor cells sit on odd coordinates; a
      // cell with no unvisited neighbour two away is popped.
      while(s.Count>0){var cur=s.Peek();var n=o.Where(d=>cur.X+2*d.X>0&&cur.Y+2*d.Y>0&&cur.X+2*d.X<p.Width-1&&cur.Y+2*d.Y<p.Height-1&&c[cur.Y+2*d.Y][cur.X+2*d.X]=='#').ToArray();if(n.Length==0){s.Pop();continue;}var d=n[r.NextInclusive(0,n.Length-1)];c[cur.Y+d.Y][cur.X+d.X]='.';var q=new GridPosition(cur.X+2*d.X,cur.Y+2*d.Y);c[q.Y][q.X]='.';s.Push(q);} 
      // A room may span x from 1 to Width-2 and may overlap others or the maze.
      for(int i=0;i<p.Rooms;i++){int w=r.NextInclusive(p.RoomMinimum,p.RoomMaximum),h=r.NextInclusive(p.RoomMinimum,p.RoomMaximum),x=r.NextInclusive(1,p.Width-w-1),y=r.NextInclusive(1,p.Height-h-1);for(int yy=y;yy<y+h;yy++)for(int xx=x;xx<x+w;xx++)c[yy][xx]='.';}
      // The roll happens only for dead ends, one floor neighbour, thanks to short-circuiting,
      // keeping the random sequence tied to the layout.
      for(int yy=1;yy<p.Height-1;yy++)for(int xx=1;xx<p.Width-1;xx++)if(c[yy][xx]=='.'&&o.Count(d=>c[yy+d.Y][xx+d.X]=='.')==1&&r.NextInclusive(1,100)<=p.BraidPercent){var choices=o.Where(d=>xx+2*d.X>0&&yy+2*d.Y>0&&xx+2*d.X<p.Width-1&&yy+2*d.Y<p.Height-1&&c[yy+d.Y][xx+d.X]=='#'&&c[yy+2*d.Y][xx+2*d.X]=='.').ToArray();if(choices.Length>0){var d=choices[r.NextInclusive(0,choices.Length-1)];c[yy+d.Y][xx+d.X]='.';}}
      // Ties in distance go to the smallest Y, then smallest X.
      var map=new DungeonMap(c.Select(r=>new string(r)).ToArray());var distances=Distances(map,start);var down=distances.OrderByDescending(v=>v.Value).ThenBy(v=>v.Key.Y).ThenBy(v=>v.Key.X).First().Key;return new(map,start,down);}

    public static Dictionary<GridPosition,int> Distances(DungeonMap map,GridPosition start)
    {
        var result=new Dictionary<GridPosition,int>(); if(!map.IsWalkable(start))return result; var queue=new Queue<GridPosition>(); result.Add(start,0); queue.Enqueue(start);
        // TryAdd keeps each cell's first, shortest distance and queues it once.
        while(queue.TryDequeue(out var p)) foreach(CardinalDirection d in Enum.GetValues<CardinalDirection>()){var n=CardinalDirections.Step(d);var q=new GridPosition(p.X+n.X,p.Y+n.Y);if(map.IsWalkable(q)&&result.TryAdd(q,result[p]+1))queue.Enqueue(q);}
        return result;
    }
}
