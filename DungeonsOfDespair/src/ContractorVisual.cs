/*
 * Rebuilds the contractor scene only when the world's restoration revision, current floor or
 * restoration work floor changes, by freeing every child and creating new ones. On floor 34 it
 * adds a placard over the base site whose text follows the restoration state. It then assembles a
 * figure from boxes, a sphere and a cylinder at whichever contractor site lies on the current
 * floor.
 */
using Godot;
using DungeonsOfDespair.GameLogic;

namespace DungeonsOfDespair;

/// Restoration Contractor visual: rebuilt whenever the restoration state or the
/// current level changes. The base level also shows a placard over the spawn site.
public partial class ContractorVisual : Node3D {
	/// <summary>
	/// The three cached values start at -1, so the first frame with a world rebuilds unless the
	/// world also reports -1 for all three.
	/// </summary>
	private long revision= -1;
	private int floor= -1;
	private int workFloor= -1;

	public override void _Process(double delta) {
		WorldSession world= GameSession.World;
		// With no world, the existing children and cached values stay as they are, so a rebuild
		// follows once a world appears.
		if (world is null) return;
		if (revision==world.RestorationRevision && floor==world.CurrentFloor &&
			workFloor==world.RestorationWorkFloor) return;

		workFloor= world.RestorationWorkFloor;
		revision= world.RestorationRevision;
		floor= world.CurrentFloor;
		// RemoveChild detaches each old node at once, while QueueFree only deletes it later;
		// without the detach the old "Contractor" would still be a sibling when the new one is
		// added.
		foreach (Node child in GetChildren()) {
			RemoveChild(child);
			child.QueueFree();
		}

		ContractorSite spawn= world.ContractorBase;
		if (spawn is not null && floor==34) {
			// The facing's integer value is applied as quarter turns about Y, so facing value 1
			// gives a yaw of -π/2.
			Node3D board= new(){
				Position=DungeonGeometry.WorldPosition(spawn.Access.Position),
				Rotation=new Vector3(0,-(int)spawn.Access.Facing*Mathf.Pi/2,0),
			};
			AddChild(board);
			// Inactive restoration shows the contracts prompt; active work on floor 34 shows the
			// waiting text; otherwise the work floor is named, so work floor 12 reads "SHARED CREW
			// · LEVEL 12".
			string role= world.RestorationActive?
				world.RestorationWorkFloor==34?
					"WAITING FOR SAFE WORK":$"SHARED CREW · LEVEL {world.RestorationWorkFloor}":
				"E · CONTRACTS";
			DungeonSignGeometry.Placard(board,new Vector3(0,2.45f,-1.35f),
				"RESTORATION CONTRACTOR\n"+role,
				new Color(1,0.9f,0.2f),0.002f);
		}

		// Floor 34 always shows the base site; other floors use the contractor's current location,
		// and the figure is drawn only if that site's Floor matches the current floor.
		ContractorSite visible= floor==34?
			world.ContractorBase:world.ContractorLocation;
		if (visible is null || visible.Floor!=floor) return;
		GridPosition facing= CardinalDirections.Step(visible.Access.Facing);
		// The figure stands 1.1 units from the access cell along the facing step, turned a half
		// turn more than the placard.
		Node3D actor= new(){ Name="Contractor",
			Position=DungeonGeometry.WorldPosition(visible.Access.Position)+
				new Vector3(facing.X,0,facing.Y)*1.1f,
			Rotation=new Vector3(0,-(int)visible.Access.Facing*Mathf.Pi/2+Mathf.Pi,0) };
		AddChild(actor);
		StandardMaterial3D skin= new(){AlbedoColor=
			new Color(.72f,.48f,.32f)}; // warm human skin, not a robot tone
		StandardMaterial3D suit= new(){AlbedoColor=
			new Color(.95f,.63f,.06f)}; // orange safety canvas gear
		StandardMaterial3D blue= new(){AlbedoColor=new Color(.12f,.22f,.34f)};
		StandardMaterial3D dark= new(){AlbedoColor=new Color(.09f,.07f,.05f)};
		StandardMaterial3D hat= new(){AlbedoColor=
			new Color(1,.86f,.03f),Roughness=.6f}; // yellow hard hat

		// Each call creates a new BoxMesh and adds it to the actor, so figure parts share
		// materials but not meshes.
		void Prop(Vector3 position,Vector3 size,Material material) {
			MeshInstance3D part= new(){Position=position};
			part.Mesh=new BoxMesh{Size=size,Material=material};
			actor.AddChild(part);
		}

		// Parts are placed in actor space with feet at y 0: the suit torso, then per side a leg, a
		// boot pushed forward in -Z, an arm and a hand.
		Prop(new Vector3(0,1.1f,0),new Vector3(.5f,.7f,.3f),suit);
		foreach (float side in new[]{-1f,1f}) {
			Prop(new Vector3(side*.15f,.43f,0),new Vector3(.2f,.75f,.25f),blue);
			Prop(new Vector3(side*.15f,.09f,-.07f),new Vector3(.22f,.18f,.4f),dark);
			Prop(new Vector3(side*.34f,1.1f,0),new Vector3(.15f,.65f,.19f),blue);
			Prop(new Vector3(side*.34f,.74f,0),new Vector3(.14f,.18f,.18f),skin);
		}
		Prop(new Vector3(0,1.66f,0),new Vector3(.34f,.39f,.3f),skin);
		// The negative Z offsets put the dark strip, the skin-toned box and the eyes on the same
		// side the boots extend toward.
		Prop(new Vector3(0,1.53f,-.16f),new Vector3(.29f,.12f,.025f),dark);
		Prop(new Vector3(0,1.68f,-.18f),new Vector3(.06f,.09f,.08f),skin);
		foreach (float e in new[]{-.09f,.09f}) {
			Prop(new Vector3(e,1.75f,-.155f),new Vector3(.035f,.035f,.02f),dark);
		}
		// The hard hat is a flattened sphere above the head, with a thin cylinder brim just below
		// it.
		MeshInstance3D crown= new(){Name="YellowHardHat",Position=new Vector3(0,1.91f,0)};
		crown.Mesh=new SphereMesh{Radius=.23f,Height=.3f,RadialSegments=12,Rings=6,
			Material=hat}; actor.AddChild(crown);
		MeshInstance3D brim= new(){Position=new Vector3(0,1.82f,-.025f)};
		brim.Mesh=new CylinderMesh{TopRadius=.29f,BottomRadius=.29f,
			Height=.035f,RadialSegments=12,Material=hat}; actor.AddChild(brim);
	}
}
