/*
 * Builds a small humanoid figure from lofted and segment meshes under a Body pivot, then poses it
 * each frame from an animation clock, an appearance mode and two local timers. _Ready creates the
 * node tree once, batches static meshes, gathers every GeometryInstance3D under the body and
 * applies a first pose; before that, ApplyPose returns early because body is null. Step advances
 * the clock and timers and reposes only while the figure is nearby or something is still
 * animating. SetAppearance starts a one-time transformation on switching to Hostile, and Dialogue
 * restarts a gesture on each non-hostile rig in the group.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace DungeonsOfDespair;
public partial class HeatherRig:Node3D{
 /// <summary>
 /// transformation and gesture start past their cutoffs (.55 and 1.5), so nothing plays until
 /// SetAppearance or Dialogue resets one to zero; transformed starts true for a Hostile rig, so
 /// that rig never plays the transition.
 /// </summary>
 Node3D body,head,magic,staff,flare;bool transformed;double transformation=1,gesture=2;
 public HeatherAppearance Appearance{get;private set;}
 public int TransformationsStarted{get;private set;}
 /// <summary>
 /// ApplyPose sets the aura and staff visibility together from the hostile flag, so this is true
 /// only for a posed hostile rig.
 /// </summary>
 public bool MagicVisible=>magic?.Visible==true&&staff?.Visible==true;
 public CreatureAnimationClock Clock{get;}=new("deep_nether_heather");
 /// <summary>
 /// Each arm entry keeps its side sign, -1 or 1, which mirrors offsets and picks the staff arm;
 /// geometry is filled by Collect and faded in ApplyPose.
 /// </summary>
 readonly List<(Node3D shoulder,Node3D elbow,float side)>arms=[];readonly List<Node3D>feet=[];readonly List<GeometryInstance3D>geometry=[];
 public HeatherRig(HeatherAppearance appearance=HeatherAppearance.Innocent){Appearance=appearance;transformed=appearance==HeatherAppearance.Hostile;Name="HeatherRig";}
 static Node3D Pivot(Node3D p,string name,Vector3 pos){var n=new Node3D{Name=name,Position=pos};p.AddChild(n);return n;}
 /// <summary>
 /// Expression-bodied, so every read calls Loft again with the same name and profile.
 /// </summary>
 static Mesh Gem=>CreatureMeshLibrary.Loft("heather-gem",[new(-1,0,0,0),new(-.35f,1,1,0),new(.45f,.75f,.75f,0),new(1,0,0,0)],6);
 static Mesh Form=>CreatureMeshLibrary.Loft("heather-form",[new(-1,.38f,.48f,0),new(-.55f,.92f,.87f,0),new(.25f,1,1,0),new(.8f,.65f,.68f,0),new(1,.2f,.2f,0)],8);
 /// <summary>
 /// Places the shape, then tilts it -90 degrees about X.
 /// </summary>
 static MeshInstance3D Vertical(Node3D p,Mesh mesh,Vector3 pos,Vector3 scale,Material m){var mi=CreatureMeshLibrary.Shape(p,mesh,pos,scale,m);mi.RotationDegrees=new Vector3(-90,0,0);return mi;}
 /// <summary>
 /// Each call builds and returns a new emissive material.
 /// </summary>
 static Material Glow(){var m=(StandardMaterial3D)CreatureMeshLibrary.Surface("heather-violet",new Color(.58f,.13f,.88f),.35f);m.EmissionEnabled=true;m.Emission=new Color(.5f,.06f,.85f);m.EmissionEnergyMultiplier=1.2f;return m;}
 public override void _Ready(){AddToGroup("HeatherDialogueVisuals");var purple=CreatureMeshLibrary.Surface("heather-purple",new Color(.3f,.12f,.4f),.88f);var hem=CreatureMeshLibrary.Surface("heather-hem",new Color(.48f,.29f,.53f),.88f);var skin=CreatureMeshLibrary.Surface("heather-skin",new Color(.72f,.49f,.37f),.88f);var apple=CreatureMeshLibrary.Surface("heather-chestnut",new Color(.16f,.065f,.027f),.88f);var hair=CreatureMeshLibrary.Surface("heather-hair-highlight",new Color(.24f,.105f,.045f),.88f);var lash=CreatureMeshLibrary.Surface("heather-lashes",new Color(.045f,.025f,.035f),.88f);var white=CreatureMeshLibrary.Surface("heather-eyes",new Color(.72f,.68f,.58f),.88f);var pupil=CreatureMeshLibrary.Surface("heather-iris",new Color(.22f,.28f,.17f),.88f);var lips=CreatureMeshLibrary.Surface("heather-lips",new Color(.63f,.34f,.3f),.88f);body=Pivot(this,"Body",Vector3.Zero);
 Vertical(body,CreatureMeshLibrary.Loft("heather-dress",[new(.13f,.44f,.3f,0),new(.22f,.46f,.31f,0),new(.7f,.32f,.24f,0),new(1.03f,.22f,.16f,0),new(1.24f,.19f,.145f,0),new(1.43f,.27f,.18f,0),new(1.55f,.29f,.15f,0)],12),Vector3.Zero,Vector3.One,purple);Vertical(body,CreatureMeshLibrary.Loft("heather-belt",[new(1.04f,.223f,.165f,0),new(1.1f,.211f,.16f,0)],12),Vector3.Zero,Vector3.One,hem);
 CreatureMeshLibrary.Segment(body,new(0,1.52f,0),new(0,1.71f,0),.075f,skin);head=Pivot(body,"Face",new(0,1.84f,0));CreatureMeshLibrary.Shape(head,CreatureMeshLibrary.Round,Vector3.Zero,new(.157f,.211f,.14f),skin);CreatureMeshLibrary.Shape(head,Form,new(0,.09f,.06f),new(.18f,.17f,.13f),apple);
 // The loop runs side -1 first, so arms[0] and feet[0] belong to the -1 side; the staff hangs only
 // from the +1 hand. Finger offsets (i-1.5)*.022 give -.033, -.011, .011 and .033, and the two
 // outer fingers end .015 higher.
 foreach(float side in new[]{-1f,1}){CreatureMeshLibrary.Shape(head,Form,new(side*.085f,.16f,-.08f),new(.1f,.06f,.1f),apple).Rotation=new Vector3(0,0,side*.25f);CreatureMeshLibrary.Shape(head,Form,new(side*.158f,-.06f,.015f),new(.055f,.25f,.1f),apple);CreatureMeshLibrary.Segment(head,new(side*.17f,.08f,-.035f),new(side*.18f,-.26f,.045f),.012f,hair);CreatureMeshLibrary.Shape(head,Form,new(side*.064f,.026f,-.126f),new(.047f,.027f,.012f),lash);CreatureMeshLibrary.Shape(head,Form,new(side*.064f,.024f,-.137f),new(.035f,.018f,.008f),white);CreatureMeshLibrary.Shape(head,Form,new(side*.061f,.024f,-.146f),new(.012f,.015f,.006f),pupil);CreatureMeshLibrary.Segment(head,new(side*.035f,.069f,-.125f),new(side*.1f,.072f,-.119f),.009f,apple);var shoulder=Pivot(body,"Shoulder",new(side*.28f,1.48f,0));Vertical(shoulder,Form,new(side*.025f,-.16f,0),new(.085f,.08f,.2f),purple);var elbow=Pivot(shoulder,"Elbow",new(side*.045f,-.32f,0));Vertical(elbow,Form,new(0,-.13f,0),new(.055f,.05f,.16f),skin);var hand=Pivot(elbow,"Hand",new(0,-.29f,0));CreatureMeshLibrary.Shape(hand,Form,Vector3.Zero,new(.055f,.075f,.029f),skin);for(int i=0;i<4;i++)CreatureMeshLibrary.Segment(hand,new((i-1.5f)*.022f,-.04f,-.005f),new((i-1.5f)*.021f,-.12f+(i is 0 or 3?.015f:0),-.016f),.009f,skin);CreatureMeshLibrary.Segment(hand,new(-side*.04f,.02f,0),new(-side*.077f,-.035f,-.015f),.016f,skin);arms.Add((shoulder,elbow,side));var foot=Pivot(body,"Foot",new(side*.16f,.08f,-.04f));feet.Add(foot);CreatureMeshLibrary.Shape(foot,Form,new(0,0,-.045f),new(.095f,.075f,.17f),lash);if(side>0){staff=Pivot(hand,"EnchantedStaff",new(.035f,0,-.045f));CreatureMeshLibrary.Segment(staff,new(0,-.65f,0),new(0,1.02f,0),.028f,apple);Vertical(staff,Gem,new(0,1.08f,0),new(.095f,.08f,.16f),Glow());foreach(float f in new[]{-1f,1})CreatureMeshLibrary.Segment(staff,new(0,.87f,0),new(f*.1f,1.08f,0),.014f,hem);}}
 CreatureMeshLibrary.Shape(head,CreatureMeshLibrary.Round,new(0,-.022f,-.132f),new(.027f,.042f,.031f),skin);CreatureMeshLibrary.Shape(head,CreatureMeshLibrary.Round,new(0,-.092f,-.124f),new(.037f,.009f,.007f),lips);
 // The eye pivots are named "VioletEye-1" and "VioletEye1"; ApplyPose finds them by that prefix.
 // The six aura gems sit at 60 degree steps on radius .51, at heights .35, .77 and 1.19 in turn
 // via i%3.
 magic=Pivot(body,"HeatherAura",Vector3.Zero);foreach(float side in new[]{-1f,1}){var face=Pivot(head,"VioletEye"+side,Vector3.Zero);CreatureMeshLibrary.Shape(face,Form,new(side*.061f,.024f,-.154f),new(.028f,.016f,.006f),Glow());}for(int i=0;i<6;i++){float a=i*Mathf.Tau/6;Vertical(magic,Gem,new(Mathf.Cos(a)*.51f,.35f+i%3*.42f,Mathf.Sin(a)*.51f),new(.025f,.025f,.09f),Glow());}
 // Collect runs after BatchStatic, so it gathers whatever geometry is left under the body once
 // batching is done.
 flare=Pivot(magic,"TransitionEnergy",new(0,1.05f,0));for(int i=0;i<8;i++){float a=i*Mathf.Tau/8;Vertical(flare,Gem,new(Mathf.Cos(a)*.52f,0,Mathf.Sin(a)*.52f),new(.025f,.025f,.55f),Glow());}CreatureMeshLibrary.BatchStatic(body);Collect(body);ApplyPose();}
 void Collect(Node n){foreach(Node c in n.GetChildren()){if(c is GeometryInstance3D g)geometry.Add(g);Collect(c);}}
 /// <summary>
 /// Leaving Hostile and returning does not replay the transition, because transformed stays true.
 /// </summary>
 public void SetAppearance(HeatherAppearance appearance){if(Appearance==appearance)return;if(appearance==HeatherAppearance.Hostile&&!transformed){transformed=true;transformation=0;TransformationsStarted++;}Appearance=appearance;ApplyPose();}
 public static void Dialogue(SceneTree tree){foreach(Node n in tree.GetNodesInGroup("HeatherDialogueVisuals"))if(n is HeatherRig h&&h.Appearance!=HeatherAppearance.Hostile)h.gesture=0;}
 /// <summary>
 /// wasActive is read before the clock advances, so the frame on which an animation ends is still
 /// posed and the rig settles at rest.
 /// </summary>
 public void Step(double delta,bool nearby){bool wasActive=Clock.Active||transformation<.55||gesture<1.5;Clock.Advance(delta,nearby);transformation+=Math.Max(0,delta);gesture+=Math.Max(0,delta);if(nearby||wasActive)ApplyPose();}
 /// <summary>
 /// change is a half sine over .55 seconds: at transformation .275 it peaks at sin(pi/2) = 1. gest
 /// works the same way over 1.5 seconds. warmth raises the positive half of a slow sine to the
 /// tenth power, which gives brief, sharp peaks.
 /// </summary>
 public void ApplyPose(){if(body is null)return;bool hostile=Appearance==HeatherAppearance.Hostile,innocent=Appearance==HeatherAppearance.Innocent;float idle=(float)Clock.IdleTime,attack=Clock.Attack,hit=Clock.Hit,death=Clock.Death;float change=hostile&&transformation<.55?Mathf.Sin((float)transformation/.55f*Mathf.Pi):0,gest=gesture<1.5?Mathf.Sin((float)gesture/1.5f*Mathf.Pi):0,warmth=innocent?Mathf.Pow(Mathf.Max(0,Mathf.Sin(idle*.7f)),10):0;
  // The flare shows only on a hostile rig during the transition, while dying, or while the clock
  // reports casting.
  magic.Visible=staff.Visible=hostile;foreach(Node child in head.GetChildren())if(child is Node3D eye&&eye.Name.ToString().StartsWith("VioletEye"))eye.Visible=hostile;flare.Visible=hostile&&(change>0||death>0||Clock.Casting);flare.Scale=new(1+change*.3f+death*.2f,.25f+change+death*.7f+attack*.3f,1+change*.3f+death*.2f);magic.Rotation=new(0,idle*.25f+death*2,0);
  // At death 1 the body shrinks to .15 in width and depth and to .8 in height, and rises by .3.
  body.Position=new(0,Mathf.Sin(idle*1.8f)*.008f+death*.3f,-attack*.075f+hit*.04f);body.Scale=new(1-death*.85f,1-death*.2f,1-death*.85f);body.Rotation=new((innocent?.045f:hostile?-.035f:0)+hit*.12f,0,innocent?Mathf.Sin(idle*13)*.004f:0);
  head.Rotation=new((innocent?.09f:0)+gest*.07f-hit*.08f,Mathf.Sin(idle*.65f)*(innocent?.07f:.025f),innocent?.035f:0);
  // spare marks the +1 arm that holds the staff. When hostile, both shoulders lift by .7*attack
  // while casting; otherwise the staff arm swings back by .45*attack and the other arm by
  // .1*attack.
  foreach(var a in arms){bool spare=a.side>0;float shoulder=hostile?Clock.Casting?.7f*attack:spare?-.45f*attack:.1f*attack:innocent?.15f+(spare?warmth*.45f:0):.12f+gest*.18f;a.shoulder.Rotation=new(shoulder+change*.25f+hit*.08f,0,-a.side*(hostile?.11f:.035f));a.elbow.Rotation=new(hostile?(spare?.1f:.3f)+attack*.2f:innocent?(spare?.5f+warmth*1.5f:.9f):.65f+gest*.35f,0,innocent?a.side*.15f:a.side*.2f);}
  // freeze completes one sine cycle while MoveProgress runs below 1. At progress .25, freeze is 1:
  // foot 0 moves to z = .08, foot 1 to z = -.16, and both lift by .025.
  float freeze=Clock.MoveProgress<1?Mathf.Sin(Clock.MoveProgress*Mathf.Tau):0;for(int i=0;i<feet.Count;i++)feet[i].Position=new((i==0?-1:1)*.16f,.08f+Mathf.Abs(freeze)*.025f,-.04f+freeze*(i==0?1:-1)*.12f);
  // Transparency follows death directly, so every collected mesh fades as the death value grows.
  foreach(var g in geometry)g.Transparency=death;}
}
