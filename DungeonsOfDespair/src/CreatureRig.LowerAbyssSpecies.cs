/*
 * Builds the meshes for three large species and a group of ordinary ones out of pivots and shaped
 * pieces, and poses the large ones from the animation clock. Each builder hangs pieces under body
 * and assigns the head and jaw pivots, while limb helpers fill the arms and legs lists that
 * ApplyLowerAbyssPose later walks. The pose method only writes rotations, positions and scales
 * onto those pivots, so a builder must have run before it. Species strings choose the pose
 * numbers: the drake and the behemoth get their own values, and any other species reaching the
 * pose takes the fallback values.
 */
using Godot;
using System.Linq;

namespace DungeonsOfDespair;

/// <summary>Skeletal creature made from mesh pieces. Species code adds anatomy; the rig owns
/// its pivots and animation clock.</summary>
public partial class CreatureRig: Node3D{
	/// <summary>
	/// Stacks a lower torso, a wider chest and a belly patch on body, then a head pivot with a jaw
	/// pivot under it. The mouth, eyes and teeth sit at negative z, so negative z is the face side
	/// of this figure.
	/// </summary>
	void AbyssalBehemoth(){
		var hide=CreatureMeshLibrary.Surface("behemoth-hide",new(.19f,.145f,.23f),.88f);
		var ridge=CreatureMeshLibrary.Surface("behemoth-ridges",new(.115f,.085f,.145f),.88f);
		var belly=CreatureMeshLibrary.Surface("behemoth-belly",new(.29f,.23f,.3f),.88f);
		var horn=CreatureMeshLibrary.Surface("behemoth-horns",new(.42f,.37f,.31f),.88f);
		var eye=Glow("behemoth-eyes",new(.48f,.28f,.16f));
		var mouth=CreatureMeshLibrary.Surface("behemoth-mouth",new(.035f,.02f,.025f),.88f);
		CreatureMeshLibrary.Shape(body,ForgottenFlesh,new(0,1.35f,.08f),new(.54f,.65f,.37f),hide);
		CreatureMeshLibrary.Shape(body,ForgottenFlesh,new(0,1.79f,.13f),new(.63f,.39f,.39f),hide);
		CreatureMeshLibrary.Shape(body,ForgottenFlesh,new(0,1.29f,-.2f),new(.38f,.43f,.17f),belly);
		head=Pivot(body,"HornedBeast",new(0,2.12f,-.2f));
		CreatureMeshLibrary.Shape(head,ForgottenFlesh,Vector3.Zero,new(.32f,.32f,.28f),hide);
		CreatureMeshLibrary.Shape(head,ForgottenFlesh,new(0,-.06f,-.22f),new(.26f,.18f,.21f),hide);
		CreatureMeshLibrary.Shape(head,CreatureMeshLibrary.Box,new(0,-.13f,-.38f),new(.35f,.04f,.025f),mouth);
		jaw=Pivot(head,"CrushingJaw",new(0,-.22f,-.1f));
		CreatureMeshLibrary.Shape(jaw,ForgottenFlesh,new(0,0,-.1f),new(.27f,.12f,.23f),belly);
		Teeth(jaw,horn,.075f,-.27f,5,.055f);
		// side is -1 and then 1 and multiplies every x offset, so each pass builds the mirror
		// image of the other across x=0.
		foreach(float side in new[]{-1f,1f}){
			CreatureMeshLibrary.Shape(head,ForgottenFlesh,new(side*.205f,.075f,-.225f),new(.044f,.032f,.032f),eye);
			CreatureMeshLibrary.Shape(head,Plate,new(side*.19f,.13f,-.19f),new(.16f,.055f,.105f),ridge);
			LongPiece(head,ForgottenFang,new(side*.4f,.33f,.13f),new(side*.23f,.17f,.03f),.09f,.09f,horn);
			// This limb starts at hip height .91 and reaches down to .15, while the one below
			// starts at shoulder height 1.78. The last argument is false here and true there.
			var arm=HeavyLimb(new(side*.28f,.91f,.07f),new(side*.34f,.48f,.03f),new(side*.37f,.15f,-.11f),.22f,ForgottenFlesh,hide,side,false);
			CreatureMeshLibrary.Shape(arm,ForgottenFlesh,new(0,0,-.035f),new(.25f,.16f,.3f),hide);
			Claws(arm,horn,.1f,-.25f);
			var hammer=HeavyLimb(new(side*.54f,1.78f,.03f),new(side*.72f,1.28f,-.03f),new(side*.75f,.83f,-.12f),.25f,ForgottenFlesh,hide,side,true);
			CreatureMeshLibrary.Shape(hammer,ForgottenFlesh,Vector3.Zero,new(.25f,.28f,.23f),hide);
			// (i-1)*.12 places three knuckle pieces at x = -.12, 0 and .12 across the end of the
			// upper limb.
			for(int i=0;i<3;i++)CreatureMeshLibrary.Shape(hammer,ForgottenFlesh,new((i-1)*.12f,-.12f,-.13f),new(.075f,.12f,.09f),belly);
			// The cast gives access to Rotation. The z tilt of side*.18 mirrors between the two
			// shoulder spikes.
			var spike=(Node3D)CreatureMeshLibrary.Shape(body,Plate,new(side*.42f,1.97f,.14f),new(.22f,.09f,.25f),ridge);
			spike.Rotation=new(0,0,side*.18f);
		}
		// Five back plates sit at z .39 and step down .16 each, from 1.86 to 1.22. x alternates
		// between +.04 and -.04, so the row zigzags.
		for(int i=0;i<5;i++)CreatureMeshLibrary.Shape(body,Plate,new(i%2==0?.04f:-.04f,1.86f-i*.16f,.39f),new(.15f,.13f,.07f),ridge);
	}
	/// <summary>
	/// Builds a dark torso core with a tissue mass on the negative-x side, a bone pelvis plate, and
	/// a spine segment from 1.2 to 2.13 for the ribs to hang from.
	/// </summary>
	void RottingColossus(){
		var tissue=CreatureMeshLibrary.Surface("rotting-tissue",new(.32f,.35f,.27f),.88f);
		var bone=CreatureMeshLibrary.Surface("rotting-bone",new(.58f,.55f,.42f),.88f);
		var cavity=CreatureMeshLibrary.Surface("rotting-cavities",new(.085f,.075f,.05f),.88f);
		var cloth=CreatureMeshLibrary.Surface("rotting-rags",new(.22f,.19f,.13f),.88f);
		var bindings=CreatureMeshLibrary.Surface("rotting-restraints",new(.2f,.19f,.16f),.88f);
		var lantern=Glow("rotting-eyes",new(.3f,.34f,.19f));
		CreatureMeshLibrary.Shape(body,ForgottenFlesh,new(0,1.64f,.04f),new(.33f,.64f,.22f),cavity);
		CreatureMeshLibrary.Shape(body,ForgottenFlesh,new(-.23f,1.78f,.03f),new(.2f,.49f,.22f),tissue);
		CreatureMeshLibrary.Shape(body,Plate,new(0,1.16f,.04f),new(.31f,.19f,.2f),bone);
		CreatureMeshLibrary.Segment(body,new(0,1.2f,-.18f),new(0,2.13f,-.16f),.039f,bone);
		// Six rib rows per side. Each rib runs out from the spine at x=0, then bends forward to z
		// -.05. Width shrinks .013 per row, so row 0 reaches x .27 and row 5 reaches .205.
		for(int i=0;i<6;i++)foreach(float side in new[]{-1f,1f}){
			var from=new Vector3(0,2.06f-i*.13f,-.17f);
			var to=new Vector3(side*(.27f-i*.013f),2.01f-i*.13f,-.2f);
			CreatureMeshLibrary.Segment(body,from,to,.029f,bone);
			CreatureMeshLibrary.Segment(body,to,new(side*.26f,1.95f-i*.13f,-.05f),.025f,bone);
		}
		// The skull pivot and the jaw pivot below it are both offset slightly in +x, so the head
		// sits off the spine line.
		head=Pivot(body,"GiantSkull",new(.045f,2.49f,-.07f));
		CreatureMeshLibrary.Shape(head,ForgottenFlesh,Vector3.Zero,new(.235f,.32f,.21f),bone);
		CreatureMeshLibrary.Shape(head,ForgottenFlesh,new(-.13f,.015f,.025f),new(.14f,.28f,.2f),tissue);
		jaw=Pivot(head,"HangingJaw",new(.02f,-.22f,-.045f));
		CreatureMeshLibrary.Shape(jaw,ForgottenFlesh,Vector3.Zero,new(.18f,.075f,.16f),bone);
		Teeth(jaw,bone,.05f,-.135f,5,.035f);
		CreatureMeshLibrary.Shape(head,ForgottenFlesh,new(0,-.07f,-.2f),new(.038f,.055f,.025f),cavity);
		foreach(float side in new[]{-1f,1f}){
			CreatureMeshLibrary.Shape(head,ForgottenFlesh,new(side*.1f,.035f,-.195f),new(.073f,.072f,.025f),cavity);
			// The glowing point sits at z -.221, just ahead of the socket face at -.195, so it
			// shows in front of the dark cavity.
			CreatureMeshLibrary.Shape(head,ForgottenFlesh,new(side*.1f,.03f,-.221f),new(.025f,.025f,.013f),lantern);
			// The negative side's shoulder is set higher (2.14 against 2.06). The same height
			// starts the arm chain, so the lean carries down the limb.
			float height=side<0?2.14f:2.06f;
			CreatureMeshLibrary.Shape(body,ForgottenFlesh,new(side*.34f,height,.02f),new(.18f,.18f,.21f),bone);
			var hand=HeavyLimb(new(side*.36f,height,.02f),new(side*.49f,1.48f,.01f),new(side*.53f,.9f,-.08f),.115f,ForgottenFlesh,bone,side,true);
			CreatureMeshLibrary.Shape(hand,ForgottenFlesh,Vector3.Zero,new(.14f,.17f,.085f),bone);
			for(int i=0;i<3;i++)CreatureMeshLibrary.Segment(hand,new((i-1)*.06f,-.06f,-.035f),new((i-1)*.065f,-.23f,-.08f),.017f,bone);
			// arms[^1] is the entry added most recently, so this line and the next must stay
			// directly after the HeavyLimb call above. Moved elsewhere, they would decorate a
			// different arm.
			CreatureMeshLibrary.Shape(arms[^1].hip,ForgottenFlesh,new(0,-.26f,0),new(.14f,.27f,.13f),tissue);
			CreatureMeshLibrary.Shape(arms[^1].knee,CreatureMeshLibrary.Box,new(0,-.2f,0),new(.23f,.075f,.22f),bindings);
			var foot=HeavyLimb(new(side*.21f,1.13f,.04f),new(side*.25f,.61f,.015f),new(side*.27f,.14f,-.07f),.135f,ForgottenFlesh,bone,side,false);
			// Same rule as above for legs: this must follow the HeavyLimb call that builds this
			// side's leg.
			CreatureMeshLibrary.Shape(legs[^1].hip,ForgottenFlesh,new(0,-.2f,0),new(.16f,.25f,.15f),tissue);
			CreatureMeshLibrary.Shape(foot,ForgottenFlesh,new(0,0,-.065f),new(.18f,.13f,.28f),bone);
		}
		// Three rags hang at x -.18, 0 and .18. Only i=1 has i%2 equal to 1, so the middle one is
		// longer (.42 against .32). The (i-1)*.06 tilt fans the outer two in opposite directions.
		for(int i=0;i<3;i++)CreatureMeshLibrary.Shape(body,Plate,new((i-1)*.18f,1.04f,-.2f),new(.1f,.32f+i%2*.1f,.025f),cloth).Rotation=new(0,0,(i-1)*.06f);
		CreatureMeshLibrary.Segment(body,new(-.28f,1.79f,-.19f),new(-.17f,1.31f,-.23f),.04f,tissue);
	}
	/// <summary>
	/// Builds a low body at height .64 with a neck piece rising toward -z and the head pivot at its
	/// end. Legs are built pivot by pivot here rather than through HeavyLimb.
	/// </summary>
	void InfernalDrake(){
		var scale=CreatureMeshLibrary.Surface("drake-scales",new(.14f,.13f,.13f),.88f);
		var ridge=CreatureMeshLibrary.Surface("drake-ridges",new(.27f,.2f,.17f),.88f);
		var belly=CreatureMeshLibrary.Surface("drake-belly",new(.33f,.27f,.22f),.88f);
		var horn=CreatureMeshLibrary.Surface("drake-horns",new(.45f,.39f,.29f),.88f);
		var ember=Glow("drake-embers",new(.54f,.16f,.035f));
		var mouth=CreatureMeshLibrary.Surface("drake-mouth",new(.025f,.018f,.015f),.88f);
		CreatureMeshLibrary.Shape(body,ForgottenFlesh,new(0,.64f,.02f),new(.47f,.34f,.58f),scale);
		CreatureMeshLibrary.Shape(body,ForgottenFlesh,new(0,.46f,-.015f),new(.36f,.16f,.48f),belly);
		LongPiece(body,ForgottenFlesh,new(0,.73f,-.28f),new(0,.94f,-.43f),.25f,.25f,scale);
		head=Pivot(body,"PredatorHead",new(0,1.02f,-.43f));
		CreatureMeshLibrary.Shape(head,CreatureMeshLibrary.Loft("drake-head",new Vector4[]{new(-.43f,.19f,.09f,-.015f),
			new(-.21f,.29f,.15f,.02f),new(.035f,.27f,.22f,.04f),new(.23f,.15f,.14f,.01f)},10),Vector3.Zero,Vector3.One,scale);
		CreatureMeshLibrary.Shape(head,CreatureMeshLibrary.Box,new(0,-.095f,-.31f),new(.37f,.035f,.17f),mouth);
		jaw=Pivot(head,"BitingJaw",new(0,-.14f,-.01f));
		CreatureMeshLibrary.Shape(jaw,ForgottenFlesh,new(0,-.015f,-.22f),new(.245f,.075f,.25f),belly);
		Teeth(jaw,horn,.075f,-.33f,5,.045f);
		foreach(float side in new[]{-1f,1f}){
			CreatureMeshLibrary.Shape(head,ForgottenFlesh,new(side*.225f,.085f,-.14f),new(.043f,.033f,.03f),ember);
			LongPiece(head,ForgottenFang,new(side*.32f,.32f,.17f),new(side*.21f,.15f,.05f),.06f,.06f,horn);
			CreatureMeshLibrary.Shape(head,Plate,new(side*.19f,.14f,-.08f),new(.14f,.035f,.13f),ridge);
			for(int i=0;i<2;i++){
				float z=i==0?-.3f:.35f;
				// Each leg is a thigh, knee and foot pivot chain. Every child pivot is placed at
				// the end of its parent's piece, so rotating the knee turns the shin about that
				// joint.
				var thigh=Pivot(body,"StalkingLeg",new(side*.36f,.64f,z));
				LongPiece(thigh,ForgottenFlesh,Vector3.Zero,new(side*.18f,-.28f,.04f),.15f,.16f,scale);
				var shin=Pivot(thigh,"Knee",new(side*.18f,-.28f,.04f));
				LongPiece(shin,ForgottenFlesh,Vector3.Zero,new(side*.025f,-.22f,-.08f),.1f,.1f,scale);
				var foot=Pivot(shin,"Foot",new(side*.025f,-.22f,-.1f));
				CreatureMeshLibrary.Shape(foot,ForgottenFlesh,Vector3.Zero,new(.17f,.12f,.2f),scale);
				Claws(foot,horn,.075f,-.19f);
				// Tuple order is hip, knee, side, index, matching the fields the pose reads. Index
				// 0 is the front leg (z -.3) and index 1 the back leg (z .35).
				legs.Add((thigh,shin,side,i));
			}
			float[] radii={.035f,.095f,.025f};
			var wing=(Node3D)CreatureMeshLibrary.Shape(body,CreatureMeshLibrary.Loft("drake-winglet",new Vector4[]{
				new(-.3f,radii[0],.04f,0),new(-.06f,radii[1],.25f,.07f),new(.3f,radii[2],.055f,0)},7),new(side*.43f,.8f,.13f),Vector3.One,ridge);
			wing.Rotation=new(0,0,-side*.18f);
			CreatureMeshLibrary.Segment(body,new(side*.4f,.91f,-.08f),new(side*.46f,.94f,.31f),.018f,ember);
		}
		// Starts the tail behind the body at z .46. Only the drake branch of the pose animates
		// tail and tailLinks.
		Tail(new(0,.56f,.46f),scale,.17f);
		for(int i=0;i<5;i++)CreatureMeshLibrary.Shape(body,Plate,new(0,.94f,.42f-i*.15f),new(.14f,.06f,.11f),ridge);
	}
	/// <summary>
	/// walking is 1 while MoveProgress is below 1 and 0 otherwise. alive = 1 - death scales every
	/// idle and gait term, so at death=1 all sway and stride stop and only the death offsets
	/// remain.
	/// </summary>
	void ApplyLowerAbyssPose(){
		bool drake=Species=="infernal_drake",behemoth=Species=="abyssal_behemoth";
		float time=(float)Clock.IdleTime,attack=Clock.Attack,hit=Clock.Hit,death=Clock.Death,alive=1-death;
		float walking=Clock.MoveProgress<1?1:0;
		float walk=Clock.MoveProgress*Mathf.Tau;
		body.Position=new(Mathf.Sin(time*.8f)*(behemoth?.017f:.01f)*alive,0,-attack*(drake?.055f:.04f)+hit*.05f);
		// Height shrinks with death. At death=1 the sine term is zeroed by alive, so y scale ends
		// at .48 for the drake (1-.52) and .38 for others.
		body.Scale=new(1-death*.05f,1+Mathf.Sin(time*(behemoth?1.2f:1.6f))*(behemoth?.017f:.009f)*alive-death*(drake?.52f:.62f),1);
		body.Rotation=new(hit*(drake?.08f:.13f)-death*(drake?.06f:.12f),0,Mathf.Sin(time*.85f)*(behemoth?.018f:drake?.008f:.028f)*alive+death*(drake?0:.1f));
		head.Position=headRest+new Vector3(0,-death*.11f,-attack*(drake?.15f:.035f));
		head.Rotation=new(-attack*.12f+hit*.16f+death*.27f,Mathf.Sin(time*.9f)*.025f*alive,0);
		// Species other than drake and behemoth keep the jaw .07 open at rest. At attack=1 the
		// drake opens .34, the behemoth .22 and others .15+.07.
		jaw.Rotation=new(-attack*(drake?.34f:behemoth?.22f:.15f)-(!drake&&!behemoth?.07f:0),0,0);
		foreach(var leg in legs){
			// Gait phase is walk + index*π, plus π for negative side. Left front and right back
			// both get +π, and left back gets 2π ≡ 0 like right front, so diagonal legs move
			// together.
			float front=leg.index*Mathf.Pi;
			float phase=Mathf.Sin(walk+front+(leg.side<0?Mathf.Pi:0))*walking*alive;
			leg.hip.Rotation=new(phase*(drake?.2f:behemoth?.22f:leg.side<0?.16f:.25f)+death*.18f,0,0);
			// Max keeps only the negative half of the phase, so knees bend during one half of the
			// stride and stay straight during the other.
			leg.knee.Rotation=new(Mathf.Max(0,-phase)*.22f+death*.25f,0,0);
		}
		foreach(var arm in arms){
			// During an attack the positive-side arm raises by .62 and the other by .18. The
			// behemoth overrides both to .57, so its arms rise evenly.
			float guard=arm.side>0?.62f:.18f;
			if(behemoth)guard=.57f;
			float swing=Mathf.Sin(walk+(arm.side<0?0:Mathf.Pi))*walking*alive;
			arm.hip.Rotation=new(swing*.12f+attack*guard+hit*.1f+death*.25f,0,-arm.side*.025f+death*arm.side*.06f);
			arm.knee.Rotation=new(.05f+attack*.1f+death*.32f,0,0);
		}
		if(drake){
			tail.Rotation=new(0,(Mathf.Sin(time*1.3f)*.045f+Mathf.Sin(walk)*walking*.05f)*alive,0);
			for(int i=0;i<tailLinks.Count;i++)tailLinks[i].Rotation=new(0,Mathf.Sin(time*1.4f-i*.65f)*.055f*alive,0);
		}
	}
	/// <summary>
	/// Creates the head, jaw and tail pivots before any species branch, so all three are set even
	/// when a branch returns early. The head pivot starts at 1.94.
	/// </summary>
	void BuildOrdinary(){
		var bone=CreatureMeshLibrary.Surface("ordinary-bone",new(.6f,.57f,.43f),.88f);
		var socket=CreatureMeshLibrary.Surface("ordinary-sockets",new(.035f,.04f,.045f),.88f);
		var shroud=CreatureMeshLibrary.Surface("crypt-shroud",new(.37f,.43f,.47f),.88f);
		head=Pivot(body,"Head",new(0,1.94f,0));jaw=Pivot(head,"Jaw",new(0,-.18f,-.07f));tail=Pivot(body,"UnusedTail",Vector3.Zero);
		if(Species=="slime_crawler"){
			head.Position=Vector3.Zero;
			var gel=CreatureMeshLibrary.Surface("crawler-gel",new(.27f,.36f,.085f),.22f);
			var inclusion=CreatureMeshLibrary.Surface("crawler-inclusions",new(.13f,.19f,.045f),.35f);
			// Seven lobes sit on a ring, Tau/7 radians apart, with x radius .43 and z radius .42.
			// Height cycles .24, .285, .33 through i%3, and lobes 0, 2, 4 and 6 get an inclusion.
			for(int i=0;i<7;i++){float angle=i*Mathf.Tau/7;
				var lobe=Pivot(body,"GelLobe",new(Mathf.Cos(angle)*.43f,.24f+i%3*.045f,Mathf.Sin(angle)*.42f));
				finalOrdinaryParts.Add(lobe);
				CreatureMeshLibrary.Shape(lobe,ForgottenFlesh,Vector3.Zero,new(.34f,.23f+i%2*.09f,.37f),gel);
				if(i%2==0)CreatureMeshLibrary.Shape(lobe,ForgottenFlesh,new(.04f,.17f,-.04f),new(.075f,.035f,.1f),inclusion);}
			CreatureMeshLibrary.Shape(body,ForgottenFlesh,new(0,.37f,0),new(.57f,.35f,.52f),gel);
			// Returning here skips the skull, jaw teeth, eye sockets and limbs, so the crawler has
			// an empty head and jaw at the origin.
			return;
		}
		CreatureMeshLibrary.Shape(head,ForgottenFlesh,Vector3.Zero,new(.22f,.27f,.2f),bone);
		CreatureMeshLibrary.Shape(jaw,ForgottenFlesh,Vector3.Zero,new(.16f,.075f,.14f),bone);Teeth(jaw,bone,.045f,-.12f,5,.035f);
		foreach(float side in new[]{-1f,1f}){
			CreatureMeshLibrary.Shape(head,ForgottenFlesh,new(side*.09f,.03f,-.18f),new(.065f,.06f,.035f),socket);
			var hand=HeavyLimb(new(side*.29f,1.61f,0),new(side*.42f,1.22f,-.02f),new(side*.46f,.91f,-.1f),.065f,ForgottenFlesh,bone,side,true);
			Claws(hand,bone,.04f,-.065f);
			// Only skeleton_warrior gets legs. On its positive side the hand also gets a grip
			// segment, a crossbar at .17 and a tapered piece from .2 to .91 whose radius runs from
			// .055 down to .017, plus a plate on that shoulder.
			if(Species=="skeleton_warrior"){
				var prop=HeavyLimb(new(side*.16f,.88f,0),new(side*.2f,.46f,0),new(side*.22f,.11f,-.06f),.075f,ForgottenFlesh,bone,side,false);
				CreatureMeshLibrary.Shape(prop,ForgottenFlesh,new(0,0,-.05f),new(.12f,.09f,.22f),bone);
				if(side>0){var rust=CreatureMeshLibrary.Surface("skeleton-rust",new(.29f,.2f,.13f),.88f);
					CreatureMeshLibrary.Segment(hand,new(0,-.06f,0),new(0,.2f,0),.027f,socket);
					CreatureMeshLibrary.Segment(hand,new(-.12f,.17f,0),new(.12f,.17f,0),.02f,rust);
					LongPiece(hand,Plate,new(0,.2f,0),new(0,.91f,0),.055f,.017f,rust);
					CreatureMeshLibrary.Shape(body,Plate,new(.27f,1.62f,.02f),new(.17f,.13f,.2f),rust);}}
			else CreatureMeshLibrary.Shape(head,ForgottenFlesh,new(side*.09f,.03f,-.213f),new(.025f,.023f,.012f),Glow("crypt-eyes",new(.32f,.5f,.61f)));}
		// Spine and five rib rows per side. Each rib runs from the spine out to x .23, then bends
		// back to z .06.
		if(Species=="skeleton_warrior"){
			CreatureMeshLibrary.Segment(body,new(0,.92f,0),new(0,1.71f,0),.045f,bone);CreatureMeshLibrary.Shape(body,Plate,new(0,.91f,0),new(.24f,.15f,.16f),bone);
			for(int i=0;i<5;i++)foreach(float side in new[]{-1f,1f}){
				CreatureMeshLibrary.Segment(body,new(0,1.58f-i*.115f,-.12f),new(side*.23f,1.52f-i*.115f,-.13f),.022f,bone);
				CreatureMeshLibrary.Segment(body,new(side*.23f,1.52f-i*.115f,-.13f),new(side*.2f,1.49f-i*.115f,.06f),.021f,bone);}
			return;}
		// Only species that are neither the crawler nor skeleton_warrior reach the hood and body
		// shroud.
		CreatureMeshLibrary.Shape(head,ForgottenFlesh,new(0,.035f,.09f),new(.29f,.34f,.23f),shroud);
		CreatureMeshLibrary.Shape(body,ForgottenFlesh,new(0,1.36f,.06f),new(.31f,.47f,.23f),shroud);
		// Five tatters hang at x -.26 to .26 in .13 steps, and odd ones hang .08 lower. Each is
		// added to finalOrdinaryParts like the crawler's lobes.
		for(int i=0;i<5;i++){var tatter=Pivot(body,"ShroudTatter",new((i-2)*.13f,1.19f,.08f));finalOrdinaryParts.Add(tatter);
			CreatureMeshLibrary.Shape(tatter,Plate,new(0,-.36f-i%2*.08f,0),new(.1f,.43f,.045f),shroud);}
	}
}
