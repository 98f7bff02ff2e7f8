/*
 * Builds procedural creature models as Godot node trees chosen by a species string, then drives
 * their transforms from an animation clock. _Ready creates the root Body pivot, hands off to a
 * species builder, stores the head's rest position, batches static meshes and caches geometry for
 * some species before the first pose. Builders fill the shared fields (head, jaw, tail, limb
 * lists, serpent point arrays, lich panels and cast glow), and ApplyAbyssalPose reads them back
 * each pose. Attack, hit, death, idle time, move progress and casting all come from Clock, so the
 * pose depends only on the clock state and the rest values captured at build time.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace DungeonsOfDespair
{
    public partial class CreatureRig : Node3D
    {
        /// <summary>
        /// Only the dread lich builder creates this node, so it stays null for every other species
        /// and the pose code checks it before touching it.
        /// </summary>
        private Node3D? lichCastGlow;
        private Node3D body;
        private Node3D head;
        private Node3D jaw;
        private Node3D tail;
        /// <summary>
        /// Captured once in _Ready after the builder places head; the pose adds offsets to this
        /// value rather than to head.Position, so offsets never accumulate across frames.
        /// </summary>
        private Vector3 headRest;
        private Node3D archonCast;
        private Node3D acidSpittle;

        public string Species { get; }
        public CreatureAnimationClock Clock { get; }

        /// <summary>
        /// One coil pivot per gap between consecutive serpentRest points, so once the serpent is
        /// built this holds exactly one fewer entry than serpentRest.
        /// </summary>
        private readonly List<Node3D> serpentLinks = new List<Node3D>();
        private readonly List<Node3D> lichRags = new List<Node3D>();
        /// <summary>
        /// Empty by default so the serpent loops in the pose run zero times for species that never
        /// fill these arrays.
        /// </summary>
        private Vector3[] serpentRest = Array.Empty<Vector3>();
        /// <summary>
        /// Scratch buffer the same length as serpentRest, fully rewritten on every pose call before
        /// the coils read it.
        /// </summary>
        private Vector3[] serpentPose = Array.Empty<Vector3>();
        /// <summary>
        /// Each entry keeps the upper pivot, the joint pivot, the side sign (-1 or 1) that the pose
        /// uses to offset gait phase, and the limb index.
        /// </summary>
        private readonly List<(Node3D hip, Node3D knee, float side, int index)> legs = new List<(Node3D hip, Node3D knee, float side, int index)>();
        private readonly List<(Node3D hip, Node3D knee, float side, int index)> arms = new List<(Node3D hip, Node3D knee, float side, int index)>();
        private readonly List<Node3D> ears = new List<Node3D>();
        private readonly List<Node3D> whiskers = new List<Node3D>();
        private readonly List<Node3D> shadowTrails = new List<Node3D>();
        private readonly List<Node3D> archonOrnaments = new List<Node3D>();
        private readonly List<GeometryInstance3D> finalGeometry = new List<GeometryInstance3D>();
        private readonly List<Node3D> foldedWings = new List<Node3D>();
        private readonly List<Node3D> tailLinks = new List<Node3D>();
        private readonly List<Node3D> cloakStrips = new List<Node3D>();
        private readonly List<Node3D> fungalCaps = new List<Node3D>();
        private readonly List<GeometryInstance3D> wraithGeometry = new List<GeometryInstance3D>();
        private readonly List<Node3D> finalOrdinaryParts = new List<Node3D>();

        /// <summary>
        /// The clock is keyed by the same species string, and the fixed node name makes the rig
        /// findable under its parent.
        /// </summary>
        public CreatureRig(string species)
        {
            Species = species;
            Clock = new CreatureAnimationClock(species);
            Name = "VisualRig";
        }

        /// <summary>
        /// The node is parented before it is returned, so the given position is in the parent's
        /// local space and any shapes added under it move with it.
        /// </summary>
        private static Node3D Pivot(Node3D parent, string name, Vector3 position)
        {
            Node3D pivot = new Node3D { Name = name, Position = position };
            parent.AddChild(pivot);
            return pivot;
        }

        /// <summary>
        /// Positions are built in model space and converted to local offsets: the joint sits at
        /// knee minus hip inside the upper pivot, and the lower segment runs foot minus knee from
        /// there, so rotating hip carries the whole limb and rotating the joint bends only the
        /// lower part.
        /// </summary>
        private void Limb(Node3D parent, Vector3 hip, Vector3 knee, Vector3 foot, float radius, Material hide, float side, int index, bool arm = false)
        {
            Node3D upper = Pivot(parent, (arm ? "Arm" : "Leg") + index + "_" + side, hip);
            CreatureMeshLibrary.Segment(upper, Vector3.Zero, knee - hip, radius, hide);
            Node3D joint = Pivot(upper, "Joint", knee - hip);
            CreatureMeshLibrary.Segment(joint, Vector3.Zero, foot - knee, radius * .72f, hide);
            // The lower segment is 0.72 of the upper radius and the round cap at the joint is 1.08
            // of it, so for radius 0.1 they are 0.072 and 0.108.
            CreatureMeshLibrary.Shape(joint, CreatureMeshLibrary.Round, Vector3.Zero, Vector3.One * radius * 1.08f, hide);
            (arm ? arms : legs).Add((upper, joint, side, index));
        }

        /// <summary>
        /// Body must exist before dispatch because every builder attaches to it.
        /// </summary>
        public override void _Ready()
        {
            body = Pivot(this, "Body", Vector3.Zero);
            // Unmatched species strings fall through to BuildHeavy rather than failing.
            if (Species == "giant_rat") Rat();
            else if (Species == "goblin") Goblin();
            else if (Species == "cave_spider") Spider();
            else if (Species is "undead_brute" or "acid_lizardman" or "ancient_dragon") BuildForgotten();
            else if (Species is "phase_wraith" or "plague_revenant" or "fungal_colossus") BuildForsaken();
            else if (Species is "abyssal_serpent" or "infernal_sentinel" or "dread_lich") BuildAbyssal();
            else if (Species is "abyssal_behemoth" or "rotting_colossus" or "infernal_drake") BuildLowerAbyss();
            else if (Species is "shadow_wraith" or "abyssal_guardian" or "void_archon") BuildFinalDepths();
            else if (Species is "skeleton_warrior" or "slime_crawler" or "crypt_wraith") BuildOrdinary();
            else BuildHeavy();
            // Reads head unconditionally, so every builder has to assign head before returning.
            headRest = head.Position;
            CreatureMeshLibrary.BatchStatic(body);
            // These caches run after BatchStatic has processed the body, so they walk the tree as
            // it stands after batching.
            if (Species is "slime_crawler" or "crypt_wraith") CacheFinalGeometry(body);
            if (Species is "shadow_wraith" or "void_archon") CacheFinalGeometry(body);
            if (Species == "phase_wraith") CacheWraithGeometry(body);
            ApplyPose();
        }

        private void BuildAbyssal()
        {
            // Anything not matched here builds the lich; _Ready only routes the three abyssal
            // species here, so in practice that is dread_lich.
            if (Species == "abyssal_serpent") AbyssalSerpent();
            else if (Species == "infernal_sentinel") InfernalSentinel();
            else DreadLich();
            // Gives tail a bare pivot at the body origin with no meshes, so the field holds a node
            // for all three abyssal species.
            tail = Pivot(body, "UnusedTail", Vector3.Zero);
        }

        private void AbyssalSerpent()
        {
            Material hide = CreatureMeshLibrary.Surface("serpent-hide", new Color(.105f, .075f, .15f)),
            belly = CreatureMeshLibrary.Surface("serpent-belly", new Color(.3f, .25f, .34f)),
            scute = CreatureMeshLibrary.Surface("serpent-scutes", new Color(.19f, .13f, .24f)),
            fang = CreatureMeshLibrary.Surface("serpent-fangs", new Color(.63f, .59f, .46f));
            Material eye = Glow("serpent-eyes", new Color(.43f, .48f, .25f));
            Material mouth = CreatureMeshLibrary.Surface("serpent-mouth", new Color(.03f, .018f, .035f));
            // Twelve centre points rising from near the ground (y 0.1) to the top of the neck (y
            // 1.62); the pose moves copies of these, never the originals.
            serpentRest = new[]{new Vector3(.55f,.1f,.62f), new Vector3(.75f,.13f,.34f), new Vector3(.71f,.18f,-.03f),
                new Vector3(.43f,.23f,-.15f), new Vector3(.05f,.25f,-.1f), new Vector3(-.37f,.29f,.09f), new Vector3(-.61f,.36f,.42f),
                new Vector3(-.44f,.51f,.64f), new Vector3(-.15f,.78f,.54f), new Vector3(0,1.11f,.29f), new Vector3(0,1.43f,.03f), new Vector3(0,1.62f,-.24f)};
            serpentPose = new Vector3[serpentRest.Length];
            // Stops one short of the last point because each coil spans a pair of points, giving
            // 11 coils for 12 points.
            for (int i=0;i<serpentRest.Length-1;i++)
            {
                // Radius by index: coil 0 is 0.055 and coil 1 is 0.1, coils 2 to 6 are 0.2, and
                // coils 7 to 10 narrow to 0.18.
                float r = i==0?.055f:i==1?.1f:i>=7?.18f:.2f;
                Node3D coil = Pivot(body, "CoilSegment"+i, Vector3.Zero);
                serpentLinks.Add(coil);
                // Shapes are placed at the coil's origin with a nominal depth; the pose later
                // positions, aims and stretches each coil between its two points.
                CreatureMeshLibrary.Shape(coil, ForgottenFlesh, Vector3.Zero, new Vector3(r,r,.5f), hide);
                CreatureMeshLibrary.Shape(coil, ForgottenFlesh, new Vector3(0,-r*.76f,0), new Vector3(r*.76f,r*.26f,.47f), belly);
                // Scutes go on even coils only, which is coils 0, 2, 4, 6, 8 and 10.
                if (i%2==0) CreatureMeshLibrary.Shape(coil, Plate, new Vector3(0,r*.9f,0), new Vector3(r*.52f,.025f,.28f), scute);
            }
            // Placed next to the last rest point (0, 1.62, -0.24) so the head sits at the top of
            // the neck.
            head = Pivot(body, "SnakeHead", new Vector3(0,1.66f,-.29f));
            CreatureMeshLibrary.Shape(head, CreatureMeshLibrary.Loft("serpent-head", new Vector4[]{new Vector4(-.43f,.13f,.075f,-.025f),new Vector4(-.22f,.27f,.14f,.025f),new Vector4(.04f,.28f,.22f,.04f),new Vector4(.22f,.12f,.14f,0)},10), Vector3.Zero, Vector3.One, hide);
            CreatureMeshLibrary.Shape(head, ForgottenFlesh, new Vector3(0,-.075f,-.23f), new Vector3(.23f,.035f,.2f), mouth);
            jaw = Pivot(head, "Jaw", new Vector3(0,-.1f,-.01f));
            CreatureMeshLibrary.Shape(jaw, ForgottenFlesh, new Vector3(0,-.025f,-.22f), new Vector3(.21f,.065f,.25f), belly);
            foreach (float side in new float[]{-1,1})
            {
                CreatureMeshLibrary.Shape(head, ForgottenFlesh, new Vector3(side*.215f,.08f,-.14f), new Vector3(.046f,.035f,.035f), eye);
                CreatureMeshLibrary.Shape(head, Plate, new Vector3(side*.17f,.14f,-.1f), new Vector3(.12f,.04f,.1f), scute);
                Node3D tooth = CreatureMeshLibrary.Shape(head, ForgottenFang, new Vector3(side*.15f,-.13f,-.3f), new Vector3(.04f,.04f,.12f), fang);
                // Rotates each fang so the local +Z axis of its shape points up.
                tooth.Quaternion = new Quaternion(Vector3.Back, Vector3.Up);
            }
        }

        private void InfernalSentinel()
        {
            // The material is cast to StandardMaterial3D so Metallic can be set; a material of any
            // other type would make the cast throw.
            var iron = (StandardMaterial3D)CreatureMeshLibrary.Surface("sentinel-iron", new Color(.13f,.14f,.16f), .7f); iron.Metallic = .52f;
            Material trim = CreatureMeshLibrary.Surface("sentinel-trim", new Color(.27f,.23f,.2f));
            Material joint = CreatureMeshLibrary.Surface("sentinel-joints", new Color(.05f,.04f,.035f));
            Material ember = Glow("sentinel-embers", new Color(.58f,.15f,.035f));
            CreatureMeshLibrary.Shape(body, Plate, new Vector3(0,1.43f,.02f), new Vector3(.46f,.58f,.32f), iron);
            CreatureMeshLibrary.Shape(body, Plate, new Vector3(0,1.13f,-.23f), new Vector3(.37f,.19f,.12f), trim);
            CreatureMeshLibrary.Shape(body, CreatureMeshLibrary.Box, new Vector3(0,.98f,.02f), new Vector3(.72f,.1f,.54f), joint);
            head = Pivot(body, "IronHelm", new Vector3(0,2.21f,-.005f));
            CreatureMeshLibrary.Shape(head, Plate, Vector3.Zero, new Vector3(.28f,.32f,.27f), iron);
            CreatureMeshLibrary.Shape(head, CreatureMeshLibrary.Box, new Vector3(0,.025f,-.266f), new Vector3(.4f,.075f,.022f), joint);
            CreatureMeshLibrary.Shape(head, Plate, new Vector3(0,-.1f,-.24f), new Vector3(.11f,.18f,.07f), trim);
            // A bare pivot so jaw is non-null for the pose; the pose's jaw factor is zero for
            // species other than serpent and lich, so it never moves.
            jaw = Pivot(head, "UnusedJaw", Vector3.Zero);
            // The side sign mirrors each x coordinate, building left and right halves from the
            // same numbers.
            foreach (float side in new float[]{-1,1})
            {
                CreatureMeshLibrary.Shape(head, CreatureMeshLibrary.Box, new Vector3(side*.1f,.03f,-.282f), new Vector3(.095f,.023f,.014f), ember);
                CreatureMeshLibrary.Shape(body, Plate, new Vector3(side*.52f,1.86f,.02f), new Vector3(.27f,.25f,.32f), iron);
                CreatureMeshLibrary.Shape(body, Plate, new Vector3(side*.52f,1.91f,-.23f), new Vector3(.22f,.12f,.06f), trim);
                Node3D leg = HeavyLimb(new Vector3(side*.25f,.97f,.03f), new Vector3(side*.29f,.53f,.025f), new Vector3(side*.3f,.14f,-.07f), .19f, Plate, iron, side, false);
                CreatureMeshLibrary.Shape(leg, Plate, new Vector3(0,0,-.07f), new Vector3(.23f,.15f,.32f), iron);
                Node3D arm = HeavyLimb(new Vector3(side*.5f,1.78f,.02f), new Vector3(side*.64f,1.35f,-.01f), new Vector3(side*.66f,.99f,-.04f), .155f, Plate, iron, side, true);
                CreatureMeshLibrary.Shape(arm, Plate, Vector3.Zero, new Vector3(.16f,.17f,.14f), trim);
                // Only the right side (side > 0) gets a fixed backward tilt plus an extra shaft
                // and crossed plates near its top.
                if (side>0)
                {
                    arm.Rotation = new Vector3(-.35f,0,0);
                    CreatureMeshLibrary.Segment(arm,new Vector3(0,-.12f,0),new Vector3(0,.67f,0),.045f,joint);
                    CreatureMeshLibrary.Shape(arm, Boulder, new Vector3(0,.64f,0), new Vector3(.17f,.22f,.17f), iron);
                    CreatureMeshLibrary.Shape(arm, CreatureMeshLibrary.Box, new Vector3(0,.64f,0), new Vector3(.49f,.2f,.065f), trim);
                    CreatureMeshLibrary.Shape(arm, CreatureMeshLibrary.Box, new Vector3(0,.64f,0), new Vector3(.065f,.2f,.49f), trim);
                }
            }
            CreatureMeshLibrary.Segment(body,new Vector3(-.23f,1.8f,-.27f),new Vector3(-.1f,1.58f,-.3f),.009f,ember);
            CreatureMeshLibrary.Segment(body,new Vector3(-.1f,1.58f,-.3f),new Vector3(-.18f,1.4f,-.3f),.007f,ember);
            // Three plates at x = -0.22, 0 and 0.22.
            for (int i=0;i<3;i++) CreatureMeshLibrary.Shape(body, Plate, new Vector3((i-1)*.22f,.84f,-.24f), new Vector3(.12f,.23f,.055f), iron);
        }

        private void DreadLich()
        {
            Material robe = CreatureMeshLibrary.Surface("lich-robes", new Color(.14f,.09f,.2f)),
            lining = CreatureMeshLibrary.Surface("lich-lining", new Color(.27f,.19f,.3f)),
            bone = CreatureMeshLibrary.Surface("lich-bone", new Color(.58f,.56f,.44f)),
            socket = CreatureMeshLibrary.Surface("lich-sockets", new Color(.035f,.025f,.045f)),
            ornament = CreatureMeshLibrary.Surface("lich-ornaments", new Color(.36f,.3f,.19f)),
            metal = CreatureMeshLibrary.Surface("lich-staff", new Color(.18f,.12f,.085f));
            Material magic = Glow("lich-magic", new Color(.26f,.42f,.63f));
            CreatureMeshLibrary.Shape(body, ForgottenFlesh, new Vector3(0,1.36f,.035f), new Vector3(.27f,.54f,.22f), robe);
            Mesh panels = CreatureMeshLibrary.Loft("lich-robe", new Vector4[]{new Vector4(-1,.9f,.9f,0),new Vector4(-.8f,1,1,0),new Vector4(.35f,.65f,.7f,0),new Vector4(1,.48f,.58f,0)},10);
            LongPiece(body, panels, new Vector3(0,.17f,.04f), new Vector3(0,1.2f,.04f), .36f,.28f, robe);
            // Four panels at x = -0.21, -0.07, 0.07 and 0.21; odd-numbered panels hang 0.04 lower
            // (-0.38 instead of -0.34) to break the hem line.
            for (int i=0;i<4;i++)
            {
                // Each panel gets its own pivot and is recorded in lichRags so the pose can sway
                // them independently.
                Node3D rag = Pivot(body,"RobePanel",new Vector3((i-1.5f)*.14f,.93f,-.19f)); lichRags.Add(rag);
                CreatureMeshLibrary.Shape(rag, Plate, new Vector3(0,-.34f-i%2*.04f,0), new Vector3(.075f,.4f,.035f), lining);
            }
            head = Pivot(body,"CrownedSkull",new Vector3(0,2.06f,-.045f));
            CreatureMeshLibrary.Shape(head, ForgottenFlesh, new Vector3(0,.02f,.06f), new Vector3(.25f,.32f,.22f), robe);
            CreatureMeshLibrary.Shape(head, ForgottenFlesh, new Vector3(0,0,-.09f), new Vector3(.2f,.25f,.18f), bone);
            jaw = Pivot(head,"Jaw",new Vector3(0,-.18f,-.09f));
            CreatureMeshLibrary.Shape(jaw, ForgottenFlesh, Vector3.Zero, new Vector3(.15f,.085f,.13f), bone);
            Teeth(jaw,bone,.045f,-.115f,5,.035f);
            CreatureMeshLibrary.Shape(head, ForgottenFlesh, new Vector3(0,-.06f,-.264f), new Vector3(.026f,.045f,.017f), socket);
            foreach (float side in new float[]{-1,1})
            {
                CreatureMeshLibrary.Shape(head, ForgottenFlesh, new Vector3(side*.088f,.045f,-.246f), new Vector3(.065f,.06f,.025f), socket);
                // The glowing pupil sits 0.022 further forward than its socket so it shows in
                // front of the dark shape.
                CreatureMeshLibrary.Shape(head, ForgottenFlesh, new Vector3(side*.088f,.045f,-.268f), new Vector3(.028f,.026f,.014f), magic);
                LongPiece(head,ForgottenFang,new Vector3(side*.21f,.4f,.04f),new Vector3(side*.16f,.16f,.03f),.045f,.045f,ornament);
                CreatureMeshLibrary.Shape(body, Plate, new Vector3(side*.25f,1.74f,-.02f), new Vector3(.15f,.15f,.22f), lining);
                Node3D arm = HeavyLimb(new Vector3(side*.29f,1.7f,.01f),new Vector3(side*.42f,1.34f,-.02f),new Vector3(side*.46f,1.03f,-.12f),.085f,ForgottenFlesh,robe,side,true);
                CreatureMeshLibrary.Shape(arm,ForgottenFlesh,Vector3.Zero,new Vector3(.09f,.1f,.06f),bone);
                for (int i=0;i<3;i++) CreatureMeshLibrary.Segment(arm,new Vector3((i-1)*.045f,0,-.035f),new Vector3((i-1)*.048f,-.09f,-.09f),.012f,bone);
                // The staff is built only on the right arm, and the cast glow pivot is attached to
                // that arm so it follows the arm's swing.
                if (side>0)
                {
                    CreatureMeshLibrary.Segment(arm,new Vector3(.03f,-.84f,.02f),new Vector3(0,.17f,0),.042f,metal);
                    CreatureMeshLibrary.Segment(arm,new Vector3(0,.17f,0),new Vector3(.065f,.78f,.025f),.042f,metal);
                    CreatureMeshLibrary.Segment(arm,new Vector3(.065f,.78f,.025f),new Vector3(0,1.09f,0),.035f,metal);
                    foreach (float branch in new float[]{-1,1}) CreatureMeshLibrary.Segment(arm,new Vector3(.04f,.75f,0),new Vector3(branch*.13f,1.07f,0),.025f,metal);
                    CreatureMeshLibrary.Shape(arm,Plate,new Vector3(0,.99f,0),new Vector3(.12f,.15f,.11f),ornament);
                    CreatureMeshLibrary.Shape(arm,ForgottenFlesh,new Vector3(0,1.04f,-.065f),Vector3.One*.07f,magic);
                    lichCastGlow = Pivot(arm,"AuthorizedCast",new Vector3(0,1.04f,-.14f));
                    CreatureMeshLibrary.Shape(lichCastGlow,ForgottenFlesh,Vector3.Zero,Vector3.One*.11f,magic);
                    // Hidden at build time; only the pose makes it visible, while casting.
                    lichCastGlow.Visible=false;
                }
            }
            CreatureMeshLibrary.Segment(body,new Vector3(-.18f,1.73f,-.19f),new Vector3(0,1.47f,-.23f),.023f,ornament);
            CreatureMeshLibrary.Segment(body,new Vector3(0,1.47f,-.23f),new Vector3(.18f,1.73f,-.19f),.023f,ornament);
            CreatureMeshLibrary.Shape(body,Plate,new Vector3(0,1.45f,-.24f),new Vector3(.07f,.1f,.025f),magic);
        }

        /// <summary>
        /// Expects head, jaw and the lists to be filled by one of the abyssal builders; lists and
        /// arrays a species did not fill are simply skipped.
        /// </summary>
        private void ApplyAbyssalPose()
        {
            bool serpent = Species=="abyssal_serpent"; bool lich = Species=="dread_lich";
            // alive = 1 - death scales every idle and gait term, so breathing and sway fade to
            // nothing as death reaches 1.
            float idle=(float)Clock.IdleTime,attack=Clock.Attack,hit=Clock.Hit,death=Clock.Death,alive=1-death;
            // move is 1 only while MoveProgress is below 1, and phase maps progress 0 to 1 onto
            // one full gait cycle; for the lich while casting, attack drives cast and swing is
            // zero, otherwise attack drives swing.
            float move=Clock.MoveProgress<1?1:0,phase=Clock.MoveProgress*Mathf.Tau,cast = lich&&Clock.Casting?attack:0,swing=lich&&Clock.Casting?0:attack;
            // Only the lich bobs vertically; attack pulls the body back (0.035 for the serpent,
            // 0.07 otherwise) and hit pushes it forward by 0.055.
            body.Position=new Vector3(0,lich?Mathf.Sin(idle*1.3f)*.018f*alive:0,-attack*(serpent?.035f:.07f)+hit*.055f);
            // At death = 1 the serpent squashes to 0.87 wide and 0.44 tall, while other species
            // keep full width and drop to 0.42 tall.
            body.Scale=new Vector3(1-death*(serpent?.13f:0),1+Mathf.Sin(idle*1.4f)*.008f*alive-death*(serpent?.56f:.58f),1-death*(serpent?.13f:0));
            body.Rotation=new Vector3(hit*.1f-death*(serpent?0:.12f),0,Mathf.Sin(idle*.8f)*.012f*alive);
            head.Position=headRest+new Vector3(serpent?Mathf.Sin(idle*1.3f)*.025f*alive:0,-death*.12f,-attack*(serpent?.2f:.03f));
            head.Rotation=new Vector3(-attack*.12f+hit*.13f+death*.24f,Mathf.Sin(idle*.9f)*.022f*alive,0);
            // Jaw opening per unit of attack is 0.36 for the serpent, 0.16 for the lich, and zero
            // for the sentinel.
            jaw.Rotation=new Vector3(-attack*(serpent?.36f:(lich?.16f:0)),0,0);
            // tr = clamp((i - 7) / 4, 0, 1) limits the attack pull to the upper neck: point 7 gets
            // 0, point 9 gets 0.5 and point 11 gets 1, moving back by up to 0.2; the phase offset
            // per index makes the idle and move waves travel along the body.
            for(int i=0;i<serpentRest.Length;i++){float tr=Mathf.Clamp((i-7)/4f,0,1);Vector3 r=serpentRest[i];serpentPose[i]=r+new Vector3((Mathf.Sin(idle*1.4f-i*.6f)*.018f+Mathf.Sin(phase-i*.7f)*move*.035f)*alive,
                Mathf.Sin(idle*1.1f-i*.6f)*.007f*alive,-attack*.2f*tr);}
            // Reading index i + 1 is in range because serpentLinks has one fewer entry than
            // serpentPose.
            for(int i=0;i<serpentLinks.Count;i++){Vector3 b=serpentPose[i],t=serpentPose[i+1];Node3D coil=serpentLinks[i];coil.Position=(b+t)/2;
                // Each coil sits at the midpoint of its two points, rotates its +Z axis onto the
                // segment direction, and stretches along Z to 1.25 times the gap, so a gap of 0.4
                // gives a Z scale of 0.5.
                coil.Quaternion=new Quaternion(Vector3.Back,(t-b).Normalized());coil.Scale=new Vector3(1,1,b.DistanceTo(t)*1.25f);}
            // Left legs are offset by half a cycle from right legs, and the knee only bends on the
            // negative half of the gait wave.
            foreach(var limb in legs){float gait=Mathf.Sin(phase+(limb.side<0?Mathf.Pi:0))*move*alive;limb.hip.Rotation=new Vector3(gait*.25f+death*.2f,0,0);limb.knee.Rotation=new Vector3(Mathf.Max(0,-gait)*.26f+death*.25f,0,0);}
            // Arm phase offsets are the reverse of the legs', so each arm swings against the leg
            // on its own side; the rest angle is -0.08 or 0.04 for the lich's right and left arms,
            // and 0.32 or 0.08 for other species.
            foreach(var limb in arms){float gait=Mathf.Sin(phase+(limb.side<0?0:Mathf.Pi))*move*alive;float baseX=lich?(limb.side>0?-.08f:.04f):(limb.side>0?.32f:.08f);
                // For the lich at full cast, the right arm moves by -0.22 and the left by 0.85; at
                // full swing instead, the right moves by -0.72 and the left by 0.25.
                float swingX=lich?(limb.side>0?-swing*.72f-cast*.22f:swing*.25f+cast*.85f):(limb.side>0?-swing*1.05f:swing*.15f);
                limb.hip.Rotation=new Vector3(baseX+gait*.12f+swingX+death*.24f,0,-limb.side*.025f);
                limb.knee.Rotation=new Vector3((lich?.04f:.28f)+attack*.08f+death*.25f,0,0);}
            // Adding the index to the phase keeps the four panels out of step with one another.
            for(int i=0;i<lichRags.Count;i++) lichRags[i].Rotation=new Vector3(Mathf.Sin(idle*1.1f+i)*.025f,0,Mathf.Sin(idle*.8f+i)*.02f);
            // The glow shows only above a small cast threshold and while the clock reports alive,
            // and it grows from 0.55 to 1.15 scale as cast goes from 0 to 1.
            if(lichCastGlow!=null){lichCastGlow.Visible=cast>.02f&&Clock.Alive;lichCastGlow.Scale=Vector3.One*(.55f+cast*.6f);}
        }
    }
}
