/*
 * Builds one of three ruler figures, a king, a queen or a prince, out of shared primitive meshes
 * hung on named pivot nodes, and animates those pivots each frame. _Ready picks colours and
 * proportions from CharacterId, attaches body, head, beard, mantle, arm and scepter parts, batches
 * the rig, then applies a first pose. Dialogue finds rigs by group and id and starts a gesture on
 * their StoryNpcPoseClock. _Process advances that clock only while the rig is visible and close to
 * the camera, and ApplyPose turns the clock's idle time and gesture amount into pivot rotations.
 */
using Godot;
using System.Collections.Generic;

namespace DungeonsOfDespair;

/// <summary>
/// Proportioned adult humanoids for the three scene-cast rulers. Primitive constructed forms are
/// parented to named rotation pivots; the body is never stretched into a capsule or caricature.
/// </summary>
public partial class RoyalCharacterRig : Node3D
{
    /// <summary>
    /// Ids compared against CharacterId; any other id falls through to the prince branches in
    /// _Ready and ApplyPose.
    /// </summary>
    public const string King = "royal-king", Queen = "royal-queen", Prince = "royal-prince";
    public string CharacterId { get; }
    public StoryNpcPoseClock Clock { get; } = new();
    /// <summary>
    /// Pivots created in _Ready and rotated by ApplyPose; they stay null until _Ready runs, which
    /// ApplyPose checks through body.
    /// </summary>
    Node3D body, head, beard, mantle, magic;
    /// <summary>
    /// One entry per arm, with Side -1 or +1; ApplyPose treats the +1 arm as the escorting arm and
    /// moves it less.
    /// </summary>
    readonly List<(Node3D Shoulder, Node3D Elbow, float Side)> arms = new();
    public RoyalCharacterRig(string id) { CharacterId = id; Name = "RoyalRig"; }
    /// <summary>
    /// Creates an empty named child node at the given offset, so meshes attached to it turn and
    /// scale with it when ApplyPose rotates the pivot.
    /// </summary>
    static Node3D Pivot(Node3D p, string name, Vector3 position)
    {
        var n = new Node3D { Name = name, Position = position }; p.AddChild(n); return n;
    }
    /// <summary>
    /// Rounded solid reused for torso, limbs, hair, eyes and boots; each part gets its shape from
    /// the scale passed to Shape.
    /// </summary>
    static Mesh Form => CreatureMeshLibrary.Loft("royal37-form",
        new[] { new Vector4(-1, .42f, .48f,0), new Vector4(-.55f,.94f,.9f,0), new Vector4(.45f,1,1,0), new Vector4(1,.42f,.48f,0) }, 8);
    /// <summary>
    /// Tapered solid used for crown points, jewels, the nose and the scepter head.
    /// </summary>
    static Mesh Gem => CreatureMeshLibrary.Loft("royal37-gem",
        new[] { new Vector4(-1,0,0,0), new Vector4(-.35f,1,1,0), new Vector4(.4f,.75f,.75f,0), new Vector4(1,0,0,0) }, 6);
    /// <summary>
    /// Attaches a mesh and then sets a fixed -90 degree tilt about X on the new node; the gown,
    /// face, crown band and several gems go through this helper.
    /// </summary>
    static void Vertical(Node3D p, Mesh mesh, Vector3 position, Vector3 scale, Material material)
    {
        var n = (Node3D)CreatureMeshLibrary.Shape(p, mesh, position, scale, material);
        n.RotationDegrees = new Vector3(-90, 0, 0);
    }
    /// <summary>
    /// Emissive blue material for the gems that orbit the scepter tip; it is requested once per gem
    /// in the farewell ring.
    /// </summary>
    static Material Glow()
    {
        var m = (StandardMaterial3D)CreatureMeshLibrary.Surface("royal37-magic", new Color(.34f,.51f,.65f), .4f);
        m.EmissionEnabled = true; m.Emission = new Color(.24f,.39f,.54f); m.EmissionEnergyMultiplier = .6f; return m;
    }
    public override void _Ready()
    {
        AddToGroup("RoyalCharacterVisuals");
        // Exact string matches decide the variant, so a mistyped id renders as the prince.
        bool king = CharacterId == King, queen = CharacterId == Queen;
        var crimson = CreatureMeshLibrary.Surface("royal37-crimson", new Color(.39f,.045f,.09f));
        var wine = CreatureMeshLibrary.Surface("royal37-wine", new Color(.3f,.08f,.15f));
        var navy = CreatureMeshLibrary.Surface("royal37-navy", new Color(.1f,.19f,.31f));
        // Surface returns a base Material, so the cast is needed to set the metallic value.
        var gold = CreatureMeshLibrary.Surface("royal37-gold", new Color(.72f,.5f,.18f), .34f); ((StandardMaterial3D)gold).Metallic = .62f;
        var ivory = CreatureMeshLibrary.Surface("royal37-ivory", new Color(.73f,.69f,.59f));
        var skin = CreatureMeshLibrary.Surface("royal37-skin", new Color(.72f,.51f,.4f));
        var lash = CreatureMeshLibrary.Surface("royal37-lashes", new Color(.045f,.027f,.03f));
        var hair = CreatureMeshLibrary.Surface("royal37-chestnut", new Color(.18f,.075f,.034f));
        var white = CreatureMeshLibrary.Surface("royal37-silver-hair", new Color(.66f,.65f,.6f));
        var hairMaterial = king?white:hair;
        var shut = CreatureMeshLibrary.Surface("royal37-mouth", new Color(.43f,.2f,.19f));
        var iris = CreatureMeshLibrary.Surface("royal37-iris", new Color(.24f,.31f,.22f));
        var shoe = CreatureMeshLibrary.Surface("royal37-boots", new Color(.09f,.06f,.045f));
        var emerald = CreatureMeshLibrary.Surface("royal37-emerald", new Color(.055f,.35f,.24f), .24f);
        // Sleeve colour: crimson for the king, wine for the queen, navy otherwise.
        var outer = king?crimson:queen?wine:navy;

        body = Pivot(this, "UpperBody", Vector3.Zero);
        // Head height drives both the head pivot and the neck segment further down, so changing it
        // keeps the neck attached.
        float headY = king?2.18f:queen?2.05f:1.99f;
        head = Pivot(body, "Face", new Vector3(0,headY,king?-.025f:0));
        beard = Pivot(head, "Beard", new Vector3(0,-.12f,-.11f));
        // Queen and prince share one mantle offset; the king's sits higher and further back.
        mantle = Pivot(body, "Mantle", new Vector3(0,king?1.85f:queen?1.69f:1.69f,king?.29f:queen?.14f:.14f));
        // The king's seat, thighs, shins and shoes hang on the rig root rather than body, so the
        // breathing scale ApplyPose puts on body leaves them still.
        if(king)
        {
            CreatureMeshLibrary.Shape(this, Form, new Vector3(0,1.1f,-.1f), new Vector3(.4f,.12f,.3f), crimson);
            foreach(float side in new[]{-1f,1f})
            {
                CreatureMeshLibrary.Shape(this, Form, new Vector3(side*.22f,1.1f,-.55f), new Vector3(.19f,.12f,.37f), crimson);
                CreatureMeshLibrary.Shape(this, Form, new Vector3(side*.22f,1.02f,-.96f), new Vector3(.14f,.14f,.1f), crimson);
                CreatureMeshLibrary.Segment(this, new Vector3(side*.22f,1.01f,-.96f), new Vector3(side*.22f,.51f,-1.02f), .115f, crimson);
                CreatureMeshLibrary.Shape(this, Form, new Vector3(side*.22f,.49f,-1.13f), new Vector3(.14f,.09f,.2f), shoe);
                CreatureMeshLibrary.Segment(this, new Vector3(side*.3f,1.21f,-.27f), new Vector3(side*.3f,1.21f,-.82f), .014f, gold);
            }
            CreatureMeshLibrary.Shape(body, Form, new Vector3(0,1.58f,.015f), new Vector3(.36f,.44f,.22f), crimson);
            CreatureMeshLibrary.Shape(mantle, Form, new Vector3(0,-.33f,0), new Vector3(.44f,.46f,.045f), wine);
            foreach(float side in new[]{-1f,1f})
            {
                CreatureMeshLibrary.Shape(body, Form, new Vector3(side*.29f,1.83f,.02f), new Vector3(.19f,.12f,.22f), ivory);
                CreatureMeshLibrary.Segment(body, new Vector3(side*.2f,1.81f,-.2f), new Vector3(side*.12f,1.25f,-.2f), .022f, gold);
            }
        }
        else if(queen)
        {
            // The gown is a single loft under body, so it follows the queen's idle bob and sway.
            Vertical(body, CreatureMeshLibrary.Loft("royal37-gown", new[] { new Vector4(.13f,.43f,.29f,0), new Vector4(.23f,.45f,.3f,0),
                new Vector4(.8f,.3f,.22f,0), new Vector4(1.16f,.21f,.155f,0), new Vector4(1.4f,.25f,.17f,0), new Vector4(1.68f,.29f,.16f,0) }, 12), Vector3.Zero, Vector3.One, wine);
            Vertical(body, CreatureMeshLibrary.Loft("royal37-gown-hem", new[] { new Vector4(.14f,.435f,.295f,0), new Vector4(.19f,.45f,.305f,0) }, 12), Vector3.Zero, Vector3.One, gold);
            foreach(float side in new[]{-1f,1f})
            {
                CreatureMeshLibrary.Segment(body, new Vector3(side*.26f,1.6f,-.1f), new Vector3(side*.09f,1.2f,-.17f), .016f, gold);
                CreatureMeshLibrary.Segment(body, new Vector3(side*.09f,1.2f,-.17f), new Vector3(side*.28f,.25f,-.26f), .012f, gold);
                CreatureMeshLibrary.Shape(body, Gem, new Vector3(side*.17f,.7f,-.22f), new Vector3(.022f,.045f,.015f), ivory);
            }
            CreatureMeshLibrary.Shape(mantle, Form, new Vector3(0,-.4f,.08f), new Vector3(.29f,.51f,.04f), crimson);
        }
        else
        {
            // Prince torso, sash, belt, legs and boots all sit under body and move as one with it.
            CreatureMeshLibrary.Shape(body, Form, new Vector3(0,1.43f,0), new Vector3(.29f,.34f,.19f), navy);
            CreatureMeshLibrary.Shape(body, Form, new Vector3(0,1.04f,0), new Vector3(.29f,.16f,.2f), navy);
            CreatureMeshLibrary.Segment(body, new Vector3(-.23f,1.67f,-.17f), new Vector3(.22f,1.06f,-.2f), .048f, wine);
            CreatureMeshLibrary.Shape(body, Form, new Vector3(0,1.08f,-.01f), new Vector3(.3f,.045f,.205f), gold);
            foreach(float side in new[]{-1f,1f})
            {
                CreatureMeshLibrary.Segment(body, new Vector3(side*.15f,1.03f,0), new Vector3(side*.17f,.32f,0), .1f, navy);
                Vertical(body, Form, new Vector3(side*.17f,.25f,0), new Vector3(.11f,.1f,.19f), shoe);
                CreatureMeshLibrary.Shape(body, Form, new Vector3(side*.17f,.085f,-.075f), new Vector3(.12f,.08f,.21f), shoe);
            }
            CreatureMeshLibrary.Shape(mantle, Form, new Vector3(0,-.27f,.06f), new Vector3(.3f,.38f,.045f), wine);
        }
        // The queen's shoe tips are added apart from the gown branch and peek out below its hem.
        if(queen)
        {
            foreach(float side in new[] { -1f, 1f })
            {
                CreatureMeshLibrary.Shape(body, Form, new Vector3(side*.16f, .08f, -.04f), new Vector3(.095f,.075f,.16f), shoe);
            }
        }
        // Neck spans from 0.36 to 0.16 below headY, e.g. 1.82 to 2.02 for the king.
        CreatureMeshLibrary.Segment(body, new Vector3(0,headY-.36f,0), new Vector3(0,headY-.16f,0), .075f, skin);
        Vertical(head, CreatureMeshLibrary.Loft("royal37-face", new[] { new Vector4(-.2f,.07f,.065f,0), new Vector4(-.13f,.12f,.1f,0),
            new Vector4(-.015f,.155f,.135f,0), new Vector4(.13f,.14f,.13f,0), new Vector4(.21f,.09f,.08f,0) }, 10), Vector3.Zero, Vector3.One, skin);
        CreatureMeshLibrary.Shape(head, Form, new Vector3(0,.11f,.055f), new Vector3(.175f,.14f,.14f), hairMaterial);
        foreach(float side in new[]{-1f,1f})
        {
            // Side hair hangs longer for the queen, 0.17 against 0.1.
            CreatureMeshLibrary.Shape(head, Form, new Vector3(side*.16f,.015f,.04f), new Vector3(.045f,queen?.17f:.1f,.1f), hairMaterial);
            // Each eye is stacked lashes, white, then iris, every layer a little further toward
            // negative z so the front ones stay visible.
            CreatureMeshLibrary.Shape(head, Form, new Vector3(side*.064f,.027f,-.127f), new Vector3(.044f,.025f,.012f), lash);
            CreatureMeshLibrary.Shape(head, Form, new Vector3(side*.064f,.025f,-.139f), new Vector3(.033f,.017f,.007f), ivory);
            CreatureMeshLibrary.Shape(head, Form, new Vector3(side*.061f,.025f,-.147f), new Vector3(.012f,.014f,.006f), iris);
            CreatureMeshLibrary.Segment(head, new Vector3(side*.035f,.073f,-.125f), new Vector3(side*.1f,.07f,-.12f), .008f, hairMaterial);
            if(king)
            {
                CreatureMeshLibrary.Segment(head, new Vector3(side*.055f,-.014f,-.137f), new Vector3(side*.11f,-.024f,-.126f), .005f, shut);
                // Beard parts sit under the beard pivot so ApplyPose can sway them apart from the
                // head.
                CreatureMeshLibrary.Shape(beard, Form, new Vector3(side*.065f,-.065f,.02f), new Vector3(.07f,.11f,.06f), white);
            }
            if(queen)
            {
                CreatureMeshLibrary.Shape(head, Gem, new Vector3(side*.18f,-.07f,-.005f), new Vector3(.018f,.04f,.015f), gold);
                CreatureMeshLibrary.Shape(head, Form, new Vector3(side*.11f,.04f,.17f), new Vector3(.075f,.12f,.08f), hairMaterial);
            }
        }
        CreatureMeshLibrary.Shape(head, Gem, new Vector3(0,-.025f,-.147f), new Vector3(.03f,.05f,.043f), skin);
        CreatureMeshLibrary.Segment(head, new Vector3(-.042f,-.102f,-.102f), new Vector3(.042f,-.102f,-.102f), .008f, shut);
        if(king)
        {
            CreatureMeshLibrary.Shape(beard, Form, new Vector3(0,-.16f,.025f), new Vector3(.12f,.2f,.07f), white);
        }
        else
        {
            // Fringe leans to the opposite side for queen and prince: x -0.07 with a -0.25 rad
            // roll against x 0.065 with 0.19 rad.
            var fringe = CreatureMeshLibrary.Shape(head, Form, new Vector3(queen?-.07f:.065f,.16f,-.075f), new Vector3(.12f,.055f,.1f), hairMaterial);
            fringe.Rotation = new Vector3(0,0,queen?-.25f:.19f);
        }
        if(king||queen)
        {
            Vertical(head, CreatureMeshLibrary.Loft("royal37-crown-band", new[] { new Vector4(.18f,.181f,.145f,0), new Vector4(.24f,.18f,.145f,0) }, 12), Vector3.Zero, Vector3.One, gold);
            // The king gets 7 points spaced evenly round the band; the queen gets 5 at
            // Pi+(i-2)*0.42 rad, i.e. Pi-0.84 to Pi+0.84. At i=2, sin(Pi)=0 and cos(Pi)=-1 give
            // x=0, z=-0.14, so her tiara arcs over the face side.
            int count = king?7:5;
            for(int i=0;i<count;i++)
            {
                float angle = king?i*Mathf.Tau/7f:Mathf.Pi+(i-2)*.42f;
                float x = Mathf.Sin(angle)*.174f, z = Mathf.Cos(angle)*.14f;
                Vertical(head, Gem, new Vector3(x,.25f,z), new Vector3(.032f,.027f,king?.13f:.07f), gold);
                // Emeralds sit on even points only: 4 on the king's crown, 3 on the queen's.
                // Scaling z by 1.04 pushes each one slightly outward.
                if(i%2==0)
                {
                    CreatureMeshLibrary.Shape(head, Gem, new Vector3(x,.23f,z*1.04f), new Vector3(.02f,.027f,.012f), emerald, "");
                }
            }
        }
        // Brooch height follows each variant's chest; the emerald sits 0.024 further forward so it
        // lies on top of the gold.
        CreatureMeshLibrary.Shape(body, Gem, new Vector3(0, king?1.73f:queen?1.57f:1.55f,-.22f), new Vector3(.05f,.075f,.02f), gold);
        CreatureMeshLibrary.Shape(body, Gem, new Vector3(0, king?1.73f:queen?1.57f:1.55f,-.244f), new Vector3(.025f,.045f,.012f), emerald);
        foreach(float side in new[]{-1f,1f})
        {
            // King shoulders are wider (0.34) and higher (1.8) than the others (0.29, 1.65).
            var shoulder = Pivot(body, "Shoulder", new Vector3(side*(king?.34f:.29f),king?1.8f:1.65f,0));
            Vector3 bendLength = new(side*.045f,king?-.36f:-.31f,king?-.06f:0);
            CreatureMeshLibrary.Segment(shoulder, Vector3.Zero, bendLength, queen?.075f:.095f, outer, "");
            // The elbow pivot is placed at the end of the upper-arm segment, so rotating it bends
            // the forearm about the joint.
            var elbow = Pivot(shoulder,"Elbow",bendLength);
            Vector3 handLength = king?new Vector3(0,-.12f,-.27f):new Vector3(0,-.28f,-.02f);
            // The queen's forearm is bare skin; the others keep the sleeve colour.
            CreatureMeshLibrary.Segment(elbow, Vector3.Zero, handLength, queen?.05f:.065f, queen?skin:outer, "");
            var hand = Pivot(elbow,"Hand",handLength);
            CreatureMeshLibrary.Shape(hand, Form, Vector3.Zero, new Vector3(.055f,.075f,.035f), skin);
            for(int finger=0;finger<4;finger++)
            {
                // (finger-1.5)*0.022 gives x offsets -0.033, -0.011, 0.011 and 0.033, centring
                // four fingers on the hand.
                CreatureMeshLibrary.Segment(hand, new Vector3((finger-1.5f)*.022f,-.04f,-.005f), new Vector3((finger-1.5f)*.022f,-.115f,-.018f), .009f, skin);
            }
            // The thumb uses -side so it always points toward the body's centre line.
            CreatureMeshLibrary.Segment(hand, new Vector3(-side*.04f,.02f,0), new Vector3(-side*.075f,-.035f,-.01f), .014f, skin);
            // Cuff sits 72% of the way along the forearm, under the elbow pivot so it bends with
            // it.
            CreatureMeshLibrary.Shape(elbow, Form, handLength*.72f, new Vector3(.068f,.055f,.065f), gold);
            arms.Add((shoulder,elbow,side));
            // Only the king's right hand (side +1) gets the scepter, and with it the farewell
            // ring.
            if(king&&side>0)
            {
                var scepter = Pivot(hand, "Scepter", new Vector3(.03f,0,-.04f));
                CreatureMeshLibrary.Segment(scepter, new Vector3(0,-.23f,0), new Vector3(0,.69f,0), .027f, gold);
                Vertical(scepter, Gem, new Vector3(0,.72f,0), new Vector3(.075f,.07f,.12f), emerald);
                foreach(float tilt in new[]{-1f,1f})
                {
                    CreatureMeshLibrary.Segment(scepter, new Vector3(0,.57f,0), new Vector3(tilt*.085f,.74f,0), .014f, gold);
                }
                // Five glow gems spaced 72 degrees apart at radius 0.12 around the scepter tip;
                // ApplyPose spins and scales this pivot.
                magic = Pivot(scepter, "FarewellMagic", new Vector3(0,.72f,0));
                for(int i=0;i<5;i++)
                {
                    float angle=i*Mathf.Tau/5f;
                    Vertical(magic, Gem,
                        new Vector3(Mathf.Cos(angle)*.12f,0,Mathf.Sin(angle)*.12f),
                        new Vector3(.018f,.018f,.065f), Glow());
                }
            }
        }
        if(!king)
        {
            // ApplyPose reads magic on every rig, so queen and prince get an empty pivot; it stays
            // hidden because visibility also needs king.
            magic=Pivot(body,"UnusedMagic",Vector3.Zero);
        }
        // Runs only after every shape is attached; the first ApplyPose then poses the rig before
        // its first frame.
        CreatureMeshLibrary.BatchStatic(this);
        ApplyPose();
    }
    /// <summary>
    /// Starts a gesture on every rig in the group with the given id: Officiate when departing,
    /// otherwise Teach for the queen and Guide for anyone else.
    /// </summary>
    public static void Dialogue(SceneTree tree, string id, bool departing=false)
    {
        foreach(Node node in tree.GetNodesInGroup("RoyalCharacterVisuals"))
        {
            if(node is RoyalCharacterRig rig && rig.CharacterId==id)
            {
                rig.Clock.Play(departing ? StoryGesture.Officiate : id==Queen?StoryGesture.Teach:StoryGesture.Guide);
            }
        }
    }
    public override void _Process(double delta)
    {
        var camera = GetViewport().GetCamera3D();
        // 484 is 22 squared, so the rig counts as nearby within 22 units of the active camera;
        // with no camera it is always nearby if visible.
        Step(delta, IsVisibleInTree() && (camera is null||GlobalPosition.DistanceSquaredTo(camera.GlobalPosition)<484));
    }
    public void Step(double delta, bool nearby)
    {
        // Active is read before advancing, so when a gesture ends out of range the pose is still
        // applied once more.
        bool was = Clock.Active;
        Clock.Advance(delta, nearby);
        if(nearby||was) ApplyPose();
    }
    public void ApplyPose()
    {
        // Guards calls made before _Ready has built the pivots.
        if(body==null) return;
        bool king = CharacterId==King, queen = CharacterId==Queen;
        float t=(float)Clock.IdleTime, a=Clock.Amount;
        // The king keeps body still; the others bob 0.006 on a 1.6 rad/s sine that also drives the
        // breathing scale below.
        body.Position = king ? Vector3.Zero : new Vector3(0,Mathf.Sin(t*1.6f)*.006f,0);
        body.Scale = new Vector3(1,1+Mathf.Sin(t*1.6f)*.003f,1);
        body.Rotation = new Vector3(0,0,king?0:Mathf.Sin(t*.7f)*.006f);
        // Gesture amount a nods the head forward, more for the queen (0.1 rad per unit) than the
        // others (0.065); only the prince also turns and tilts with it.
        head.Rotation = new Vector3(-a*(queen?.1f:.065f),Mathf.Sin(t*.65f)*.025f+(CharacterId==Prince?a*.09f:0),CharacterId==Prince?a*.06f:0);
        beard.Rotation=new Vector3(Mathf.Sin(t*1.3f)*.018f,0,0);
        mantle.Rotation=new Vector3(king?0:Mathf.Sin(t*.8f)*.012f,0,0);
        foreach(var arm in arms)
        {
            bool escort = arm.Side>0;
            // The non-escort arm lifts four times as much per unit of a (0.24 against 0.06). At
            // a=0 each shoulder rolls outward by 0.025 rad.
            arm.Shoulder.Rotation = new Vector3(a*(escort?.06f:.24f),0,-arm.Side*(.025f+a*.06f));
            // Resting elbow bend is 0 for the king, 0.5 rad for the queen and 0.2 rad for the
            // prince, plus a times 0.06 or 0.4.
            arm.Elbow.Rotation=new Vector3((king?0:queen?.5f:.2f)+a*(escort?.06f:.4f),0,0);
        }
        // The ring shows only on the king while an Initiation gesture is active; it grows from
        // 0.85 scale at a=0 to 1.15 at a=1.
        magic.Visible = king && Clock.Active && Clock.Gesture==StoryGesture.Initiation;
        magic.Rotation=new Vector3(0, t*.65f, 0);
        magic.Scale=Vector3.One*(.85f+a*.3f);
    }
}
