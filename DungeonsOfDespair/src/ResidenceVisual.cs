/*
 * Builds the Ivory Residence set from boxes: a gateway with a grate, a bed, a chest, a bookshelf,
 * a lounge, a warm light and labels. Build stores the world session, which Refresh reads
 * afterward. Refresh raises the grate 3 units while the residence gate is open and lowers it to
 * zero otherwise.
 */
using Godot;
using DungeonsOfDespair.GameLogic;
namespace DungeonsOfDespair;
public partial class ResidenceVisual : Node3D {
 /// <summary>
 /// grate is a child of the rotated gateway, so its position is in the gateway's frame.
 /// </summary>
 Node3D grate; WorldSession world;
 public void Build(WorldSession w){world=w;var steel=new StandardMaterial3D{AlbedoColor=new Color(.43f,.48f,.52f),Metallic=.65f,Roughness=.55f};
  var wood=new StandardMaterial3D{AlbedoColor=new Color(.30f,.16f,.08f),Roughness=.9f};var cloth=new StandardMaterial3D{AlbedoColor=new Color(.24f,.34f,.43f),Roughness=1f};
  // The quarter turn about Y lays the gateway's local x axis along world z, so the posts at ±1.4
  // stand across the gate cell.
  var gateway=new Node3D{Position=DungeonGeometry.WorldPosition(IvoryResidence.Gate),Rotation=new(0,Mathf.Pi/2,0)};AddChild(gateway);
  AddBox(gateway,new(-1.4f,1.6f,0),new(.2f,3.2f,.25f),steel);AddBox(gateway,new(1.4f,1.6f,0),new(.2f,3.2f,.25f),steel);AddBox(gateway,new(0,3,0),new(3,.25f,.25f),steel);
  // Nine bars run from x -1.2 to 1.2 in steps of .3, plus one crossbar at mid-height.
  grate=new Node3D();gateway.AddChild(grate);for(int i=-4;i<=4;i++)AddBox(grate,new(i*.3f,1.45f,0),new(.12f,2.9f,.16f),steel);AddBox(grate,new(0,1.5f,0),new(2.7f,.14f,.2f),steel);
  Vector3 bed=DungeonGeometry.WorldPosition(new(23,3))+new Vector3(0,0,-.8f);AddBox(this,bed+new Vector3(0,.28f,0),new(2,.5f,1.3f),wood);AddBox(this,bed+new Vector3(0,.6f,0),new(1.9f,.2f,1.2f),cloth);
  Vector3 chest=DungeonGeometry.WorldPosition(new(26,5))+new Vector3(.9f,.55f,0);AddBox(this,chest,new(1,1.1f,2),wood);AddBox(this,chest,new(1.04f,.14f,2.04f),steel);
  Vector3 books=DungeonGeometry.WorldPosition(new(26,9))+new Vector3(1.1f,1.2f,0);AddBox(this,books,new(.5f,2.4f,2.3f),wood);
  // Three shelves sit at y offsets -.7, 0 and .7 from the case centre. Each shelf holds six books,
  // spaced from z -.8 to .7.
  for(int s=0;s<3;s++){AddBox(this,books+new Vector3(-.25f,(s-1)*.7f,0),new(.5f,.08f,2.4f),steel);for(int b=0;b<6;b++)AddBox(this,books+new Vector3(-.3f,(s-1)*.7f+.23f,b*.3f-.8f),new(.3f,.4f,.2f),cloth);}
  Vector3 lounge=DungeonGeometry.WorldPosition(new(20,11));AddBox(this,lounge+new Vector3(0,.015f,0),new(5,.02f,2.7f),cloth);AddBox(this,lounge+new Vector3(.7f,.7f,1),new(1.8f,.16f,.6f),wood);AddBox(this,lounge+new Vector3(-1,.4f,1),new(.6f,.8f,.6f),wood);
  var light=new OmniLight3D{Position=DungeonGeometry.WorldPosition(new(23,7))+Vector3.Up*2.7f,LightColor=new(1,.78f,.53f),LightEnergy=.35f,OmniRange=15,ShadowEnabled=false};AddChild(light);
  // Refresh is called here so the grate matches the gate state at build time.
  Refresh();AddLabel("IVORY RESIDENCE\nE · PRIVATE HOME",DungeonGeometry.WorldPosition(IvoryResidence.Gate)+new Vector3(-.2f,2.65f,0),-Mathf.Pi/2);AddLabel("BEDROOM · E TO REST",bed+new Vector3(0,1.7f,-.5f),0);AddLabel("SECURE STORAGE · E",chest+new Vector3(-.55f,1.1f,0),-Mathf.Pi/2);AddLabel("SPELLBOOKS · E",books+new Vector3(-.5f,1.4f,0),-Mathf.Pi/2);AddLabel("LIVING AREA",lounge+new Vector3(0,1.8f,1.2f),Mathf.Pi);}
 /// <summary>
 /// Lifting the grate by 3 puts the bottom of its 2.9-high bars at the lintel height.
 /// </summary>
 public void Refresh(){if(grate!=null)grate.Position=world.Residence?.GateOpen==true?Vector3.Up*3:Vector3.Zero;}
 internal static void AddBox(Node3D n,Vector3 p,Vector3 size,Material mat){n.AddChild(new MeshInstance3D{Position=p,Mesh=new BoxMesh{Size=size,Material=mat}});}
 /// <summary>
 /// yaw turns each label about Y to face into the room from its fixture.
 /// </summary>
 void AddLabel(string text,Vector3 p,float yaw){AddChild(new Label3D{Text=text,Position=p,Rotation=new(0,yaw,0),FontSize=32,PixelSize=.003f,Modulate=new(1,.88f,.65f),OutlineSize=5});}}
