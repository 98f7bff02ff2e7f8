/*
 * Animates a procedurally built creature rig. Step advances the shared Clock, and ApplyPose turns
 * its idle, attack, hit, death and move values into transforms on the body, head, jaw, tail, leg,
 * arm, ear and whisker pivots. Rat, Goblin, Spider and BuildFinalDepths assemble those pivots and
 * meshes from CreatureMeshLibrary pieces, registering limbs through Limb and ears or whiskers in
 * lists that ApplyPose later walks. Head, jaw and tail must be assigned before ApplyPose runs with
 * a non-null body, because it dereferences them without checks. Many species are routed by name to
 * their own pose routines, and the rest share the generic pose here.
 */
using Godot;

namespace DungeonsOfDespair;

public partial class CreatureRig : Node3D {
	public void Step(double delta, bool nearby) {
		// The activity flag is read before advancing, so a creature that just left range still
		// gets one pose update with the clock's new values.
		bool wasActive = Clock.Active;
		Clock.Advance(delta, nearby);
		if (nearby || wasActive) ApplyPose();
	}

	public void ApplyPose() {
		// A rig whose body is not yet built is skipped.
		if (body == null) return;
		// Species are matched by exact string in groups of three. Any species not listed here,
		// including giant_rat, goblin and cave_spider, falls through to the shared pose below.
		if (Species is "skeleton_warrior" or "slime_crawler" or "crypt_wraith") { ApplyOrdinaryPose(); return; }
		if (Species is "shadow_wraith" or "abyssal_guardian" or "void_archon") { ApplyFinalDepthsPose(); return; }
		if (Species is "abyssal_behemoth" or "rotting_colossus" or "infernal_drake") { ApplyLowerAbyssPose(); return; }
		if (Species is "abyssal_serpent" or "infernal_sentinel" or "dread_lich") { ApplyAbyssalPose(); return; }
		if (Species is "phase_wraith" or "plague_revenant" or "fungal_colossus") { ApplyForsakenPose(); return; }
		if (Species is "undead_brute" or "acid_lizardman" or "ancient_dragon") { ApplyForgottenPose(); return; }
		if (Species is "stone_golem" or "fallen_knight" or "cave_troll") { ApplyHeavyPose(); return; }
		float idle = (float)Clock.IdleTime, attack = Clock.Attack, hit = Clock.Hit, death = Clock.Death;
		// Step zeroes all leg swing once MoveProgress reaches 1, so legs settle at rest. Walk
		// spans two full gait cycles over progress 0 to 1. For example, progress 0.25 gives walk =
		// π.
		float step = Clock.MoveProgress < 1f ? 1f : 0f, walk = Clock.MoveProgress * Mathf.Tau * 2f;
		// Negative Z is Godot's forward. An attack lunges the body forward and a hit knocks it
		// back. Goblins also slide back 0.35 as death reaches 1, and idle sway fades out with
		// death.
		body.Position = new Vector3(Mathf.Sin(idle * 1.13f) * 0.012f * (1f - death), (Species == "giant_rat" ? attack * 0.16f : attack * 0.035f) + death * (Species == "goblin" ? 0.18f : Species == "giant_rat" ? 0.17f : 0.11f), -attack * (Species == "cave_spider" ? 0.12f : 0.22f) + hit * 0.09f + (Species == "goblin" ? death * 0.35f : 0));
		// Death flattens the body vertically. At death = 1 the Y scale drops to 0.92 for a goblin,
		// 0.60 for a rat and 0.45 for any other species reaching this line.
		body.Scale = new Vector3(1f, 1f + 0.012f * Mathf.Sin(idle * 2.2f) * (1f - death) - death * (Species == "goblin" ? 0.08f : Species == "giant_rat" ? 0.40f : 0.55f), 1f);
		// The goblin pitches back about 1.25 rad as it dies, while the rat rolls onto its side by
		// 0.55 rad.
		body.Rotation = new Vector3(hit * 0.12f - (Species == "goblin" ? death * 1.25f : 0f), 0f, death * (Species == "giant_rat" ? 0.55f : 0.09f));
		head!.Position = headRest + new Vector3(0f, Mathf.Sin(idle * 2.7f) * 0.006f, -Mathf.Sin(idle * 3.2f) * 0.008f);
		head.Rotation = new Vector3((Species == "goblin" ? 0.025f : 0.045f) * Mathf.Sin(idle * 2.1f) - attack * 0.14f + hit * 0.14f + death * 0.35f, Mathf.Sin(idle * 0.9f) * 0.035f, 0f);
		jaw!.Rotation = new Vector3(-attack * (Species == "giant_rat" ? 0.45f : 0.24f), 0f, 0f);
		tail!.Rotation = new Vector3(0f, Mathf.Sin(idle * 1.5f) * 0.065f, 0f);
		foreach (var leg in legs) {
			// Phase alternates by leg index and is flipped for the left side. For the rat's front
			// (index 0) and rear (index 1) legs, this moves diagonal pairs together. For the
			// spider's four legs per side, neighbours on one side and opposite legs of a pair
			// swing in opposition.
			float phase = leg.index * Mathf.Pi + (leg.side < 0 ? Mathf.Pi : 0f);
			float swing = Mathf.Sin(walk + phase) * step;
			if (Species == "cave_spider") {
				// Only the spider's front pair (index 0) rises with an attack. Death curls each
				// leg inward by side through the Z rotation.
				leg.hip.Rotation = new Vector3(swing * 0.09f + (leg.index == 0 ? attack * 0.33f : 0f), swing * 0.12f, leg.side * (Mathf.Sin(idle * 1.1f + phase) * 0.012f + death * 0.55f));
				leg.knee.Rotation = new Vector3(0f, swing * 0.04f, -leg.side * (Mathf.Max(0f, swing) * 0.11f + death * 0.85f));
			} else {
				leg.hip.Rotation = new Vector3(swing * (Species == "giant_rat" ? 0.30f : 0.45f) + (Species == "goblin" ? 0f : death * 0.18f), 0f, 0f);
				// The knee bends only on the backward half of the swing, when swing is negative.
				// For example, swing = -0.5 gives 0.16 rad, and swing = 0.5 gives none.
				leg.knee.Rotation = new Vector3(Mathf.Max(0f, -swing) * 0.32f + (Species == "goblin" ? 0f : death * 0.25f), 0f, 0f);
			}
		}
		foreach (var arm in arms) {
			// The side > 0 arm starts raised and swings down by 1.2 rad over a full attack. In
			// Goblin that is the arm whose hand carries the club.
			arm.hip.Rotation = new Vector3(arm.side > 0 ? 0.45f - attack * 1.2f : 0.1f + attack * 0.2f, 0f, -arm.side * (0.09f + Mathf.Sin(idle * 1.3f) * 0.025f) + death * 0.4f);
			arm.knee.Rotation = new Vector3(arm.side > 0 ? 0.55f + attack * 0.3f : 0.15f, 0f, 0f);
		}
		if (Species == "giant_rat") {
			// Raising the clipped sine to the 10th power gives brief twitches near its peaks only.
			// A sine of 0.9 gives about 0.045 rad, while 0.5 gives about 0.0001. The i * 2 offset
			// keeps the two ears out of step.
			for (int i = 0; i < ears.Count; i++) ears[i].Rotation = new Vector3(0, Mathf.Pow(Mathf.Max(0, Mathf.Sin(idle * 2.3f + i * 2)), 10f) * 0.13f, 0);
			for (int i = 0; i < whiskers.Count; i++) whiskers[i].Rotation = new Vector3(Mathf.Sin(idle * 7f + i) * 0.025f, Mathf.Sin(idle * 3f + i) * 0.035f, 0);
		}
	}

	void Rat() {
		var fur = CreatureMeshLibrary.Surface("rat-fur", new(.24f, .19f, .145f)); var guardHair = CreatureMeshLibrary.Surface("rat-guard-hair", new(.33f, .27f, .20f));
		var skin = CreatureMeshLibrary.Surface("rat-skin", new(.38f, .23f, .21f)); var inner = CreatureMeshLibrary.Surface("rat-inner-ear", new(.46f, .30f, .27f));
		var wet = CreatureMeshLibrary.Surface("wet-black", new(.025f, .018f, .016f), .22f); var ivory = CreatureMeshLibrary.Surface("ivory", new(.72f, .67f, .48f));
		CreatureMeshLibrary.Shape(body!, CreatureMeshLibrary.Loft("rat-body", [new(-.47f,.14f,.18f,.43f), new(-.28f,.29f,.28f,.47f), new(.04f,.33f,.26f,.42f), new(.38f,.39f,.32f,.43f), new(.65f,.14f,.18f,.38f)]), Vector3.Zero, Vector3.One, fur, "ElongatedBody");
		// Pivot positions here are in body space. Shapes attached to a pivot use offsets relative
		// to that pivot.
		head = Pivot(body!, "Snout", new Vector3(0, .53f, -.40f));
		CreatureMeshLibrary.Shape(head, CreatureMeshLibrary.Loft("rat-head", [new(-.48f,.045f,.04f,-.04f), new(-.32f,.12f,.10f,-.005f), new(-.11f,.23f,.19f,.04f), new(.15f,.16f,.16f,.03f)]), Vector3.Zero, Vector3.One, fur);
		CreatureMeshLibrary.Shape(head, CreatureMeshLibrary.Round, new Vector3(0, -.03f, -.48f), new Vector3(.065f,.045f,.035f), wet, "Nose");
		jaw = Pivot(head, "Jaw", new Vector3(0, -.07f, -.04f));
		CreatureMeshLibrary.Shape(jaw, CreatureMeshLibrary.Round, new Vector3(0,-.015f,-.23f), new Vector3(.12f,.045f,.20f), skin);
		foreach (float side in new[]{-1f,1f}) {
			CreatureMeshLibrary.Shape(head, CreatureMeshLibrary.Round, new Vector3(side*.175f,.09f,-.19f), new Vector3(.036f,.04f,.036f), wet);
			// Ears and whiskers are collected into lists so that ApplyPose can twitch them for
			// giant_rat.
			var ear = Pivot(head, "Ear"+side, new Vector3(side*.18f,.19f,.03f)); ears.Add(ear);
			CreatureMeshLibrary.Shape(ear, CreatureMeshLibrary.Round, new Vector3(side*.035f,.045f,0), new Vector3(.11f,.135f,.035f), fur);
			CreatureMeshLibrary.Shape(ear, CreatureMeshLibrary.Round, new Vector3(side*.035f,.045f,-.027f), new Vector3(.073f,.095f,.013f), inner);
			CreatureMeshLibrary.Shape(head, CreatureMeshLibrary.Box, new Vector3(side*.025f,-.095f,-.40f), new Vector3(.033f,.075f,.034f), ivory);
			var whisker = Pivot(head, "Whiskers"+side, new Vector3(side*.09f,-.015f,-.33f)); whiskers.Add(whisker);
			for (int i=0;i<4;i++) CreatureMeshLibrary.Segment(whisker, Vector3.Zero, new Vector3(side*(.24f+i*.025f),.015f+(i-1.5f)*.025f,.10f-i*.07f), .0022f, ivory);
			for (int p=0;p<2;p++) {
				// Index p = 0 is the thinner front leg at z = -0.26, and p = 1 is the rear leg at
				// z = 0.38. Index p is also passed to Limb as the leg index that ApplyPose uses
				// for phase.
				float z=p==0?-.26f:.38f; var hip=new Vector3(side*.25f,.40f,z); var knee=new Vector3(side*.34f,.22f,z+.05f); var paw=new Vector3(side*.35f,.065f,z-.10f);
				Limb(body!, hip,knee,paw,p==0?.065f:.09f,fur,side,p);
				// Legs[^1] is read right after Limb, so it refers to the leg just added. The paw
				// offsets are written as paw - knee, relative to that leg's knee pivot.
				var foot=legs[^1].knee; CreatureMeshLibrary.Shape(foot, CreatureMeshLibrary.Round, paw-knee, new Vector3(.075f,.05f,.13f), skin);
				for (int t=0;t<3;t++) CreatureMeshLibrary.Segment(foot, paw-knee+new Vector3((t-1)*.035f,0,-.06f), paw-knee+new Vector3((t-1)*.045f,-.01f,-.16f), .012f, skin);
			}
		}
		tail = Pivot(body!, "Tail", new Vector3(0,.31f,.60f)); Vector3[] points={Vector3.Zero,new(.05f,-.08f,.22f),new(.16f,-.17f,.43f),new(.37f,-.20f,.57f),new(.59f,-.21f,.48f),new(.70f,-.22f,.29f)};
		// Segment radius tapers with i, from 0.052 at the base to about 0.0125 on the last of the
		// five segments.
		for (int i=0;i<points.Length-1;i++) CreatureMeshLibrary.Segment(tail, points[i], points[i+1], .052f*(1-i*.19f), skin);
		// Twelve guard hairs run along the back from z = -0.22 to about 0.48. They alternate
		// sides, with a sideways spread cycling through 0.15, 0.18 and 0.21.
		for (int i=0;i<12;i++) { float z=-.22f+i*.064f, x=(i%2==0?1:-1)*(.15f+(i%3)*.03f); CreatureMeshLibrary.Segment(body!, new(x,.66f,z), new(x*1.1f,.68f,z+.09f), .005f, guardHair); }
	}
	void Goblin() {
		var skin = CreatureMeshLibrary.Surface("goblin-skin", new(.27f,.34f,.15f)); var dark = CreatureMeshLibrary.Surface("goblin-dark-skin", new(.19f,.25f,.105f));
		var leather = CreatureMeshLibrary.Surface("leather", new(.20f,.12f,.065f)); var backLeather = CreatureMeshLibrary.Surface("dark-leather", new(.10f,.065f,.040f));
		var club = CreatureMeshLibrary.Surface("club", new(.26f,.17f,.085f)); var eye = CreatureMeshLibrary.Surface("eye-amber", new(.59f,.46f,.19f), .32f);
		var wet = CreatureMeshLibrary.Surface("wet-black", new(.025f,.018f,.016f), .22f); var ivory = CreatureMeshLibrary.Surface("ivory", new(.72f,.67f,.48f));
		CreatureMeshLibrary.Shape(body!, CreatureMeshLibrary.Loft("goblin-torso", [new(-.20f,.18f,.27f,1.02f), new(-.06f,.29f,.36f,1.01f), new(.14f,.24f,.31f,1.01f), new(.20f,.14f,.24f,1.02f)]), Vector3.Zero, Vector3.One, leather);
		CreatureMeshLibrary.Shape(body!, CreatureMeshLibrary.Box, new Vector3(0, .79f, -.01f), new Vector3(.55f,.07f,.43f), backLeather);
		CreatureMeshLibrary.Shape(body!, CreatureMeshLibrary.Box, new Vector3(.07f,.79f,-.24f), new Vector3(.085f,.065f,.035f), club);
		CreatureMeshLibrary.Segment(body!, new Vector3(-.20f,1.25f,-.22f), new Vector3(.19f,.83f,-.24f), .033f, backLeather);
		CreatureMeshLibrary.Shape(body!, CreatureMeshLibrary.Round, new Vector3(-.30f,1.27f,.01f), new Vector3(.17f,.1f,.22f), backLeather);
		CreatureMeshLibrary.Segment(body!, new Vector3(0,1.25f,0), new Vector3(0,1.47f,-.025f), .105f, skin);
		head = Pivot(body!, "Head", new Vector3(0,1.49f,-.025f));
		CreatureMeshLibrary.Shape(head, CreatureMeshLibrary.Loft("goblin-head", [new(-.22f,.14f,.18f,0), new(-.12f,.22f,.255f,.025f), new(.06f,.23f,.25f,.04f), new(.19f,.16f,.20f,.02f)]), Vector3.Zero, Vector3.One, skin);
		CreatureMeshLibrary.Shape(head, CreatureMeshLibrary.Loft("goblin-nose", [new(-.39f,.025f,.047f,-.035f), new(-.28f,.068f,.11f,.005f), new(-.18f,.075f,.12f,.04f)], 8), Vector3.Zero, Vector3.One, dark);
		jaw = Pivot(head, "Jaw", new Vector3(0,-.12f,-.07f));
		CreatureMeshLibrary.Shape(jaw, CreatureMeshLibrary.Box, new Vector3(0,0,-.16f), new Vector3(.22f,.022f,.035f), wet);
		foreach (float side in new[]{-1f,1f}) {
			CreatureMeshLibrary.Shape(head, CreatureMeshLibrary.Round, new Vector3(side*.105f,.06f,-.216f), new Vector3(.055f,.033f,.026f), eye);
			CreatureMeshLibrary.Shape(head, CreatureMeshLibrary.Round, new Vector3(side*.105f,.06f,-.239f), new Vector3(.018f,.027f,.008f), wet);
			CreatureMeshLibrary.Segment(head, new Vector3(side*.045f,.095f,-.24f), new Vector3(side*.17f,.13f,-.19f), .038f, dark);
			// The goblin's ears go into the shared ears list, but ApplyPose only animates ears for
			// giant_rat, so these keep this fixed quarter-turn rotation.
			var ear=Pivot(head,"PointedEar"+side,new Vector3(side*.18f,.045f,.02f)); ears.Add(ear); ear.Rotation=new Vector3(0,side*Mathf.Pi*.5f,0);
			CreatureMeshLibrary.Shape(ear, CreatureMeshLibrary.Loft("goblin-ear",[new(0,.05f,.12f,0),new(.15f,.045f,.075f,.045f),new(.36f,.002f,.003f,.11f)],6),Vector3.Zero,Vector3.One,skin);
			CreatureMeshLibrary.Segment(jaw,new Vector3(side*.08f,.018f,-.17f),new Vector3(side*.08f,-.04f,-.19f),.014f,ivory);
			// Both goblin legs use index 0, so ApplyPose's phase comes only from the side flip,
			// which makes the legs alternate.
			var hip=new Vector3(side*.15f,.72f,.03f); var knee=new Vector3(side*.20f,.38f,-.07f); var ankle=new Vector3(side*.22f,.07f,-.10f); Limb(body!,hip,knee,ankle,.095f,skin,side,0);
			var foot=legs[^1].knee; CreatureMeshLibrary.Shape(foot,CreatureMeshLibrary.Round,ankle-knee+new Vector3(0,0,-.06f),new Vector3(.125f,.075f,.21f),leather);
			// The final true argument makes Limb register this as an arm, which is why the next
			// line reads arms[^1].
			var shoulder=new Vector3(side*.29f,1.22f,0f); var elbow=new Vector3(side*.41f,.94f,-.045f); var wrist=new Vector3(side*.45f,.75f,-.14f); Limb(body!,shoulder,elbow,wrist,.077f,skin,side,0,true);
			// The hand pivot sits at wrist - elbow, relative to the elbow pivot returned by Limb,
			// so tilting it turns the hand and anything held in it.
			var hand=arms[^1].knee; var handPivot=Pivot(hand,"Hand",wrist-elbow); CreatureMeshLibrary.Shape(handPivot,CreatureMeshLibrary.Box,Vector3.Zero,new Vector3(.12f,.15f,.075f),skin);
			for (int t=0;t<3;t++) CreatureMeshLibrary.Segment(handPivot,new Vector3((t-1)*.036f,-.055f,0),new Vector3((t-1)*.032f,-.13f,-.035f),.018f,skin);
			CreatureMeshLibrary.Segment(handPivot,new Vector3(-side*.06f,.015f,0),new Vector3(-side*.10f,-.045f,-.04f),.023f,skin);
			if (side>0) {
				// Only the side > 0 hand is tilted and gets the club shaft and head. That matches
				// the arm ApplyPose swings for attacks.
				handPivot.Rotation=new Vector3(-.75f,0,.07f); CreatureMeshLibrary.Segment(handPivot,new Vector3(0,-.06f,-.045f),new Vector3(.015f,.58f,-.1f),.035f,club);
				CreatureMeshLibrary.Shape(handPivot,CreatureMeshLibrary.Loft("club-head",[new(-.12f,.06f,.11f,0),new(0,.105f,.18f,0),new(.1f,.065f,.12f,.01f)],7),new Vector3(.015f,.48f,-.1f),Vector3.One,club);
			}
		}
		// A zero-offset tail pivot is still created because the shared pose in ApplyPose writes
		// tail rotation for every species that reaches it.
		tail=Pivot(body!,"UnusedTail",Vector3.Zero);
	}
	void Spider() {
		var chitin = CreatureMeshLibrary.Surface("spider-chitin", new(.105f,.075f,.055f),.64f); var joints = CreatureMeshLibrary.Surface("spider-joints", new(.16f,.115f,.070f),.76f);
		var eyes = CreatureMeshLibrary.Surface("spider-eyes", new(.035f,.018f,.014f),.12f); var hair = CreatureMeshLibrary.Surface("spider-hair", new(.28f,.22f,.16f),.88f);
		CreatureMeshLibrary.Shape(body!,CreatureMeshLibrary.Loft("spider-abdomen",[new(-.10f,.17f,.18f,.48f),new(.13f,.32f,.29f,.52f),new(.42f,.40f,.32f,.54f),new(.70f,.22f,.20f,.50f),new(.79f,.025f,.03f,.47f)]),Vector3.Zero,Vector3.One,chitin);
		head=Pivot(body!,"Cephalothorax",new Vector3(0,.43f,-.30f)); CreatureMeshLibrary.Shape(head,CreatureMeshLibrary.Loft("spider-head",[new(-.29f,.13f,.105f,0),new(-.10f,.25f,.17f,.02f),new(.17f,.21f,.14f,.02f)],10),Vector3.Zero,Vector3.One,joints);
		jaw=Pivot(head,"Fangs",new Vector3(0,-.07f,-.24f));
		foreach (float side in new[]{-1f,1f}) {
			// Four eyes per side step outward and back. The first eye is larger, and odd-indexed
			// eyes sit higher.
			for (int i=0;i<4;i++) CreatureMeshLibrary.Shape(head,CreatureMeshLibrary.Round,new Vector3(side*(.045f+i*.035f),.055f+(i%2)*.04f,-.26f+i*.017f),Vector3.One*(i==0?.034f:.023f),eyes);
			CreatureMeshLibrary.Shape(jaw,CreatureMeshLibrary.Loft("spider-fang",[new(-.19f,.002f,.003f,-.13f),new(-.10f,.021f,.025f,-.075f),new(0,.045f,.050f,0)],6),new Vector3(side*.075f,0,0),Vector3.One,chitin);
			CreatureMeshLibrary.Segment(jaw,new Vector3(side*.10f,0,0),new Vector3(side*.18f,-.04f,-.10f),.022f,joints);
			for (int i=0;i<4;i++) {
				// Hips are spaced 0.20 apart along the body. Knees and feet fan out around the
				// middle, with feet spread wider (step 0.48) than knees (step 0.30) so the legs
				// splay.
				var hip=new Vector3(side*.17f,.44f,-.42f+i*.20f); var knee=new Vector3(side*(.64f+(i%2)*.055f),.66f-i*.025f,(i-1.5f)*.30f); var foot=new Vector3(side*1.03f,.04f,(i-1.5f)*.48f);
				// Two bristles sit at 20% and 42% of the way from knee to foot on the leg Limb
				// just added.
				Limb(body!,hip,knee,foot,.043f,chitin,side,i); for (int s=0;s<2;s++) CreatureMeshLibrary.Segment(legs[^1].knee,(foot-knee)*(.2f+s*.22f),(foot-knee)*(.2f+s*.22f)+new Vector3(side*.035f,.045f,0),.0027f,hair);
			}
		}
		tail=Pivot(body!,"UnusedTail",Vector3.Zero);
	}

	void BuildFinalDepths() {
		// Any species other than shadow_wraith and abyssal_guardian is built as the void archon.
		if (Species == "shadow_wraith") ShadowWraith();
		else if (Species == "abyssal_guardian") AbyssalGuardian();
		else VoidArchon();
		tail = Pivot(body!, "UnusedTail", Vector3.Zero);
	}

	void CacheFinalGeometry(Node node) {
		// Recursion is depth-first over the children of node, so node itself is never added.
		foreach (Node child in node.GetChildren()) {
			if (child is GeometryInstance3D geometry) {
				finalGeometry.Add(geometry);
				// Shadow wraith geometry casts no shadows.
				if (Species == "shadow_wraith") geometry.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
			}
			CacheFinalGeometry(child);
		}
	}
}
