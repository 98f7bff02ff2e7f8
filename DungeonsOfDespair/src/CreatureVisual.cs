/*
 * Draws one dungeon creature as a Godot 3D node and keeps it in step with game state. The
 * constructor places it at the creature's world position. _Ready then picks one of three forms: a
 * HeatherRig for the deep_nether_heather id, an animated CreatureRig for ids that
 * CreatureAnimationClock supports, or a still figure built from spheres, cylinders and boxes.
 * Refresh takes the player's position. For still figures it tweens movement and plays a hit
 * squash; rig-backed figures go through RefreshImproved, which feeds the turn, hitpoints, position
 * and attack flags to the rig's clock. _Process then steps rig animation each frame and hides the
 * node once the clock reports the death finished.
 */
using Godot;
using DungeonsOfDespair.GameLogic;

namespace DungeonsOfDespair;

public partial class CreatureVisual : Node3D
{
	public Creature Creature { get; }
	public HeatherRig HeatherModel { get; private set; }
	/// <summary>
	/// Hitpoints seen at the last Refresh of a still figure. A drop below it plays the squash, and
	/// zero marks the figure to be snapped to its tile with no tween on the next visible Refresh.
	/// </summary>
	private int previousHp;
	private CreatureRig rig;
	/// <summary>
	/// Set only in the constructor; while true, Refresh never switches Heather to the hostile look.
	/// </summary>
	private readonly bool redeemedHeather;
	/// <summary>
	/// True while a rig-backed movement tween runs; it is combined with the clock's Active flag
	/// into IsAnimating.
	/// </summary>
	private bool movingVisual;
	/// <summary>
	/// False until the first RefreshImproved, which snaps the position instead of tweening from the
	/// constructor's spot.
	/// </summary>
	private bool improvedBound;
	public CreatureRig ImprovedRig => rig;
	public bool HeatherTransformed { get; private set; }
	public bool IsAnimating { get; private set; }
	/// <summary>
	/// Used by _Process as the distance reference when the viewport has no 3D camera.
	/// </summary>
	private Vector3 lastPlayerPosition;
	/// <summary>
	/// Each tween is killed before it is replaced, so two tweens never drive the same property at
	/// once.
	/// </summary>
	private Tween feedback;
	private Tween movement;

	/// <summary>
	/// previousHp starts at the current hitpoints, so the first Refresh does not read as a hit. The
	/// name joins id and grid cell, e.g. Creature_giant_rat_3_7.
	/// </summary>
	public CreatureVisual(Creature creature, bool redeemedHeather = false)
	{
		Creature = creature;
		this.redeemedHeather = redeemedHeather;
		previousHp = creature.CurrentHitpoints;
		Position = DungeonGeometry.WorldPosition(creature.Position);
		Name = $"Creature_{creature.Definition.Id}_{creature.Position.X}_{creature.Position.Y}";
	}

	public override void _Ready()
	{
		if (Creature.Definition.Id == "deep_nether_heather")
		{
			// The redeemed look wins outright. Otherwise the look is hostile only when the world
			// flag is set; with no World it falls back to the analysis probe look.
			HeatherModel = new HeatherRig(redeemedHeather ? HeatherAppearance.Redeemed : (GameSession.World?.HeatherHostile ?? false) ? HeatherAppearance.Hostile : HeatherAppearance.AnalysisProbe);
			AddChild(HeatherModel);
			HeatherTransformed = HeatherModel.Appearance == HeatherAppearance.Hostile;
			return;
		}
		// Ids with animation support get a rig, and the return skips all still-mesh building
		// below.
		if (CreatureAnimationClock.Supports(Creature.Definition.Id))
		{
			rig = new CreatureRig(Creature.Definition.Id);
			AddChild(rig);
			return;
		}
		// Still figures have nothing to step per frame.
		SetProcess(false);
		// One glowing eye material is shared by every eye part built in the branches below.
		var eye = Material(new Color(0.90f, 0.25f, 0.12f)); eye.EmissionEnabled = true;
		eye.Emission = new Color(0.5f, 0.04f, 0.02f);
		if (Creature.Definition.Id is "abyssal_guardian" or "void_archon")
		{
			bool golem = Creature.Definition.Id == "abyssal_guardian";
			var body = Material(golem ? new Color(0.12f, 0.16f, 0.23f) : new Color(0.22f, 0.08f, 0.34f));
			var trim = Material(golem ? new Color(0.70f,0.55f,0.22f) : new Color(0.40f,0.65f,0.85f));
			if (golem)
			{
				var torso=new MeshInstance3D{Position=new Vector3(0,1.3f,0)}; torso.Mesh=new BoxMesh{Size=new Vector3(1.25f,1.45f,0.8f),Material=body}; AddChild(torso);
				// Each sx pass places one side, so every part in this loop is mirrored across x.
				foreach(float sx in new[]{-1f,1f}) { Sphere(new Vector3(sx*0.72f,1.85f,0),new Vector3(.36f,.3f,.4f),trim); Segment(new Vector3(sx*.75f,1.65f,0),new Vector3(sx*.8f,.6f,-.15f),.25f,body); Segment(new Vector3(sx*.36f,.7f,0),new Vector3(sx*.36f,.15f,0),.25f,body); }
			} else {
				var hood=new MeshInstance3D{Position=new Vector3(0,1.25f,0)}; hood.Mesh=new CylinderMesh{TopRadius=.4f,BottomRadius=.85f,Height=1.8f,RadialSegments=8,Material=body}; AddChild(hood);
				foreach(float sx in new[]{-1f,1f}) { Segment(new Vector3(sx*.4f,1.8f,0),new Vector3(sx*.95f,1.5f,-.2f),.12f,body); Sphere(new Vector3(sx*.95f,1.5f,-.2f),Vector3.One*.15f,trim); }
			}
			Sphere(new Vector3(0,2.3f,-.1f),new Vector3(.32f,.38f,.3f),body);
			foreach(float sx in new[]{-1f,1f}) { Sphere(new Vector3(sx*.12f,2.35f,-.38f),Vector3.One*.06f,eye); Segment(new Vector3(sx*.2f,2.5f,0),new Vector3(sx*.35f,2.85f,0),.07f,trim); }
		}
		else if (ForsakenDepths.FirstFloors.ContainsKey(Creature.Definition.Id) || Creature.Definition.Id == "rotting_colossus")
		{
			// huge doubles the body's x radius from 0.4 to 0.8 and thickens the arms from 0.13 to
			// 0.23.
			bool huge = Creature.Definition.Id is "fungal_colossus" or "abyssal_behemoth" or "rotting_colossus";
			bool serpent = Creature.Definition.Id == "abyssal_serpent";
			// Ids not listed here take the default grey-violet body colour.
			Color body = Creature.Definition.Id switch { "rotting_colossus"=>new Color(0.34f,0.40f,0.18f), "plague_revenant"=>new Color(0.38f,0.42f,0.25f), "fungal_colossus"=>new Color(0.48f,0.40f,0.28f), "abyssal_serpent"=>new Color(0.19f,0.38f,0.28f), "infernal_sentinel"=>new Color(0.48f,0.20f,0.13f), "dread_lich"=>new Color(0.35f,0.24f,0.46f), _=>new Color(0.24f,0.22f,0.27f)};
			var mat = Material(body);
			// A serpent body sits low and long: centre height 0.45 with semi-axes (0.4, 0.32,
			// 0.95), against 1.1 and (0.4, 0.9, 0.48) for an upright body.
			Sphere(new Vector3(0,serpent?0.45f:1.1f,0),new Vector3(huge?0.8f:0.4f,serpent?0.32f:0.9f,serpent?0.95f:0.48f),mat);
			Sphere(new Vector3(0,serpent?1.1f:2.2f,-0.3f),new Vector3(.3f,.35f,.32f),mat);
			foreach(float sx in new float[]{-1,1}) {
				// Eyes sit at negative z because LookAt in Refresh turns the node's -Z axis toward
				// the player.
				Sphere(new Vector3(sx*.14f,serpent?1.17f:2.28f,-0.6f),Vector3.One*.05f,eye);
				if (!serpent) {
					Segment(new Vector3(sx*.4f,1.7f,0),new Vector3(sx*.65f,.65f,-.2f),huge?0.23f:0.13f,mat);
					Segment(new Vector3(sx*.28f,.8f,0),new Vector3(sx*.32f,.13f,-.1f),.2f,mat);
				}
			}
			if (Creature.Definition.Id == "fungal_colossus") Sphere(new Vector3(0,2.45f,-.25f),new Vector3(.8f,.17f,.6f),mat);
			if (serpent) Segment(new Vector3(0,.3f,.4f),new Vector3(.5f,.15f,1.2f),.2f,mat);
			if (Creature.Definition.Id == "dread_lich") Segment(new Vector3(.65f,.15f,-.2f),new Vector3(.65f,2.5f,-.2f),.06f,mat);
		}
		else if (Creature.Definition.Id is "undead_brute" or "acid_lizardman" or "ancient_dragon" or "infernal_drake")
		{
			bool dragon=Creature.Definition.Id is "ancient_dragon" or "infernal_drake"; bool lizard=Creature.Definition.Id=="acid_lizardman";
			var body=Material(dragon?new Color(.43f,.16f,.09f):lizard?new Color(.26f,.48f,.16f):new Color(.36f,.29f,.25f));
			Sphere(new Vector3(0,1.1f,0),new Vector3(dragon?.75f:.55f,.85f,.48f),body);
			Sphere(new Vector3(0,2.15f,-.18f),new Vector3(.32f,.38f,dragon?.65f:.33f),body);
			foreach(float sx in new float[]{-1,1}) { Segment(new Vector3(sx*.4f,1.65f,0),new Vector3(sx*.65f,.65f,-.2f),.18f,body); Segment(new Vector3(sx*.28f,.8f,0),new Vector3(sx*.32f,.13f,-.1f),.2f,body); Sphere(new Vector3(sx*.15f,2.25f,dragon?-.77f:-.48f),Vector3.One*.055f,eye);
				if(dragon){Segment(new Vector3(sx*.4f,1.7f,.1f),new Vector3(sx*1.2f,2.5f,.4f),.12f,body);Segment(new Vector3(sx*1.2f,2.5f,.4f),new Vector3(sx*1.1f,1.1f,.8f),.17f,body);}
			}
			if (dragon||lizard){Segment(new Vector3(0,.65f,.3f),new Vector3(0,.3f,1.1f),.18f,body);}
		}
		else if (Creature.Definition.Id=="slime_crawler")
		{
			var slime=Material(new Color(.34f,.49f,.08f)); slime.Roughness=.35f; Sphere(new Vector3(0,.38f,0),new Vector3(.8f,.37f,.75f),slime);
			foreach(float sx in new float[]{-1,1}){Sphere(new Vector3(sx*.52f,.22f,-.35f),new Vector3(.38f,.18f,.5f),slime);Sphere(new Vector3(sx*.22f,.55f,-.55f),Vector3.One*.06f,eye);}
		}
		else if (Creature.Definition.Id is "crypt_wraith"or"phase_wraith"or"shadow_wraith")
		{
			var cloth=Material(new Color(.28f,.43f,.48f)); cloth.EmissionEnabled=true;cloth.Emission=new Color(.025f,.045f,.055f);
			Sphere(new Vector3(0,1.2f,0),new Vector3(.35f,.85f,.24f),cloth);Sphere(new Vector3(0,2,0),new Vector3(.23f,.28f,.21f),cloth);
			foreach(float sx in new float[]{-1,1}) {Segment(new Vector3(sx*.25f,1.6f,0),new Vector3(sx*.6f,.7f,-.1f),.1f,cloth);Sphere(new Vector3(sx*.09f,2,-.2f),Vector3.One*.035f,eye);}
		}
		else if (Creature.Definition.Id=="stone_golem")
		{
			var rock=Material(new Color(.38f,.37f,.30f));
			// A local helper, because only this golem branch uses boxes built from the shared rock
			// material.
			void Block(Vector3 p, Vector3 size){var m=new MeshInstance3D{Position=p};m.Mesh=new BoxMesh{Size=size,Material=rock};AddChild(m);}
			Block(new Vector3(0,1.4f,0),new Vector3(1.15f,1.3f,.7f));Block(new Vector3(0,2.3f,0),new Vector3(.65f,.65f,.6f));
			foreach(float sx in new float[]{-1,1}) {Block(new Vector3(sx*.8f,1.2f,0),new Vector3(.4f,1.4f,.5f));Block(new Vector3(sx*.33f,.4f,0),new Vector3(.42f,.8f,.6f));Sphere(new Vector3(sx*.14f,2.35f,-.31f),Vector3.One*.05f,eye);}
		}
		else if (Creature.Definition.Id=="giant_rat")
		{
			var fur=Material(new Color(.39f,.29f,.20f));var tail=Material(new Color(.57f,.29f,.28f));
			Sphere(new Vector3(0,0.45f,.12f),new Vector3(.48f,.39f,.7f),fur);Sphere(new Vector3(0,.48f,-.48f),new Vector3(.29f,.27f,.4f),fur);Sphere(new Vector3(0,.43f,-.82f),new Vector3(.12f,.09f,.12f),tail);
			foreach(float sx in new float[]{-1,1}) {Sphere(new Vector3(sx*.22f,.77f,-.35f),new Vector3(.18f,.19f,.07f),tail);Sphere(new Vector3(sx*.2f,.58f,-.65f),Vector3.One*.055f,eye);Sphere(new Vector3(sx*.31f,.1f,-.28f),new Vector3(.12f,.08f,.22f),tail);Sphere(new Vector3(sx*.34f,.1f,.44f),new Vector3(.12f,.08f,.22f),tail);}
			Segment(new Vector3(0,.25f,.65f),new Vector3(.3f,.13f,1.05f),.06f,tail);Segment(new Vector3(.3f,.13f,1.05f),new Vector3(.65f,.08f,1.18f),.04f,tail);
		}
		else if (Creature.Definition.Id=="cave_spider")
		{
			var dark=Material(new Color(.28f,.14f,.10f));Sphere(new Vector3(0,.52f,.27f),new Vector3(.49f,.38f,.56f),dark);Sphere(new Vector3(0,.45f,-.33f),new Vector3(.33f,.27f,.34f),dark);
			foreach(float sx in new float[]{-1,1}) {
				// Four legs per side, with z running -0.52, -0.22, 0.08, 0.38. Odd legs reach 0.1
				// further out. For i=1 the knee is at x=sx*1.03, z=-0.308, and the foot is at
				// z=-0.396 on the floor.
				for(int i=0;i<4;i++){float z=-.52f+i*.3f;Vector3 foot=new Vector3(sx*(.93f+i%2*.1f),.66f,z*1.4f);Segment(new Vector3(sx*.2f,.44f,z),foot,.055f,dark);Segment(foot,new Vector3(sx*1.14f,.04f,z*1.8f),.04f,dark);}
				Sphere(new Vector3(sx*.16f,.51f,-.62f),Vector3.One*.075f,eye);
			}
		}
		else if (Creature.Definition.Id=="fallen_knight")
		{
			var steel=Material(new Color(.38f,.41f,.44f));steel.Metallic=.35f;var leather=Material(new Color(.30f,.18f,.12f));var black=Material(new Color(.025f,.030f,.035f));
			Sphere(new Vector3(0,1.22f,0),new Vector3(.43f,.62f,.27f),steel);Sphere(new Vector3(0,1.98f,0),new Vector3(.26f,.32f,.23f),steel);Segment(new Vector3(-.2f,1.97f,-.23f),new Vector3(.2f,1.97f,-.23f),.04f,black);
			foreach(float sx in new float[]{-1,1}) {
				Sphere(new Vector3(sx*.48f,1.61f,0),new Vector3(.27f,.19f,.27f),steel);Segment(new Vector3(sx*.5f,1.5f,0),new Vector3(sx*.53f,.9f,-.1f),.15f,steel);
				Segment(new Vector3(sx*.22f,.78f,0),new Vector3(sx*.24f,.16f,0),.17f,steel);Sphere(new Vector3(sx*.24f,.12f,-.12f),new Vector3(.19f,.12f,.3f),leather);Sphere(new Vector3(sx*.1f,1.97f,-.26f),new Vector3(.035f,.025f,.02f),eye);
			}
			Sphere(new Vector3(-.55f,1.1f,-.28f),new Vector3(.32f,.46f,.065f),leather);Segment(new Vector3(.53f,.85f,-.14f),new Vector3(.53f,1.72f,-.35f),.07f,steel);
			Segment(new Vector3(.34f,1.02f,-.18f),new Vector3(.72f,1.02f,-.18f),.05f,leather);Segment(new Vector3(-.16f,1.5f,-.27f),new Vector3(.12f,1.15f,-.29f),.025f,leather);
		}
		else if (Creature.Definition.Id=="skeleton_warrior")
		{
			var bone=Material(new Color(.72f,.70f,.57f));var rib=Material(new Color(.25f,.23f,.19f));var eye_dark=Material(new Color(.045f,.040f,.030f));
			Sphere(new Vector3(0,1.8f,0),new Vector3(.23f,.28f,.22f),bone);Sphere(new Vector3(0,1.6f,-.09f),new Vector3(.17f,.08f,.17f),bone);Segment(new Vector3(0,.8f,0),new Vector3(0,1.55f,0),.065f,bone);
			// Four rib rings at heights 1.12, 1.22, 1.32 and 1.42.
			for(int i=0;i<4;i++){float y=1.12f+i*.10f;Sphere(new Vector3(0,y,0),new Vector3(.25f,.035f,.15f),bone);}
			foreach(float sx in new float[]{-1,1}) {
				Sphere(new Vector3(sx*.1f,1.84f,-.2f),new Vector3(.07f,.07f,.035f),eye_dark);Segment(new Vector3(sx*.14f,.85f,0),new Vector3(sx*.18f,.08f,0),.065f,bone);Segment(new Vector3(sx*.24f,1.45f,0),new Vector3(sx*.4f,.88f,-.12f),.065f,bone);Sphere(new Vector3(sx*.18f,.07f,-.09f),new Vector3(.1f,.06f,.18f),bone);
			}
			Segment(new Vector3(.4f,.83f,-.12f),new Vector3(.4f,1.55f,-.28f),.055f,rib);Segment(new Vector3(.25f,.95f,-.15f),new Vector3(.55f,.95f,-.15f),.045f,rib);
		}
		else if (Creature.Definition.Id=="cave_troll")
		{
			var moss=Material(new Color(.34f,.40f,.32f));var bone=Material(new Color(.73f,.68f,.51f));
			Sphere(new Vector3(0,1.22f,.1f),new Vector3(.68f,.87f,.45f),moss);Sphere(new Vector3(0,2.12f,-.12f),new Vector3(.42f,.43f,.35f),moss);Sphere(new Vector3(0,1.96f,-.4f),new Vector3(.31f,.18f,.18f),moss);
			foreach(float sx in new float[]{-1,1}) {Segment(new Vector3(sx*.6f,1.75f,0),new Vector3(sx*.86f,.5f,-.1f),.24f,moss);Segment(new Vector3(sx*.32f,.75f,0),new Vector3(sx*.4f,.15f,0),.23f,moss);Sphere(new Vector3(sx*.4f,.13f,-.14f),new Vector3(.25f,.13f,.32f),moss);Sphere(new Vector3(sx*.17f,2.2f,-.43f),Vector3.One*.05f,eye);Segment(new Vector3(sx*.23f,1.89f,-.49f),new Vector3(sx*.2f,2.1f,-.5f),.05f,bone);}
		}
		else
		{
			// Fallback figure for any id that none of the branches above match.
			var skin=Material(new Color(.29f,.48f,.18f));var cloth=Material(new Color(.31f,.22f,.13f));Sphere(new Vector3(0,.92f,0),new Vector3(.35f,.47f,.23f),cloth);Sphere(new Vector3(0,1.48f,-.04f),new Vector3(.30f,.32f,.27f),skin);Sphere(new Vector3(0,1.43f,-.30f),new Vector3(.10f,.12f,.17f),skin);
			foreach(float sx in new float[]{-1,1}) {Sphere(new Vector3(sx*.35f,1.53f,0),new Vector3(.25f,.10f,.09f),skin);Sphere(new Vector3(sx*.13f,1.57f,-.27f),new Vector3(.065f,.045f,.04f),eye);Segment(new Vector3(sx*.19f,.69f,0),new Vector3(sx*.24f,.19f,0),.13f,skin);Sphere(new Vector3(sx*.24f,.11f,-.13f),new Vector3(.16f,.11f,.25f),cloth);Segment(new Vector3(sx*.29f,1.12f,0),new Vector3(sx*.48f,.77f,-.08f),.11f,skin);Sphere(new Vector3(sx*.48f,.72f,-.11f),Vector3.One*.14f,skin);}
		}
	}

	public void Refresh(Vector3 playerPosition)
	{
		if (HeatherModel != null)
		{
			// This only ever moves Heather toward hostile; clearing the world flag does not turn
			// her back.
			if (!redeemedHeather && (GameSession.World?.HeatherHostile ?? false)) HeatherModel.SetAppearance(HeatherAppearance.Hostile);
			HeatherTransformed = HeatherModel.Appearance == HeatherAppearance.Hostile;
		}
		// Rig-backed forms do their movement and visibility in RefreshImproved, so none of the
		// still-figure logic below runs for them.
		if (rig != null || HeatherModel != null) { RefreshImproved(playerPosition); return; }
		// On floor 99 a creature shows only within 42 units of the player; on any other floor
		// distance is ignored.
		Visible = Creature.IsAlive && (GameSession.Current?.Floor != 99 || DungeonGeometry.WorldPosition(Creature.Position).DistanceTo(playerPosition) < 42f);
		// previousHp is zeroed so the figure snaps into place when it next becomes visible, rather
		// than tweening from a stale spot.
		if (!Visible) { movement?.Kill(); feedback?.Kill(); previousHp=0; IsAnimating=false; return; }
		var destination = DungeonGeometry.WorldPosition(Creature.Position);
		// Resets any half-finished squash or slide left from before the figure was hidden.
		if (previousHp==0) { movement?.Kill(); feedback?.Kill(); Position=destination; Scale=Vector3.One; IsAnimating=false; }
		if (!Position.IsEqualApprox(destination))
		{
			movement?.Kill(); IsAnimating=true;
			movement=CreateTween().SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
			// Heavy creatures (stone_golem, undead_brute) take 0.32 s per step; all others take
			// 0.2 s.
			movement.TweenProperty(this,"position",destination,Creature.Definition.Id is "stone_golem" or "undead_brute"?0.32:0.2);
			// The exact destination is set on finish, so no easing drift is left behind.
			movement.Finished+=()=>{Position=destination;IsAnimating=false;};
		}
		// The target keeps the node's own height, so the figure turns only about the vertical axis
		// and stays upright.
		LookAt(new Vector3(playerPosition.X, Position.Y, playerPosition.Z));
		// The two scale tweeners run one after the other: shrink to 0.9 over 0.08 s, then back to
		// 1 over 0.12 s. Scale is reset first so an interrupted squash does not start from a
		// smaller size.
		if (Creature.CurrentHitpoints < previousHp) { feedback?.Kill(); Scale=Vector3.One; feedback=CreateTween(); feedback.TweenProperty(this,"scale",Vector3.One*.9f,0.08); feedback.TweenProperty(this,"scale",Vector3.One,0.12); }
		previousHp=Creature.CurrentHitpoints;
	}

	private void RefreshImproved(Vector3 playerPosition)
	{
		// Callers reach this only when a rig or Heather exists, so one of the two clocks is
		// non-null.
		var clock = rig?.Clock ?? HeatherModel.Clock;
		lastPlayerPosition=playerPosition;
		var session=GameSession.Current;var attacked=false;var corroded=false;var magic=false;
		// Uses the first attack in the last enemy actions whose creature id matches this one.
		// Heather is matched by a fixed id string; other creatures use their id on the current
		// floor. The corrosion and magic flags come from that same action.
		if (session != null) foreach(var action in session.LastEnemyActions) if(action.Attacked && action.CreatureId==(HeatherModel==null?Creature.IdOnFloor(session.Floor):"deep-nether-heather")){attacked=true;corroded=action.Corroded;magic=action.MagicalAttack;break;}
		// Without a session the turn number passed is 0. The returned change tells whether the
		// creature moved, died or revived.
		var change=clock.Observe(session?.TurnNumber ?? 0,Creature.CurrentHitpoints,Creature.Position,attacked,corroded,magic);
		var destination=DungeonGeometry.WorldPosition(Creature.Position);
		// The first bind, a revive or a death all snap straight to the tile, because no slide
		// should be shown across those changes.
		if(!improvedBound||change.Revived||change.Died){movement?.Kill();Position=destination;movingVisual=false;improvedBound=true;}
		else if(change.Moved){movement?.Kill();movingVisual=true;movement=CreateTween().SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
			// The slide length comes from the clock, so rig-backed creatures can differ from the
			// fixed still-figure timings.
			movement.TweenProperty(this,"position",destination,clock.MovementSeconds);movement.Finished+=()=>{Position=destination;movingVisual=false;};}
		// Uses the same floor-99 distance rule as still figures. Once the death animation
		// completes, the node hides and per-frame stepping stops.
		Visible=!clock.DeathComplete&&(GameSession.Current?.Floor!=99||destination.DistanceTo(playerPosition)<42f);SetProcess(!clock.DeathComplete);
		var facing=new Vector3(playerPosition.X,Position.Y,playerPosition.Z);
		// LookAt needs a direction of non-zero length, so it is skipped when the player stands at
		// the node's own spot.
		if(facing.DistanceSquaredTo(Position)>.001f)LookAt(facing);
		IsAnimating=movingVisual||clock.Active;
	}

	public override void _Process(double delta)
	{
		// Still figures have no clock to step.
		if(rig==null&&HeatherModel==null)return;
		var clock=rig?.Clock ?? HeatherModel.Clock;
		var camera=GetViewport().GetCamera3D();
		// Animation is active only when the node is visible and within 22 units (squared distance
		// under 484) of the camera, or of the last player position when there is no camera.
		var active=Visible&&GlobalPosition.DistanceSquaredTo(camera?.GlobalPosition ?? lastPlayerPosition)<22*22;
		if(rig!=null)rig.Step(delta,active);else HeatherModel.Step(delta,active);
		// This mirrors the death check in RefreshImproved, so the node hides as soon as the death
		// animation ends, between refreshes.
		if(clock.DeathComplete){Visible=false;SetProcess(false);}
		IsAnimating=movingVisual||clock.Active;
	}

	/// <summary>
	/// Killing the tweens on exit keeps their Finished callbacks from writing Position after the
	/// node leaves the tree.
	/// </summary>
	public override void _ExitTree(){feedback?.Kill();movement?.Kill();IsAnimating=false;}
	/// <summary>
	/// Each call makes a new matte material, so later tweaks such as Emission or Metallic affect
	/// only the parts built with that one instance.
	/// </summary>
	private static StandardMaterial3D Material(Color color) => new StandardMaterial3D { AlbedoColor=color, Roughness=.9f };
	/// <summary>
	/// A unit sphere scaled per axis, so radius holds the ellipsoid's semi-axes; e.g. (0.8, 0.37,
	/// 0.75) gives a shape 1.6 wide, 0.74 tall and 1.5 deep.
	/// </summary>
	private void Sphere(Vector3 position, Vector3 radius, Material material)
	{
		var mesh=new MeshInstance3D{Position=position,Scale=radius,Mesh=new SphereMesh{Radius=1,Height=2,RadialSegments=16,Rings=8,Material=material}}; AddChild(mesh);
	}
	private void Segment(Vector3 from,Vector3 to,float radius,Material material)
	{
		// The cylinder sits at the midpoint of the two ends, with height equal to their distance.
		// The quaternion turns its up axis onto the from-to direction, and the top end is tapered
		// to 80% of the radius.
		var mesh=new MeshInstance3D{Position=(from+to)/2,Quaternion=new Quaternion(Vector3.Up,(to-from).Normalized()),Mesh=new CylinderMesh{TopRadius=radius*0.8f,BottomRadius=radius,Height=from.DistanceTo(to),RadialSegments=8,Material=material}}; AddChild(mesh);
	}
}
