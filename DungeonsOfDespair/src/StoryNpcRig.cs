/*
 * Builds a procedurally modelled story character from primitive meshes and animates it with small
 * idle and gesture motions. In _Ready, CharacterId picks one of three looks; the method assembles
 * meshes under a tree of pivot nodes and keeps the pivots that later move. A StoryNpcPoseClock
 * holds the idle time, gesture amount and warrior state, and ApplyPose turns those values into
 * pivot transforms. _Process drives Step each frame, while Dialogue and ObserveWarrior let game
 * code start gestures or change warrior state from outside.
 */
using System.Collections.Generic;
using Godot;
namespace DungeonsOfDespair
{
public partial class StoryNpcRig : Node3D
{
public string CharacterId { get; }
public StoryNpcPoseClock Clock { get; }
/// <summary>
/// Movable pivots, assigned only in _Ready; ApplyPose returns early while body is still null.
/// </summary>
Node3D body,head,beard,cloth,flourish;
/// <summary>
/// One entry per arm: arm is the shoulder pivot, forearm is the elbow pivot, and side is -1 or 1,
/// with side&gt;0 treated as the right arm in ApplyPose.
/// </summary>
readonly List<(Node3D arm,Node3D forearm,float side)> arms=new();
/// <summary>
/// Prism pivots for the sorcerer's flourish; the list stays empty for the other characters, so the
/// loop in ApplyPose does nothing for them.
/// </summary>
readonly List<Node3D> ornaments=new();
public const string Knight="wizard-knight",Sorcerer="great-sorcerer",Warrior="prison-warrior";
/// <summary>
/// Sets the node Name to the id and seeds the clock with the warrior flags before _Ready builds
/// anything.
/// </summary>
public StoryNpcRig(string id,bool released=false,bool escort=false,bool unlocked=false){CharacterId=id;Clock=new StoryNpcPoseClock(released,escort,unlocked);Name=id;}
/// <summary>
/// Creates an empty joint node at pos under parent, so meshes attached to it move when it is
/// rotated.
/// </summary>
static Node3D Pivot(Node3D parent,string name,Vector3 pos){Node3D p=new(){Name=name,Position=pos};parent.AddChild(p);return p;}
static Mesh Form=>CreatureMeshLibrary.Loft("story36-form",new Vector4[]{new(-1f,0.4f,0.5f,0),new(-0.6f,0.95f,0.9f,0),new(0.5f,1f,1f,0),new(1f,0.4f,0.5f,0)},8);
static Mesh Crystal=>CreatureMeshLibrary.Loft("story36-crystal",new Vector4[]{new(-1f,0,0,0),new(-0.35f,1,1,0),new(0.4f,0.8f,0.8f,0),new(1f,0,0,0)},6);
/// <summary>
/// Tips the shape -90 degrees about X, used for the robe, limbs, face, sword and crystals that must
/// stand along the vertical axis.
/// </summary>
static void Vertical(Node3D parent,Mesh mesh,Vector3 p,Vector3 scale,Material material){var m=CreatureMeshLibrary.Shape(parent,mesh,p,scale,material);m.RotationDegrees=new Vector3(-90,0,0);}
/// <summary>
/// Casts the material to StandardMaterial3D and makes it emit its own colour at half energy.
/// </summary>
static Material Glow(string key,Color color){var m=(StandardMaterial3D)CreatureMeshLibrary.Surface(key,color,0.4f);m.EmissionEnabled=true;m.Emission=color;m.EmissionEnergyMultiplier=0.5f;return m;}
public override void _Ready()
{
// Group membership is how the static Dialogue method finds rigs by id.
AddToGroup("StoryNpcVisuals");
bool knight=CharacterId==Knight,sorcerer=CharacterId==Sorcerer;
// Metallic is set after creation on the silver and gold materials only.
Material silver=CreatureMeshLibrary.Surface("story36-silver",new Color(.58f,.64f,.69f),.36f);((StandardMaterial3D)silver).Metallic=.65f;Material gold=CreatureMeshLibrary.Surface("story36-gold",new Color(.68f,.45f,.14f),.4f);((StandardMaterial3D)gold).Metallic=.55f;
Material worn=CreatureMeshLibrary.Surface("story36-worn",new Color(.25f,.29f,.31f),.8f),leather=CreatureMeshLibrary.Surface("story36-leather",new Color(.16f,.10f,.07f),.88f),indigo=CreatureMeshLibrary.Surface("story36-indigo",new Color(.16f,.19f,.39f),.88f),violetTrim=CreatureMeshLibrary.Surface("story36-violet-trim",new Color(.36f,.24f,.46f),.88f),royal=CreatureMeshLibrary.Surface("story36-royal-cloak",new Color(.26f,.11f,.15f),.88f),skin=CreatureMeshLibrary.Surface("story36-skin",sorcerer?new Color(.64f,.48f,.36f):new Color(.64f,.48f,.36f),.88f),dark=CreatureMeshLibrary.Surface("story36-dark",new Color(.035f,.04f,.05f),.88f),hair=CreatureMeshLibrary.Surface(sorcerer?"story36-white-hair":"story36-brown-hair",sorcerer?new Color(.66f,.65f,.60f):new Color(.18f,.12f,.085f),.88f);
Material aura=Glow("story36-blue",new Color(.2f,.44f,.65f));
// Knights get silver armour on torso, legs and arms; the others get the worn grey.
Material sleeve=knight?silver:worn;
// Beard hangs from head so it follows head turns. The face sits toward negative z, so cloth at z
// .15 hangs at the back.
body=Pivot(this,"Body",Vector3.Zero);head=Pivot(body,"Head",new Vector3(0,2.06f,0));beard=Pivot(head,"Beard",new Vector3(0,-.12f,-.12f));cloth=Pivot(body,"Cloth",new Vector3(0,1.67f,.15f));
if(sorcerer){
Vertical(body,CreatureMeshLibrary.Loft("story36-robe",new Vector4[]{new(.12f,.45f,.30f,0),new(.24f,.46f,.31f,0),new(.95f,.30f,.23f,0),new(1.32f,.27f,.20f,0),new(1.66f,.35f,.21f,0)},12),Vector3.Zero,Vector3.One,indigo);
// The robe's side panels and gold cords are mirrored by side, and each panel leans slightly
// outward through its Z rotation.
foreach(float side in new[]{-1,1}){var s=CreatureMeshLibrary.Shape(body,Form,new Vector3(side*.18f,1.03f,-.22f),new Vector3(.10f,.72f,.045f),violetTrim);s.Rotation=new Vector3(0,0,-side*.10f);CreatureMeshLibrary.Segment(body,new Vector3(side*.29f,1.64f,-.10f),new Vector3(side*.10f,1.03f,-.25f),.022f,gold);}
CreatureMeshLibrary.Shape(cloth,Form,new Vector3(0,-.64f,.08f),new Vector3(.35f,.67f,.065f),indigo);
}else{
CreatureMeshLibrary.Shape(body,Form,new Vector3(0,1.42f,0),new Vector3(.34f,.41f,.24f),sleeve);CreatureMeshLibrary.Shape(body,Form,new Vector3(0,1,0),new Vector3(.31f,.15f,.23f),knight?gold:leather);
foreach(float side in new[]{-1,1}){
// For each side this adds upper and lower leg pieces, a front plate, a foot and a shoulder piece,
// which is wider for the knight (.25 against .18).
Vertical(body,Form,new Vector3(side*.19f,.72f,0),new Vector3(.14f,.12f,.25f),sleeve);Vertical(body,Form,new Vector3(side*.2f,.32f,0),new Vector3(.13f,.12f,.23f),sleeve);CreatureMeshLibrary.Shape(body,Form,new Vector3(side*.2f,.43f,-.115f),new Vector3(.15f,.14f,.08f),knight?gold:worn);CreatureMeshLibrary.Shape(body,Form,new Vector3(side*.2f,.1f,-.09f),new Vector3(.16f,.10f,.26f),sleeve);CreatureMeshLibrary.Shape(body,Form,new Vector3(side*.36f,1.75f,0),new Vector3(knight?.25f:.18f,.17f,.27f),sleeve);
// The knight gets a gold strap and a glowing crystal on each side of the chest; the other
// non-sorcerer instead gets three thin leather bars per side.
if(knight){CreatureMeshLibrary.Segment(body,new Vector3(side*.1f,1.73f,-.22f),new Vector3(side*.26f,1.37f,-.22f),.022f,gold);CreatureMeshLibrary.Shape(body,Crystal,new Vector3(side*.12f,1.46f,-.246f),new Vector3(.025f,.07f,.012f),aura);}
else{for(int bar=0;bar<3;bar++)CreatureMeshLibrary.Segment(body,new Vector3(side*.12f+bar*.025f,1.6f-bar*.08f,-.245f),new Vector3(side*.22f+bar*.02f,1.55f-bar*.08f,-.247f),.006f,leather);}}
CreatureMeshLibrary.Shape(cloth,Form,new Vector3(0,-.57f,.13f),new Vector3(.37f,.69f,.07f),knight?indigo:royal);
// Four tatters along the cape's hem, centred on x = -.255, -.085, .085 and .255.
if(!knight)for(int i=0;i<4;i++)CreatureMeshLibrary.Shape(cloth,Crystal,new Vector3((i-1.5f)*.17f,-1.15f,.13f),new Vector3(.10f,.19f,.045f),royal);
}
// The neck is a silver gorget for the knight and skin for the others.
CreatureMeshLibrary.Segment(body,new Vector3(0,1.74f,0),new Vector3(0,1.95f,0),.09f,knight?silver:skin);
// The knight's head is a full helm: a shell, a gold faceplate, dark eye slits, a gold crest and a
// glowing crystal on top.
if(knight){CreatureMeshLibrary.Shape(head,Form,Vector3.Zero,new Vector3(.235f,.29f,.22f),silver);CreatureMeshLibrary.Shape(head,Form,new Vector3(0,-.04f,-.206f),new Vector3(.17f,.12f,.035f),gold);foreach(float side in new[]{-1,1})CreatureMeshLibrary.Segment(head,new Vector3(side*.035f,.025f,-.22f),new Vector3(side*.16f,.025f,-.2f),.017f,dark);
CreatureMeshLibrary.Segment(head,new Vector3(0,-.15f,-.24f),new Vector3(0,.24f,-.2f),.021f,gold);CreatureMeshLibrary.Shape(head,Crystal,new Vector3(0,.27f,0),new Vector3(.055f,.15f,.07f),aura);}
else{
// The bare-headed characters get a lofted face, and hair is added on top and at the sides.
Vertical(head,CreatureMeshLibrary.Loft("story36-face",new Vector4[]{new(-.22f,.09f,.08f,0),new(-.12f,.15f,.12f,0),new(.04f,.17f,.14f,0),new(.19f,.13f,.12f,0),new(.23f,.08f,.08f,0)},10),Vector3.Zero,Vector3.One,skin);CreatureMeshLibrary.Shape(head,Form,new Vector3(0,.12f,.06f),new Vector3(.19f,.16f,.14f),hair);
// Per side this adds side hair (longer for the sorcerer), a dark socket, an eye and a brow.
foreach(float side in new[]{-1,1}){CreatureMeshLibrary.Shape(head,Form,new Vector3(side*.17f,-.01f,.04f),new Vector3(.055f,sorcerer?.19f:.13f,.13f),hair);CreatureMeshLibrary.Shape(head,Form,new Vector3(side*.075f,.025f,-.138f),new Vector3(.042f,.023f,.013f),dark);CreatureMeshLibrary.Shape(head,Form,new Vector3(side*.072f,.026f,-.15f),new Vector3(.02f,.014f,.006f),CreatureMeshLibrary.Surface("story36-eyes",new Color(.53f,.6f,.62f),.88f));CreatureMeshLibrary.Segment(head,new Vector3(side*.036f,.074f,-.136f),new Vector3(side*.116f,.070f,-.12f),.011f,hair);
if(sorcerer)CreatureMeshLibrary.Segment(head,new Vector3(side*.05f,-0.012f,-0.142f),new Vector3(side*.115f,-0.022f,-0.126f),.005f,leather);}
CreatureMeshLibrary.Shape(head,Crystal,new Vector3(0,-.033f,-.15f),new Vector3(.033f,.065f,.048f),skin);
// The mouth is a leather segment. The sorcerer's beard is lower and longer (height .32 against
// .12).
CreatureMeshLibrary.Segment(head,new Vector3(-.048f,-.112f,-.115f),new Vector3(.048f,-.112f,-.115f),.009f,leather);CreatureMeshLibrary.Shape(beard,Form,new Vector3(0,sorcerer?-.24f:-.07f,.025f),new Vector3(.14f,sorcerer?.32f:.12f,.075f),hair);
if(sorcerer){CreatureMeshLibrary.Shape(head,Form,new Vector3(0,.23f,.02f),new Vector3(.23f,.09f,.19f),indigo);CreatureMeshLibrary.Shape(head,Crystal,new Vector3(0,.24f,-.17f),new Vector3(.045f,.065f,.015f),aura);}
else{var fringe=CreatureMeshLibrary.Shape(head,Form,new Vector3(.06f,.19f,-.09f),new Vector3(.15f,.065f,.09f),hair);fringe.Rotation=new Vector3(0,0,.28f);CreatureMeshLibrary.Segment(head,new Vector3(-.14f,-.04f,-.1f),new Vector3(-.09f,-.09f,-.12f),.006f,CreatureMeshLibrary.Surface("story36-scar",new Color(.44f,.25f,.21f),.88f));}
}
// Each arm is a chain of shoulder, elbow and hand pivots, so rotating the shoulder carries the
// elbow and hand with it.
foreach(float side in new[]{-1,1}){
var shoulder=Pivot(body,"Shoulder",new Vector3(side*.35f,1.66f,0));Vertical(shoulder,Form,new Vector3(side*.025f,-.18f,0),new Vector3(sorcerer?.13f:.105f,.1f,.23f),sorcerer?indigo:sleeve);
var elbow=Pivot(shoulder,"Elbow",new Vector3(side*.045f,-.36f,0));Vertical(elbow,Form,new Vector3(0,-.15f,0),new Vector3(sorcerer?.1f:.09f,.08f,.19f),sorcerer?violetTrim:sleeve);
var hand=Pivot(elbow,"Hand",new Vector3(0,-.32f,0));CreatureMeshLibrary.Shape(hand,Form,Vector3.Zero,new Vector3(.065f,.09f,.04f),sorcerer?skin:(knight?silver:leather));for(int finger=0;finger<4;finger++)CreatureMeshLibrary.Segment(hand,new Vector3((finger-1.5f)*.026f,-.045f,-.015f),new Vector3((finger-1.5f)*.023f,-.13f,-.025f),.011f,sorcerer?skin:(knight?silver:leather));
// A thumb on the inner side. Only the shoulder and elbow are stored for posing, so the hand keeps
// its build-time transform.
CreatureMeshLibrary.Segment(hand,new Vector3(-side*.06f,.015f,0),new Vector3(-side*.085f,-.05f,-.02f),.018f,sorcerer?skin:leather);arms.Add((shoulder,elbow,side));
// Only the side>0 hand carries the knight's sword: grip, gold crossguard, lofted blade and a
// glowing line along it.
if(side>0&&knight){CreatureMeshLibrary.Segment(hand,new Vector3(0,-.08f,-.03f),new Vector3(0,.16f,-.03f),.025f,leather);CreatureMeshLibrary.Segment(hand,new Vector3(-.14f,.14f,-.03f),new Vector3(.14f,.14f,-.03f),.022f,gold);
Vertical(hand,CreatureMeshLibrary.Loft("story36-sword",new Vector4[]{new(.16f,.065f,.016f,0),new(.87f,.045f,.012f,0),new(1.05f,0,0,0)},4),new Vector3(0,0,-.03f),Vector3.One,silver);CreatureMeshLibrary.Segment(hand,new Vector3(0,.24f,-.052f),new Vector3(0,.83f,-.047f),.009f,aura);}
// The sorcerer's staff runs from -.83 to 1.25 through the side>0 hand, with a crystal on top and
// two gold forks.
if(side>0&&sorcerer){CreatureMeshLibrary.Segment(hand,new Vector3(0,-.83f,0),new Vector3(0,1.25f,0),.032f,leather);Vertical(hand,Crystal,new Vector3(0,1.26f,0),new Vector3(.10f,.08f,.18f),aura);foreach(float fork in new[]{-1,1})CreatureMeshLibrary.Segment(hand,new Vector3(0,1.04f,0),new Vector3(fork*.12f,1.3f,0),.016f,gold);}
}
flourish=Pivot(body,"PrismaticFlourish",new Vector3(0,1.37f,-.35f));
// The five prisms sit at x = (i-2)*.16, from -.32 to .32, each with its own glowing colour.
if(sorcerer){var colors=new[]{new Color(.4f,.22f,.55f),new Color(.17f,.45f,.56f),new Color(.28f,.51f,.35f),new Color(.6f,.43f,.18f),new Color(.58f,.24f,.27f)};for(int i=0;i<5;i++){var p=Pivot(flourish,"Prism"+i,new Vector3((i-2)*.16f,0,-.04f));ornaments.Add(p);Vertical(p,Crystal,Vector3.Zero,new Vector3(.035f,.035f,.08f),Glow("story36-prism"+i,colors[i]));}CreatureMeshLibrary.Shape(body,Crystal,new Vector3(0,1.58f,-.23f),new Vector3(.05f,.09f,.025f),aura);}
// Runs after all meshes are attached. ApplyPose then gives the rig its pose before the first
// frame.
CreatureMeshLibrary.BatchStatic(body);ApplyPose();
}
/// <summary>
/// Every rig in the tree whose CharacterId matches receives the gesture, so duplicate ids all
/// react.
/// </summary>
public static void Dialogue(SceneTree tree,string id,StoryGesture gesture){foreach(Node node in tree.GetNodesInGroup("StoryNpcVisuals"))if(node is StoryNpcRig rig&&rig.CharacterId==id)rig.Clock.Play(gesture);}
/// <summary>
/// Poses immediately so a state change shows even when Step is skipping pose updates.
/// </summary>
public void ObserveWarrior(bool released,bool escort,bool unlocked){Clock.ObserveWarrior(released,escort,unlocked);ApplyPose();}
public override void _Process(double delta)
{
// Nearby means visible and within 22 units of the active camera, found by comparing the squared
// distance with 484. Without a camera, visibility alone decides.
var camera=GetViewport().GetCamera3D();Step(delta,IsVisibleInTree()&&(camera==null||GlobalPosition.DistanceSquaredTo(camera.GlobalPosition)<22f*22f));
}
public void Step(double delta,bool nearby)
{
// Active is read before Advance so a gesture ending during this step still gets one last pose. Far
// rigs with no gesture are not re-posed and stay frozen.
bool expressive=Clock.Active;Clock.Advance(delta,nearby);if(nearby||expressive)ApplyPose();
}
public void ApplyPose()
{
// Idle time drives the looping sway; amount scales how far each gesture motion goes.
if(body==null)return;float t=(float)Clock.IdleTime;float amount=Clock.Amount;bool sorcerer=CharacterId==Sorcerer;
// Here knight means the prison warrior before release, which adds a .12 rad hunch to body, head
// and arms.
bool knight=CharacterId==Warrior&&!Clock.Released;
body.Position=new Vector3(0,Mathf.Sin(t*1.6f)*.008f,0);body.Rotation=new Vector3(knight?.12f:0,0,Mathf.Sin(t*.7f)*.008f);body.Scale=new Vector3(1,1+Mathf.Sin(t*1.6f)*.005f,1);head.Rotation=new Vector3((knight?.12f:0)+amount*(Clock.Gesture==StoryGesture.Congratulations||Clock.Gesture==StoryGesture.Relief?.13f:.05f),Mathf.Sin(t*.55f)*.022f,0);
beard.Rotation=new Vector3(Mathf.Sin(t*1.3f)*.025f,0,0);cloth.Rotation=new Vector3(Mathf.Sin(t*.8f)*.018f,0,Mathf.Sin(t*.6f)*.012f);
// Worked example, unhunched left arm at amount 1: shoulder X = .02+.38 = .40, Z = -(-1)*(.04+.1) =
// .14, forearm X = .22+.5 = .72. The right arm moves less (.10, .08).
foreach(var arm in arms){bool right=arm.side>0;float resting=knight?.12f:.02f;arm.arm.Rotation=new Vector3(resting+amount*(right?.10f:.38f),0,-arm.side*(.04f+amount*(knight?.02f:.1f)));arm.forearm.Rotation=new Vector3((knight?.4f:right?.08f:.22f)+amount*(right?.08f:.5f),0,0);}
// The flourish shows only for the sorcerer during Guidance, Warning or Celebration. Prisms keep
// their build-time X, rise .15 per unit amount, and bob and spin with per-index phase offsets.
flourish.Visible=sorcerer&&Clock.Active&&Clock.Gesture is StoryGesture.Guidance or StoryGesture.Warning or StoryGesture.Celebration;for(int i=0;i<ornaments.Count;i++){ornaments[i].Position=new Vector3((i-2)*.16f,amount*.15f+Mathf.Sin(t*2+i)*.015f,-.04f);ornaments[i].Rotation=new Vector3(0,t*.25f+i,0);}
}
}}
