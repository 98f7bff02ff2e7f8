/*
 * Builds three stone gate porticos with gold bars and labels under a parent node, and places the
 * wizard knight inside one of them. The exit gate's text and lock state are read from
 * GameSession.World once, when Build runs. IsCageWall is a separate cell test against
 * GoldenSanctuary's knight and gate fields.
 */
using DungeonsOfDespair.GameLogic;
using Godot;
namespace DungeonsOfDespair;

public static class SanctuaryGeometry
{
 // Cells taken by the knight and the two sanctuary gates.
 public static bool IsCageWall(GridPosition p)=>p==GoldenSanctuary.Knight||p==GoldenSanctuary.ChallengeGate||p==GoldenSanctuary.ExitGate;

 /// <summary>
 /// The two materials are shared by all three gates through the local function's closure.
 /// </summary>
 public static void Build(Node3D parent)
 {var gold=new StandardMaterial3D{AlbedoColor=new Color(.92f,.65f,.18f),Metallic=.5f,Roughness=.55f};var stone=new StandardMaterial3D{AlbedoColor=new Color(.52f,.36f,.12f),Roughness=.9f};
  // Knight/challenge gate.
  Gate(new GridPosition(62,22),CardinalDirection.North,"WIZARD KNIGHT\nE · SPEAK",true,true);
  // Trial gate, always locked.
  Gate(new GridPosition(2,23),CardinalDirection.West,"TRIAL · LOCKED",false);
  // Exit stays locked until the trial is completed.
  Gate(new GridPosition(113,23),CardinalDirection.East,GameSession.World?.TrialCompleted==true?GameSession.World.HasIvoryBazaar?"IVORY BAZAAR · E TO DESCEND":"UNLOCKED · F5 TO ADD LEVEL 34":"FUTURE EXIT · LOCKED",false,GameSession.World?.TrialCompleted!=true);

  // The root sits on the access cell and turns by the facing's integer value times a negative
  // quarter turn. All offsets below are local, with -z leading into the portico. The locked
  // parameter defaults to true, so the trial gate is barred. The exit gate is barred unless
  // TrialCompleted is true, which includes the case of a null World.
  void Gate(GridPosition access,CardinalDirection facing,string text,bool knight,bool locked=true)
  {var root=new Node3D{Position=DungeonGeometry.WorldPosition(access),Rotation=new Vector3(0,-(int)facing*Mathf.Pi/2,0)};parent.AddChild(root);
   // Three-metre stone portico: back wall, side walls, floor and roof.
   Footprint(new Vector3(0,1.6f,-4.4f),new Vector3(3,3.2f,.15f),stone,root);
   // The side walls, at x=±1.5 with depth 3 centred on -2.9, span z -4.4..-1.4. They meet the back
   // wall and leave the front at -1.4 open.
   Footprint(new Vector3(-1.5f,1.6f,-2.9f),new Vector3(.15f,3.2f,3),stone,root);
   Footprint(new Vector3(1.5f,1.6f,-2.9f),new Vector3(.15f,3.2f,3),stone,root);
   Footprint(new Vector3(0,-.08f,-2.9f),new Vector3(3,.15f,3),stone,root);
   // Centred at 3.25, the roof spans 3.175..3.325, resting just above the 3.2-high walls.
   Footprint(new Vector3(0,3.25f,-2.9f),new Vector3(3,.15f,3),stone,root);
   // i runs from -5 to 5, giving 11 bars spaced .26 apart across x -1.3..1.3 on the front plane.
   if(locked){for(int i=-5;i<=5;i++)Footprint(new Vector3(i*.26f,1.5f,-1.4f),new Vector3(.045f,3,.065f),gold,root);}
   // The three rails are drawn whether or not the gate is locked.
   foreach(float y in new[]{.12f,2.65f,3}) Footprint(new Vector3(0,y,-1.4f),new Vector3(3,.07f,.08f),gold,root);
   root.AddChild(new Label3D{Text=text,Position=new Vector3(0,2.8f,-1.3f),FontSize=26,PixelSize=.0035f,Modulate=new Color(1,.88f,.5f)});
   // Only the knight gate continues on to add the NPC.
   if(!knight)return;
   // Wizard Knight standing inside the portico.
   root.AddChild(new StoryNpcRig("wizard-knight",false,false,false){Position=new Vector3(0,0,-2.8f),Rotation=new Vector3(0,Mathf.Pi,0)});
  }
 }

 /// <summary>
 /// The box is centred on p in the parent's local space.
 /// </summary>
 static void Footprint(Vector3 p,Vector3 size,Material material,Node3D parent)=>parent.AddChild(new MeshInstance3D{Position=p,Mesh=new BoxMesh{Size=size,Material=material}});
}
