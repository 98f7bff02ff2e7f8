/*
 * Builds prison scenery on floor 99 and keeps it in step with the world's prison state and with
 * where the peaceful Heather is. _Ready runs once and places a square cage of bars, a warrior rig
 * with a label, and a flat hatch slab. It then calls Refresh. Refresh removes the cage once the
 * challenge is complete and passes the challenge, escort and hatch flags to the warrior. It also
 * rebuilds the Heather visual whenever her location on the current floor changes.
 */
using Godot;
using DungeonsOfDespair.GameLogic;
namespace DungeonsOfDespair;
public partial class PrisonStoryVisual : Node3D{Node3D cage; StoryNpcRig warrior; CreatureVisual heather; FinalDefeat location; static StandardMaterial3D Mat(Color c){return new StandardMaterial3D{AlbedoColor=c,Roughness=.65f};} static void Box(Node3D parent,Vector3 size,Vector3 pos,Material m){parent.AddChild(new MeshInstance3D{Position=pos,Mesh=new BoxMesh{Size=size,Material=m}});}
 /// <summary>
 /// The scenery is built only on floor 99. On any other floor, cage and warrior stay null, and
 /// Refresh's null checks skip them. Each side gets 22 bars one unit apart, running from 85.5 to
 /// 106.5 in x and from 70.5 to 91.5 in z, so each corner holds two overlapping bars.
 /// </summary>
 public override void _Ready(){if(GameSession.World?.CurrentFloor==99){var m=Mat(new Color(.38f,.43f,.48f));cage=new Node3D();AddChild(cage);for(int i=0;i<=21;i++){float x=85.5f+i;Box(cage,new(.1f,3.4f,.1f),new(x,1.7f,70.5f),m);Box(cage,new(.1f,3.4f,.1f),new(x,1.7f,91.5f),m);float z=70.5f+i;Box(cage,new(.1f,3.4f,.1f),new(85.5f,1.7f,z),m);Box(cage,new(.1f,3.4f,.1f),new(106.5f,1.7f,z),m);}var p=GameSession.World.Prison;warrior=new StoryNpcRig("prison-warrior",p?.ChallengeComplete??false,p?.Escort??false,p?.HatchUnlocked??false){Position=DungeonGeometry.WorldPosition(WarriorsPrison.Warrior),Rotation=new Vector3(0,Mathf.Pi,0)};AddChild(warrior);warrior.AddChild(new Label3D{Text="WARRIOR · E",Position=new(0,2.6f,0),Rotation=new(0,Mathf.Pi,0),FontSize=30,PixelSize=.005f});Box(this,new(2.6f,.12f,2.6f),DungeonGeometry.WorldPosition(WarriorsPrison.Hatch)+new Vector3(0,.05f,0),m);}Refresh();}
 /// <summary>
 /// Heather is shown only if her stored location is on the current floor. When that location
 /// differs from the previous one, the old visual is freed and a new one is built with a fixed
 /// seed. Her visual is refreshed on every call with the player's world position.
 /// </summary>
 public void Refresh(){var w=GameSession.World;if(w==null)return;if(cage!=null&&w.Prison?.ChallengeComplete==true){cage.QueueFree();cage=null;}var p=w.Prison;warrior?.ObserveWarrior(p?.ChallengeComplete??false,p?.Escort??false,p?.HatchUnlocked??false);var loc=w.PeacefulHeatherLocation?.Floor==w.CurrentFloor?w.PeacefulHeatherLocation:null;if(loc!=location){heather?.QueueFree();heather=null;location=loc;if(loc!=null){heather=new CreatureVisual(new Creature(DeepNetherHeather.Definition,loc.Position,new SeededRandom(99)),true);AddChild(heather);}}heather?.Refresh(DungeonGeometry.WorldPosition(w.Player.State.Position));}}
