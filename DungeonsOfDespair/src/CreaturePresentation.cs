/*
 * CreatureAnimationClock turns sampled simulation state into one-shot events through Observe and
 * moves its timers forward through Advance, so a caller pairs one Observe per sampled state with
 * an Advance each frame. Every timer counts up from 0 and stops at its duration, and the public
 * curves read those timers as values in [0,1]. CreatureMeshLibrary holds static caches of
 * materials by name and meshes by key that all creatures share. Shape and Segment place mesh
 * instances, and BatchStatic merges repeated identical mesh children into MultiMeshInstance3D
 * nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using DungeonsOfDespair.GameLogic;

namespace DungeonsOfDespair;

/// Edge-triggered, read-only state observed by the presentation node.
public readonly record struct CreatureVisualChange(bool Moved,bool Died,bool Revived);

/// Pure action clock for one visual creature. It samples simulation state, counts
/// idle time between actions, and turns movement/combat into bounded [0,1] inputs.
public sealed class CreatureAnimationClock {
	/// <summary>
	/// Durations are in seconds, and each timer counts up to its own duration and stays there.
	/// </summary>
	public const double MoveDuration=.2;
	public const double AttackDuration=.24;
	public const double HitDuration=.16;
	public const double DeathDuration=.42;
	// Heavy species take longer to move; all others keep the ordinary
	// 200 millisecond step.
	public double MovementSeconds {get;}
	public static bool Supports(string id) => id switch {
		"giant_rat" or "goblin" or "cave_spider" or "stone_golem" or "void_archon" or
		"fallen_knight" or "shadow_wraith" or "slime_crawler" or "cave_troll" or
		"dread_lich" or "undead_brute" or "phase_wraith" or "crypt_wraith" or
		"acid_lizardman" or "ancient_dragon" or "infernal_drake" or "plague_revenant" or
		"fungal_colossus" or "abyssal_serpent" or "infernal_sentinel" or
		"abyssal_behemoth" or "rotting_colossus" or "abyssal_guardian" or "skeleton_warrior" => true,
		_ => false,
	};
	readonly bool acidSpecies,casterSpecies;
	/// <summary>
	/// The last turn an attack began on, so a turn's attack flag starts the animation only once.
	/// </summary>
	int lastAttack=int.MinValue;
	int hp; GridPosition position; bool bound;
	/// <summary>
	/// Timers begin at their full durations, so a new clock is idle rather than mid-animation.
	/// </summary>
	double move,attack=AttackDuration,hit=HitDuration,acid=AttackDuration,death;
	public bool Casting {get;private set;}
	public int CastsStarted {get;private set;}

	public CreatureAnimationClock(string species="") {
		acidSpecies=species=="acid_lizardman";
		casterSpecies=species is "dread_lich" or "void_archon" or
			"deep_nether_heather";
		// For example, a stone_golem step lasts 0.32 s and a giant_rat step 0.2 s.
		MovementSeconds=species is "stone_golem" or "undead_brute"?.32:MoveDuration;
		move=MovementSeconds;
	}
	public double IdleTime {get;private set;}
	public bool Alive=>hp>0;
	public bool Active=>move<MovementSeconds || attack<AttackDuration || hit<HitDuration ||
		(!Alive && !DeathComplete);
	public bool DeathComplete=>!Alive && death>=DeathDuration;
	public float MoveProgress=>(float)(move/MovementSeconds);
	/// <summary>
	/// Sine squared rises from 0 to 1 at half the duration and falls back; at attack = 0.06 it
	/// gives sin(π/4)² = 0.5.
	/// </summary>
	public float Attack=>(float)(Math.Sin(Math.PI*attack/AttackDuration)*
		Math.Sin(Math.PI*attack/AttackDuration));
	/// <summary>
	/// Plain sine peaks at 1 halfway through, at 0.08 s for a hit.
	/// </summary>
	public float Hit=>(float)Math.Sin(Math.PI*hit/HitDuration);
	public float Acid=>(float)Math.Sin(Math.PI*acid/AttackDuration);
	public int AcidStarted {get;private set;}
	public float Death=>Alive?0:(float)(death/DeathDuration);
	public int AttacksStarted {get;private set;}

	public CreatureVisualChange Observe(int turn,int currentHp,GridPosition grid,
			bool attacked,bool corroded=false,bool magicalAttack=false) {
		// The first call only records a baseline and reports no change. A creature already dead at
		// that point gets a finished death timer, so no death animation replays.
		if (!bound) {
			bound=true;hp=currentHp;position=grid;lastAttack=turn;
			death=hp<=0?DeathDuration:0;
			return default;
		}
		// Death and revival are edges against the previous sample's hp, not the current hp alone.
		bool died=hp>0 && currentHp<=0,revived=hp<=0 && currentHp>0;
		bool moved=grid!=position;
		// On revival every timer is set to finished, so the creature returns without leftover
		// motion.
		if (revived) {
			Casting=false;acid=AttackDuration;move=MovementSeconds;attack=AttackDuration;hit=HitDuration;death=0;
			lastAttack=turn;
		}
		if (died) {
			Casting=false;acid=AttackDuration;death=0;attack=AttackDuration;hit=HitDuration;
			move=MovementSeconds;
		} else if (currentHp>0 && !revived) {
			// Only a creature that is alive and not just revived starts moves, hits and attacks; a
			// hit needs an hp drop, so healing starts none.
			if (moved) move=0;
			if (currentHp<hp) hit=0;
			// A second sample on the same turn with attacked still true does not restart the
			// attack.
			if (attacked && turn!=lastAttack) {
				Casting=casterSpecies && magicalAttack;
				if (Casting) CastsStarted++;
				attack=0;
				// The acid timer is cleared to finished and restarts only for an acid species when
				// the attack corroded.
				acid=AttackDuration;
				lastAttack=turn;
				AttacksStarted++;
				if (acidSpecies && corroded) {acid=0;AcidStarted++;}
			}
		}
		// Stored for the next call's edge checks.
		hp=currentHp;position=grid;
		return new CreatureVisualChange(moved,died,revived);
	}

	public void Advance(double delta,bool idle=true) {
		// A negative delta is treated as 0, and only idle frames add to IdleTime.
		delta=Math.Max(0d,delta);if(idle)IdleTime+=delta;acid=Math.Min(AttackDuration,acid+delta);
		move=Math.Min(MovementSeconds,move+delta);attack=Math.Min(AttackDuration,attack+delta);
		hit=Math.Min(HitDuration,hit+delta);
		// Casting lasts exactly as long as the attack timer is running.
		if(attack>=AttackDuration)Casting=false;
		if(!Alive)death=Math.Min(DeathDuration,death+delta);
	}
}

/// Shared, cached meshes and materials for creature visuals.
public static class CreatureMeshLibrary {
	/// <summary>
	/// Both caches are static and keyed by caller strings, so a later Surface or Loft call with a
	/// used key returns the first object and ignores its other arguments.
	/// </summary>
	static readonly Dictionary<string,Material> materials=new();
	static readonly Dictionary<string,Mesh> meshes=new();
	public static int CachedMeshes=>meshes.Count;

	public static Material Surface(string name,Color color,float roughness=.88f) {
		if(!materials.TryGetValue(name,out Material material)){
			material=new StandardMaterial3D{AlbedoColor=color,Roughness=roughness,
				VertexColorUseAsAlbedo=true};
			materials.Add(name,material);
		}
		return material;
	}

	// Builds one smooth silhouette from a series of rings, closed by end caps.
	// Each ring is (z position, x radius, y radius, y centre); each triangle's
	// shade varies subtly.
	public static Mesh Loft(string key,Vector4[] rings,int sides=12) {
		if(meshes.TryGetValue(key,out Mesh cached))return cached;
		SurfaceTool tool=new();
		// The ring's X is its z position, Y and Z its radii, and W its vertical centre. With 12
		// sides, side 3 is at π/2, giving x 0 and y = W + Z.
		Vector3 Vertex(int ring,int side) {var p=rings[ring];
			float r=side*Mathf.Tau/sides;return new(Mathf.Cos(r)*p.Y,p.W+Mathf.Sin(r)*p.Z,p.X);}
		void Triangle(Vector3 a,Vector3 b,Vector3 c,int seed) {
			// The normal comes from the winding, so each triangle is flat-shaded.
			Vector3 normal=((b-a).Cross(c-a)).Normalized();
			// The shade is 0.93 + ((seed*37) % 17) * 0.007, between 0.93 and 1.042; seed 1 gives
			// 37 % 17 = 3, so 0.951.
			float shade=.93f+seed*37%17*.007f;
			tool.SetColor(new Color(shade,shade*.995f,shade*.98f));tool.SetNormal(normal);
			tool.AddVertex(a);tool.AddVertex(b);tool.AddVertex(c);
		}
		tool.Begin(Mesh.PrimitiveType.Triangles);
		// Each quad between neighbouring rings splits into two triangles, and (side+1)%sides joins
		// the last column back to the first.
		for(int ring=0;ring<rings.Length-1;ring++) for(int side=0;side<sides;side++) {
			Vector3 a=Vertex(ring,side),b=Vertex(ring,(side+1)%sides),
				c=Vertex(ring+1,side),d=Vertex(ring+1,(side+1)%sides);
			Triangle(a,b,c,ring*13+side);Triangle(b,d,c,ring*13+side+1);
		}
		// Each end is closed by a triangle fan to a centre point on the ring's axis, and the two
		// caps use opposite vertex orders.
		for(int side=0;side<sides;side++) {
			Triangle(new(0,rings[0].W,rings[0].X),Vertex(0,(side+1)%sides),Vertex(0,side),side);
			int last=rings.Length-1;
			Triangle(new(0,rings[last].W,rings[last].X),Vertex(last,side),
				Vertex(last,(side+1)%sides),side+9);
		}
		ArrayMesh mesh=tool.Commit();tool.Dispose();
		meshes.Add(key,mesh);return mesh;
	}
	/// <summary>
	/// Created on first access and then shared: a unit-radius sphere.
	/// </summary>
	public static Mesh Round => meshes.TryGetValue("round",out Mesh m)?m
		:meshes["round"]=new SphereMesh{Radius=1,Height=2,RadialSegments=12,Rings=6};
	// Limb primitive: a six-sided taper along +Y, narrower at the top.
	public static Mesh Rod => meshes.TryGetValue("rod",out Mesh m)?m
		:meshes["rod"]=new CylinderMesh{TopRadius=.72f,BottomRadius=1,Height=1,
			RadialSegments=6,Rings=1};
	public static Mesh Box => meshes.TryGetValue("box",out Mesh m)?m
		:meshes["box"]=new BoxMesh{Size=Vector3.One};

	public static MeshInstance3D Shape(Node3D parent,Mesh mesh,Vector3 position,
			Vector3 scale,Material material,string name="") {
		MeshInstance3D node=new(){Mesh=mesh,Position=position,Scale=scale,
			MaterialOverride=material};
		// An empty name leaves the name that Godot assigns.
		if(name.Length>0)node.Name=name;
		parent.AddChild(node);
		return node;
	}

	// Replaces meshes sharing one {mesh, material} under the same parent with a
	// single MultiMeshInstance3D, recursing into non-mesh children first. Every
	// collapsed child keeps its authored Transform.
	public static void BatchStatic(Node3D parent) {
		// Non-mesh children are batched first, working from a snapshot because batching changes
		// the child list.
		foreach(Node3D child in parent.GetChildren().OfType<Node3D>().Where(n=>n is not MeshInstance3D).ToArray())
			BatchStatic(child);
		// Children are grouped by the same Mesh and MaterialOverride objects, and only groups of
		// two or more are merged.
		foreach(IGrouping<(Mesh Mesh,Material Material),MeshInstance3D> group in
				parent.GetChildren().OfType<MeshInstance3D>()
					.GroupBy(n=>(n.Mesh,n.MaterialOverride))
					.Where(g=>g.Count()>1).ToArray()) {
			MeshInstance3D[] authored=group.ToArray();
			MultiMesh batched=new(){TransformFormat=MultiMesh.TransformFormatEnum.Transform3D,
				Mesh=group.Key.Mesh,InstanceCount=authored.Length};
			// Each instance copies its child's local transform, so positions and scales stay the
			// same after the merge.
			for(int i=0;i<authored.Length;i++)batched.SetInstanceTransform(i,authored[i].Transform);
			parent.AddChild(new MultiMeshInstance3D{Multimesh=batched,
				MaterialOverride=group.Key.Material});
			// Merged children are detached and freed at once, not queued.
			foreach(MeshInstance3D child in authored) {parent.RemoveChild(child);child.Free();}
		}
	}

	// Places a rod between from and to in the parent's local space.
	public static void Segment(Node3D parent,Vector3 from,Vector3 to,float radius,
			Material material,string name="") =>
		Shape(parent,Rod,(from+to)/2,new Vector3(radius,from.DistanceTo(to),radius),
			material,name).Quaternion=new(Vector3.Up,(to-from).Normalized());
}
