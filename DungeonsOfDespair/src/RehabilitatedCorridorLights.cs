/*
 * Keeps eight lights on the ceiling fixtures nearest the player. Initialize turns fixture grid
 * cells into world points 2.78 units up and creates the lights, so it must run before _Process.
 * _Process reselects fixtures only when the player's grid cell changes.
 */
using Godot;
namespace DungeonsOfDespair;
public partial class RehabilitatedCorridorLights:Node3D{
 Vector3[] positions=System.Array.Empty<Vector3>();
 readonly OmniLight3D[]lights=new OmniLight3D[8];
 readonly int[]selected=new int[8];
 System.Nullable<DungeonsOfDespair.GameLogic.GridPosition>previous;
 public void Initialize(System.Collections.Generic.IReadOnlyList<DungeonsOfDespair.GameLogic.GridPosition>fixtures){positions=new Vector3[fixtures.Count];for(int i=0;i<positions.Length;i++)positions[i]=DungeonGeometry.WorldPosition(fixtures[i])+Vector3.Up*2.78f;for(int i=0;i<lights.Length;i++)AddChild(lights[i]=new OmniLight3D{LightColor=new Color(1,.91f,.77f),LightEnergy=4f,OmniRange=11.5f,OmniAttenuation=1.1f,ShadowEnabled=false});}
 /// <summary>
 /// Selection is greedy: each light in turn takes the nearest fixture not already taken by an
 /// earlier light. With 3 fixtures, lights 0 to 2 get them nearest-first, and lights 3 to 7 get -1
 /// and are hidden.
 /// </summary>
 public override void _Process(double delta){var world=GameSession.World;if(world==null||previous==world.Player.State.Position)return;previous=world.Player.State.Position;Vector3 player=DungeonGeometry.WorldPosition(previous.Value);System.Array.Fill(selected,-1);for(int n=0;n<lights.Length;n++){float best=float.MaxValue;int pick=-1;for(int f=0;f<positions.Length;f++){bool used=false;for(int i=0;i<n;i++)used|=selected[i]==f;float distance=positions[f].DistanceSquaredTo(player);if(!used&&distance<best){pick=f;best=distance;}}selected[n]=pick;lights[n].Visible=pick>=0;if(pick>=0)lights[n].Position=positions[pick];}}}
