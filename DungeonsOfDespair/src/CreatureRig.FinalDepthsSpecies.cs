/*
 * Builds the meshes for three final-depths species and poses them every frame. ShadowWraith,
 * AbyssalGuardian and VoidArchon hang shapes, limbs and pivots off the shared body node and assign
 * head and jaw. The wraith fills shadowTrails, and the archon fills archonOrnaments and sets
 * archonCast. ApplyFinalDepthsPose reads Clock each frame and moves body, head, legs, arms and
 * those lists, so it animates only nodes that a builder has already created.
 */
using Godot;

namespace DungeonsOfDespair;

public partial class CreatureRig
{
	/// <summary>
	/// Dark cloaked figure: hood and face plate on the head pivot, a claw arm and a hanging wisp on
	/// each side, and five tattered strips below the chest, all built from Plate and the forgotten
	/// loft meshes.
	/// </summary>
	private void ShadowWraith()
	{
		var cloak=CreatureMeshLibrary.Surface("shadow-cloak",new Color(.035f,.035f,.065f),.88f);
		var rim=Glow("shadow-rim",new Color(.15f,.12f,.27f));var eye=Glow("shadow-eyes",new Color(.46f,.35f,.72f));
		var hollow=CreatureMeshLibrary.Surface("shadow-hollow",new Color(.004f,.004f,.01f),.88f);
		// The wisp colour has alpha .2, but Godot only blends that alpha once Transparency is set
		// to Alpha, which is why the material is cast to StandardMaterial3D.
		var wisp=(StandardMaterial3D)CreatureMeshLibrary.Surface("shadow-wisp",new Color(.15f,.13f,.27f,.2f),.88f);wisp.Transparency=BaseMaterial3D.TransparencyEnum.Alpha;
		// The hood loft is placed at the head origin with unit scale, so its own profile sets its
		// size; the dark hollow plate sits slightly in front of it (z -.27) to read as an empty
		// face.
		CreatureMeshLibrary.Shape(body,Plate,new Vector3(0,1.65f,.035f),new Vector3(.38f,.55f,.25f),cloak);head=Pivot(body,"PointedHood",new Vector3(0,2.27f,-.015f));CreatureMeshLibrary.Shape(head,CreatureMeshLibrary.Loft("shadow-hood",new[]{new Vector4(-.27f,.22f,.29f,0),new Vector4(-.12f,.32f,.4f,.035f),new Vector4(.11f,.27f,.39f,.055f),new Vector4(.28f,.05f,.25f,.09f)},8),Vector3.Zero,Vector3.One,cloak);CreatureMeshLibrary.Shape(head,Plate,new Vector3(0,-.025f,-.27f),new Vector3(.19f,.25f,.027f),hollow);
		// The loop runs once per side with s = -1 then 1, mirroring each x offset and the shoulder
		// tilt (z rotation s*.25). Each claw gets three fingers at x = (f-1)*.06, that is -.06, 0
		// and .06, each tipped with a fang.
		foreach(float s in new[]{-1f,1f}){CreatureMeshLibrary.Shape(head,ForgottenFlesh,new Vector3(s*.09f,.035f,-.3f),new Vector3(.046f,.023f,.013f),eye);var sh=CreatureMeshLibrary.Shape(body,Plate,new Vector3(s*.36f,1.94f,.025f),new Vector3(.23f,.15f,.25f),cloak);sh.Rotation=new Vector3(0,0,s*.25f);CreatureMeshLibrary.Segment(body,new Vector3(s*.23f,2.04f,-.18f),new Vector3(s*.47f,1.90f,-.18f),.015f,rim);var claw=HeavyLimb(new Vector3(s*.37f,1.86f,0),new Vector3(s*.53f,1.42f,-.02f),new Vector3(s*.61f,1.03f,-.14f),.10f,ForgottenFlesh,cloak,s,true);CreatureMeshLibrary.Shape(claw,ForgottenFlesh,Vector3.Zero,new Vector3(.11f,.14f,.07f),rim);for(int f=0;f<3;f++){CreatureMeshLibrary.Segment(claw,new Vector3((f-1)*.06f,-.04f,-.035f),new Vector3((f-1)*.07f,-.20f,-.12f),.016f,rim);CreatureMeshLibrary.Shape(claw,ForgottenFang,new Vector3((f-1)*.07f,-.20f,-.15f),new Vector3(.016f,.018f,.075f),rim);}
			// Each side wisp is its own pivot and is added to shadowTrails, so the pose step can
			// sway it apart from the body.
			var trail=Pivot(body,"ShadowWisp",new Vector3(s*.43f,.93f,.12f));shadowTrails.Add(trail);CreatureMeshLibrary.Shape(trail,ForgottenFlesh,new Vector3(s*.04f,-.25f,.015f),new Vector3(.07f,.42f,.025f),wisp);}
		var tattered=CreatureMeshLibrary.Loft("shadow-tendril",new[]{new Vector4(-1,.025f,.035f,.1f),new Vector4(-.4f,.37f,.65f,0),new Vector4(.4f,.7f,.85f,-.04f),new Vector4(1,1,1,0)},7);
		// Strips are spread at x = (p-2)*.14 (-.28 to .28) and alternate depth .08/.18 by p%2.
		// Their length .88+(p%3)*.12 runs .88, 1.0, 1.12, .88, 1.0. Each pivot also goes into
		// shadowTrails.
		for(int p=0;p<5;p++){var trail=Pivot(body,"TatteredShadow",new Vector3((p-2)*.14f,1.44f,.08f+(p%2)*.1f));shadowTrails.Add(trail);float len=.88f+(p%3)*.12f;LongPiece(trail,tattered,new Vector3((p-2)*.035f,-len,.09f),Vector3.Zero,.13f,.065f,cloak);CreatureMeshLibrary.Segment(trail,new Vector3(.075f,-.15f,-.055f),new Vector3((p-2)*.025f,-len*.85f,.025f),.012f,rim);}
		// An empty pivot at the head origin is assigned to jaw; no mesh hangs from it.
		jaw=Pivot(head,"UnusedJaw",Vector3.Zero);
	}

	/// <summary>
	/// Heavy metallic knight: armored torso and helm, two pauldrons, two armored lower limbs and
	/// two forelimbs. Only the right (s&gt;0) forelimb carries a weapon.
	/// </summary>
	private void AbyssalGuardian()
	{
		// The cast to StandardMaterial3D is needed to set Metallic; the other three materials keep
		// their defaults.
		var armor=(StandardMaterial3D)CreatureMeshLibrary.Surface("guardian-obsidian",new Color(.085f,.095f,.15f),.66f);armor.Metallic=.5f;
		var trim=CreatureMeshLibrary.Surface("guardian-edging",new Color(.24f,.25f,.32f),.88f);
		var joint=CreatureMeshLibrary.Surface("guardian-joints",new Color(.040f,.035f,.055f),.88f);
		var rune=Glow("guardian-runes",new Color(.22f,.25f,.56f));
		CreatureMeshLibrary.Shape(body,Plate,new Vector3(0,1.46f,.015f),new Vector3(.50f,.60f,.34f),armor);CreatureMeshLibrary.Shape(body,Plate,new Vector3(0,1.30f,-.27f),new Vector3(.37f,.25f,.10f),trim);CreatureMeshLibrary.Shape(body,CreatureMeshLibrary.Box,new Vector3(0,1.01f,0),new Vector3(.75f,.09f,.56f),joint);
		head=Pivot(body,"AncientHelm",new Vector3(0,2.24f,-.025f));CreatureMeshLibrary.Shape(head,Plate,Vector3.Zero,new Vector3(.29f,.34f,.26f),armor);CreatureMeshLibrary.Shape(head,Plate,new Vector3(0,.055f,-.23f),new Vector3(.1f,.29f,.07f),trim);jaw=Pivot(head,"UnusedJaw",Vector3.Zero);
		foreach(float s in new[]{-1f,1f}){CreatureMeshLibrary.Shape(head,CreatureMeshLibrary.Box,new Vector3(s*.12f,.025f,-.263f),new Vector3(.10f,.025f,.015f),rune);
			var pauldron=CreatureMeshLibrary.Shape(body,Plate,new Vector3(s*.56f,1.91f,.02f),new Vector3(.30f,.22f,.33f),armor);pauldron.Rotation=new Vector3(0,0,s*.1f);CreatureMeshLibrary.Shape(body,Plate,new Vector3(s*.56f,1.99f,-.17f),new Vector3(.24f,.10f,.12f),trim);
			var upper=HeavyLimb(new Vector3(s*.27f,1.03f,.02f),new Vector3(s*.31f,.55f,.025f),new Vector3(s*.33f,.15f,-.08f),.21f,Plate,armor,s,false);CreatureMeshLibrary.Shape(upper,Plate,new Vector3(0,0,-.065f),new Vector3(.24f,.16f,.31f),armor);
			var fore=HeavyLimb(new Vector3(s*.53f,1.84f,.02f),new Vector3(s*.66f,1.41f,0),new Vector3(s*.69f,1.02f,-.05f),.17f,Plate,armor,s,true);CreatureMeshLibrary.Shape(fore,Plate,Vector3.Zero,new Vector3(.16f,.18f,.145f),trim);
			// This branch runs only for s = 1. The weapon shaft runs from y -.73 to 1.14 in the
			// forelimb's local space, with plates and a fang blade near its top and a rune strip
			// on the plate.
			if(s>0){CreatureMeshLibrary.Segment(fore,new Vector3(0,-.73f,0),new Vector3(0,1.14f,0),.035f,joint);CreatureMeshLibrary.Shape(fore,Plate,new Vector3(.09f,.9f,0),new Vector3(.23f,.22f,.045f),trim);CreatureMeshLibrary.Shape(fore,Plate,new Vector3(.18f,.92f,0),new Vector3(.13f,.25f,.027f),armor);
				LongPiece(fore,ForgottenFang,new Vector3(0,1.31f,0),new Vector3(0,1.05f,0),.045f,.045f,trim);CreatureMeshLibrary.Shape(fore,CreatureMeshLibrary.Box,new Vector3(.11f,.9f,-.048f),new Vector3(.12f,.025f,.012f),rune);}}
		// Each row draws a V of two rune segments whose tip sits .07 below its ends, at y 1.83,
		// 1.69 and 1.55. The same loop places three skirt plates at x -.23, 0 and .23.
		for(int row=0;row<3;row++){float y=1.83f-row*.14f;CreatureMeshLibrary.Segment(body,new Vector3(-.09f,y,-.31f),new Vector3(0,y-.07f,-.32f),.012f,rune);CreatureMeshLibrary.Segment(body,new Vector3(0,y-.07f,-.32f),new Vector3(.09f,y,-.31f),.012f,rune);CreatureMeshLibrary.Shape(body,Plate,new Vector3((row-1)*.23f,.86f,-.26f),new Vector3(.13f,.23f,.06f),armor);}
	}

	/// <summary>
	/// Robed caster: armored torso under a lofted mantle, a glowing chest core, and floating
	/// pauldrons and shards that are separate pivots. It also has a hidden cast disc.
	/// </summary>
	private void VoidArchon()
	{
		var robes=CreatureMeshLibrary.Surface("archon-robes",new Color(.085f,.045f,.15f),.88f);
		var armor=CreatureMeshLibrary.Surface("archon-plates",new Color(.17f,.115f,.24f),.88f);
		var silver=CreatureMeshLibrary.Surface("archon-silver",new Color(.31f,.29f,.39f),.88f);
		var face=CreatureMeshLibrary.Surface("archon-face",new Color(.025f,.012f,.05f),.88f);
		var core=Glow("archon-core",new Color(.44f,.22f,.65f));
		CreatureMeshLibrary.Shape(body,Plate,new Vector3(0,1.61f,.02f),new Vector3(.34f,.48f,.25f),armor);var mantle=CreatureMeshLibrary.Loft("archon-mantle",new[]{new Vector4(-1,.85f,.75f,0),new Vector4(-.65f,1,1,0),new Vector4(.4f,.6f,.65f,0),new Vector4(1,.46f,.48f,0)},8);LongPiece(body,mantle,new Vector3(0,.37f,.04f),new Vector3(0,1.39f,.04f),.40f,.30f,robes);CreatureMeshLibrary.Shape(body,Plate,new Vector3(0,1.62f,-.25f),new Vector3(.15f,.19f,.06f),silver);CreatureMeshLibrary.Shape(body,Plate,new Vector3(0,1.62f,-.305f),new Vector3(.09f,.12f,.025f),core);
		head=Pivot(body,"VoidCrown",new Vector3(0,2.23f,-.01f));CreatureMeshLibrary.Shape(head,Plate,Vector3.Zero,new Vector3(.235f,.29f,.22f),face);jaw=Pivot(head,"UnusedJaw",Vector3.Zero);
		foreach(float s in new[]{-1f,1f}){CreatureMeshLibrary.Shape(head,CreatureMeshLibrary.Box,new Vector3(s*.085f,.04f,-.217f),new Vector3(.07f,.025f,.014f),core);LongPiece(head,Plate,new Vector3(s*.26f,.43f,.06f),new Vector3(s*.18f,-.10f,.045f),.075f,.08f,silver);CreatureMeshLibrary.Shape(head,Plate,new Vector3(s*.16f,.24f,-.08f),new Vector3(.10f,.10f,.09f),armor);
			// Pauldrons are pivots rather than fixed shapes, and they go into archonOrnaments so
			// the pose step can bob and shrink them.
			var pauldron=Pivot(body,"FloatingPauldron",new Vector3(s*.43f,1.96f,.055f));archonOrnaments.Add(pauldron);CreatureMeshLibrary.Shape(pauldron,Plate,Vector3.Zero,new Vector3(.21f,.18f,.25f),armor);CreatureMeshLibrary.Shape(pauldron,CreatureMeshLibrary.Box,new Vector3(0,.015f,-.23f),new Vector3(.15f,.022f,.012f),core);
			var wrist=HeavyLimb(new Vector3(s*.31f,1.81f,0),new Vector3(s*.46f,1.47f,-.025f),new Vector3(s*.53f,1.16f,-.15f),.095f,Plate,armor,s,true);CreatureMeshLibrary.Shape(wrist,Plate,Vector3.Zero,new Vector3(.11f,.13f,.085f),silver);for(int f=0;f<3;f++)CreatureMeshLibrary.Segment(wrist,new Vector3((f-1)*.045f,0,-.055f),new Vector3((f-1)*.05f,-.1f,-.11f),.014f,silver);
			var shard=Pivot(body,"OrbitShard",new Vector3(s*.43f,.95f,.045f));archonOrnaments.Add(shard);CreatureMeshLibrary.Shape(shard,Plate,Vector3.Zero,new Vector3(.09f,.25f,.08f),silver);CreatureMeshLibrary.Shape(shard,Plate,new Vector3(0,0,-.077f),new Vector3(.04f,.12f,.012f),core);}
		// The three belt plates alternate height by k%2: .33, .41 and .33.
		CreatureMeshLibrary.Shape(head,Plate,new Vector3(0,.32f,-.02f),new Vector3(.09f,.17f,.1f),silver);for(int k=0;k<3;k++){CreatureMeshLibrary.Shape(body,Plate,new Vector3((k-1)*.20f,.86f,-.24f),new Vector3(.095f,.33f+(k%2)*.08f,.04f),armor);}
		// The cast disc starts hidden, and ApplyFinalDepthsPose later toggles its visibility and
		// scale.
		archonCast=Pivot(body,"AuthorizedCast",new Vector3(0,1.61f,-.40f));CreatureMeshLibrary.Shape(archonCast,Plate,Vector3.Zero,new Vector3(.16f,.16f,.05f),core);archonCast.Visible=false;
	}

	/// <summary>
	/// Derives all motion from Clock values. vitality = 1-dying damps idle sway, gait and wobble to
	/// zero as death completes, while the dying terms add the collapse.
	/// </summary>
	private void ApplyFinalDepthsPose()
	{
		bool wisp=Species=="shadow_wraith";bool guardian=Species=="abyssal_guardian";
		float time=(float)Clock.IdleTime;float attack=Clock.Attack;float recoil=Clock.Hit;float dying=Clock.Death;float vitality=1-dying;
		bool stepping=Clock.MoveProgress<1;float gait=Clock.MoveProgress*Mathf.Tau;
		// The guardian and the wraith never cast. For other species, attack feeds cast while
		// Clock.Casting is set and sweep otherwise, so a swing is either a cast or a melee strike,
		// never both.
		float cast=guardian||wisp?0:(Clock.Casting?attack:0);float sweep=cast>0?0:attack;
		// The guardian gets no vertical bob and does not rise while dying. The others bob and lift
		// by up to .12. Attack moves the body forward (negative z) and recoil moves it back.
		body.Position=new Vector3(Mathf.Sin(time*.91f)*.014f*vitality,guardian?0:Mathf.Sin(time*1.3f)*.045f*vitality+dying*.12f,-attack*.055f+recoil*.055f);
		// At dying = 1 the guardian scales to (1, .4, 1), flattening in place, while the others
		// shrink to (.7, .78, .7).
		body.Scale=new Vector3(1-dying*(guardian?0:.3f),1+Mathf.Sin(time*1.4f)*.008f*vitality-dying*(guardian?.6f:.22f),1-dying*(guardian?0:.3f));
		body.Rotation=new Vector3(recoil*.12f-dying*(guardian?.1f:0),0,Mathf.Sin(time*.8f)*(wisp?.025f:.012f)*vitality);
		head.Position=headRest+new Vector3(0,-dying*.1f,0);head.Rotation=new Vector3(recoil*.12f-attack*.06f+dying*.2f,Mathf.Sin(time*.7f)*.025f*vitality,0);
		// Legs with side < 0 run half a stride (Pi) out of phase. The knee bends only during the
		// backward half (negative swing), and all swing stops when MoveProgress reaches 1.
		foreach(var leg in legs){float swing=Mathf.Sin(gait+(leg.side<0?Mathf.Pi:0))*(stepping?1:0)*vitality;leg.hip.Rotation=new Vector3(swing*.24f+dying*.18f,0,0);leg.knee.Rotation=new Vector3(Mathf.Max(0,-swing)*.24f+dying*.23f,0,0);}
		// Arm phase is flipped relative to the legs, so each arm swings against the leg on its own
		// side. On the guardian the right arm lifts with -sweep*.6 and the left gets sweep*.15.
		// Other species strike with .95 right and .25 left, plus cast*.9 on both arms.
		foreach(var arm in arms){float counter=Mathf.Sin(gait+(arm.side<0?0:Mathf.Pi))*(stepping?1:0)*vitality;float strike=guardian?(arm.side>0?-sweep*.6f:sweep*.15f):(sweep*(arm.side>0?.95f:.25f)+cast*.9f);arm.hip.Rotation=new Vector3((guardian?.08f:.03f)+counter*.1f+strike+dying*.2f,0,-arm.side*.025f);arm.knee.Rotation=new Vector3(.05f+attack*.06f+dying*.25f,0,0);}
		for(int i=0;i<shadowTrails.Count;i++)shadowTrails[i].Rotation=new Vector3(Mathf.Sin(time*1.1f+i)*.045f,0,Mathf.Sin(time*.83f+i)*.04f);
		// Adding the index to each phase desynchronises the ornaments. At full death each one
		// tilts by .25 and scales down to .6.
		for(int i=0;i<archonOrnaments.Count;i++){var orb=archonOrnaments[i];orb.Rotation=new Vector3(Mathf.Sin(time*.8f+i)*.04f+dying*.25f,Mathf.Sin(time*.6f+i)*.08f,0);orb.Scale=Vector3.One*(1+Mathf.Sin(time*1.2f+i)*.015f-dying*.4f);}
		// Example: at cast = 1 the disc is scaled to 1.2 and rolled .55 rad. It stays hidden below
		// .02 or once Clock.Alive is false.
		if(archonCast!=null){archonCast.Visible=cast>.02f&&Clock.Alive;archonCast.Scale=Vector3.One*(.65f+cast*.55f);archonCast.Rotation=new Vector3(0,0,cast*.55f);}
		// Every entry in finalGeometry gets Transparency equal to dying, fading from opaque at 0
		// to invisible at 1.
		foreach(var g in finalGeometry)g.Transparency=dying;
	}
}
