/*
 * Shows the nine trial gates as gold grates that rise to open, following the trial state in
 * WorldSession. Build must run first: it keeps the session, gives each chamber a fixed frame with
 * a liftable grate, sets already-passed gates raised, and attaches the prompt label only to the
 * current stage's gate, then calls Refresh. Refresh rewrites the label, and when the current gate
 * has just opened it tweens that grate up while IsAnimating stays true.
 */
using Godot;
using DungeonsOfDespair.GameLogic;
namespace DungeonsOfDespair;

public partial class TrialGateVisual : Node3D
{
    /// <summary>
    /// Indexed by chamber 0..8; opened records which grates are already raised, so Refresh lifts
    /// each one only once.
    /// </summary>
    readonly Node3D[] grates=new Node3D[9];
    readonly bool[] opened=new bool[9];
    WorldSession world=null!; Label3D label=null!; Tween? lift;
    public bool IsAnimating { get; private set; }
    /// <summary>
    /// Local Y of the grate: 0 when closed, 3 when fully raised, and values in between during a
    /// lift.
    /// </summary>
    public float GateHeight(int stage)=>grates[stage].Position.Y;

    public void Build(WorldSession session)
    {
        world=session;
        var gold=new StandardMaterial3D{AlbedoColor=new Color(.95f,.72f,.24f),Metallic=.3f,Roughness=.65f};
        for (int chamberIndex=0;chamberIndex<9;chamberIndex++)
        {
            // Chamber 0 uses ChamberX as it is; every later gate is shifted one cell lower in x.
            int chamber=WizardTrial.ChamberX(chamberIndex)-(chamberIndex==0 ? 0 : 1);
            var mount=new Node3D{Position=DungeonGeometry.WorldPosition(new GridPosition(chamber,28))+new Vector3(1.5f,0,0),Rotation=new Vector3(0,Mathf.Pi/2,0)};
            AddChild(mount);
            Iron(mount,new Vector3(-1.37f,1.6f,0),new Vector3(.22f,3.2f,.24f),gold);
            Iron(mount,new Vector3(1.37f,1.6f,0),new Vector3(.22f,3.2f,.24f),gold);
            Iron(mount,new Vector3(0,3.05f,0),new Vector3(2.9f,.28f,.24f),gold);
            grates[chamberIndex]=new Node3D();mount.AddChild(grates[chamberIndex]);
            for (int i=-4;i<=4;i++) Iron(grates[chamberIndex],new Vector3(i*.29f,1.4f,0),new Vector3(.09f,2.8f,.12f),gold);
            foreach (float y in new[]{.35f,1.4f,2.5f}) Iron(grates[chamberIndex],new Vector3(0,y,0),new Vector3(2.6f,.1f,.12f),gold);
            // Earlier stages count as done, and the current one counts only if the session says
            // its gate is open; these start at height 3 with no tween.
            opened[chamberIndex]=chamberIndex<world.TrialStage||chamberIndex==world.TrialStage&&world.TrialGateOpen;
            grates[chamberIndex].Position=opened[chamberIndex] ? Vector3.Up*3 : Vector3.Zero;
            if (chamberIndex==world.TrialStage)
            {
                label=new Label3D{Position=new Vector3(0,2.85f,-.2f),Rotation=new Vector3(0,Mathf.Pi,0),FontSize=24,PixelSize=.0035f,Modulate=new Color(1,.85f,.45f)};
                mount.AddChild(label);
            }
        }
        Refresh();
    }
    public void Refresh()
    {
        int stage=world.TrialStage;
        label.Text=world.TrialGateOpen?$"ENCOUNTER {stage+1}/9":"PRESS E TO OPEN THE GATE";
        // Returns when the gate is shut or this stage is already raised, so a repeated Refresh
        // does not restart the lift.
        if (!world.TrialGateOpen||opened[stage]) return;
        opened[stage]=true; IsAnimating=true;
        lift=CreateTween().SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
        // Raises the grate to 3 over half a second with sine easing.
        lift.TweenProperty(grates[stage],"position:y",3f,.5);
        lift.Finished+=()=>IsAnimating=false;
    }
    /// <summary>
    /// Stops a running lift when the node leaves the tree.
    /// </summary>
    public override void _ExitTree()=>lift?.Kill();
    static void Iron(Node3D parent,Vector3 position,Vector3 size,Material material)=>
        parent.AddChild(new MeshInstance3D{Position=position,Mesh=new BoxMesh{Size=size,Material=material}});
}
