/*
 * Builds Godot node hierarchies for several creature species under the shared body node, then
 * poses them from timing values read off Clock. Each builder creates its materials and attaches
 * shaped meshes to pivots. It stores the nodes it wants moved later in shared fields and lists
 * such as head, jaw, legs, foldedWings, cloakStrips and acidSpittle. ApplyForgottenPose reads
 * those fields on every call, so a builder must have run first: it writes head, jaw and tail
 * without a null check, while acidSpittle is checked. BuildForsaken picks one of three builders
 * from the Species string.
 */
using Godot;

namespace DungeonsOfDespair
{
    public partial class CreatureRig
    {
        /// <summary>
        /// The lizardman faces -Z: the snout, teeth, belly plates and acid sit at negative Z, while
        /// the ridge spikes sit at +Z along the back.
        /// </summary>
        private void AcidLizardman()
        {
            var scale=CreatureMeshLibrary.Surface("lizard-scales", new Color(.28f,.37f,.17f),.88f);
            var belly=CreatureMeshLibrary.Surface("lizard-belly", new Color(.45f,.43f,.25f),.88f);
            var ridge=CreatureMeshLibrary.Surface("lizard-ridges", new Color(.16f,.23f,.105f),.88f);
            var claw=CreatureMeshLibrary.Surface("lizard-claws", new Color(.61f,.59f,.41f),.88f);
            var eye=CreatureMeshLibrary.Surface("lizard-eye", new Color(.65f,.48f,.12f),.88f);
            var mouth=CreatureMeshLibrary.Surface("lizard-mouth", new Color(.045f,.055f,.025f),.88f);
            var leather=CreatureMeshLibrary.Surface("lizard-leather", new Color(.23f,.16f,.08f),.88f);
            CreatureMeshLibrary.Shape(body, ForgottenFlesh, new Vector3(0,1.24f,.06f), new Vector3(.34f,.57f,.28f), scale);
            CreatureMeshLibrary.Shape(body, ForgottenFlesh, new Vector3(0,1.22f,-.14f), new Vector3(.26f,.43f,.14f), belly);
            LongPiece(body, ForgottenFlesh, new Vector3(0,1.63f,.04f), new Vector3(0,1.94f,-.14f), .19f,.21f,scale);

            // Head is a pivot, so pose code can move and turn it with the snout, eyes and jaw as
            // children. Jaw hangs from head, so it follows the head and only adds its own opening.
            head=Pivot(body,"ReptileHead",new Vector3(0,2.02f,-.17f));
            CreatureMeshLibrary.Shape(head,CreatureMeshLibrary.Loft("lizard-snout",new[]{new Vector4(-.5f,.12f,.09f,-.03f),new Vector4(-.28f,.18f,.11f,.015f),new Vector4(-.04f,.24f,.23f,.04f),new Vector4(.19f,.13f,.15f,0)}),Vector3.Zero,Vector3.One,scale);
            jaw=Pivot(head,"Jaw",new Vector3(0,-.11f,-.03f));
            CreatureMeshLibrary.Shape(jaw, ForgottenFlesh, new Vector3(0,-.015f,-.22f),new Vector3(.16f,.065f,.28f), belly);
            Teeth(jaw,claw,.06f,-.36f,4,.043f);
            // side is -1 then +1; every X offset multiplied by side mirrors a part across the
            // centre line.
            foreach(float side in new[]{-1f,1f})
            {
                CreatureMeshLibrary.Shape(head,ForgottenFlesh,new Vector3(side*.19f,.11f,-.09f),new Vector3(.045f,.04f,.035f),eye);
                CreatureMeshLibrary.Shape(head,CreatureMeshLibrary.Box,new Vector3(side*.195f,.11f,-.122f),new Vector3(.012f,.05f,.009f),mouth);
                CreatureMeshLibrary.Shape(head,ForgottenFlesh,new Vector3(side*.09f,.025f,-.47f),new Vector3(.022f,.015f,.018f),mouth);
                var foreLimb=HeavyLimb(new Vector3(side*.23f,.9f,.05f),new Vector3(side*.31f,.49f,-.14f),new Vector3(side*.32f,.22f,.05f),.14f,ForgottenFlesh,scale,side);
                LongPiece(foreLimb,ForgottenFlesh,Vector3.Zero,new Vector3(0,-.12f,-.25f),.105f,.1f,scale);
                Claws(foreLimb,claw,.08f,-.31f);
                // This second limb runs from y 1.6 down to .94 and is the only one here given the
                // final true argument. The node it returns gets a scaled shape and claws at its
                // origin.
                var hindFoot=HeavyLimb(new Vector3(side*.34f,1.6f,0),new Vector3(side*.47f,1.2f,-.03f),new Vector3(side*.5f,.94f,-.18f),.11f,ForgottenFlesh,scale,side,true);
                CreatureMeshLibrary.Shape(hindFoot,ForgottenFlesh,Vector3.Zero,new Vector3(.15f,.13f,.13f),scale);
                Claws(hindFoot,claw,.07f,-.13f);
            }
            Tail(new Vector3(0,.78f,.28f),scale,.15f);
            // Six belly plates step down by .12, from y 1.6 to 1.0, on the front face.
            for(int i=0;i<6;i++)
                CreatureMeshLibrary.Shape(body,Plate,new Vector3(0,1.6f-i*.12f,-.26f),new Vector3(.16f,.055f,.025f),belly);
            // Five ridge spikes step down by .17, from y 1.7 to 1.02, on the back.
            for(int i=0;i<5;i++)
                CreatureMeshLibrary.Shape(body,ForgottenFang,new Vector3(0,1.7f-i*.17f,.3f),new Vector3(.07f,.08f,.12f),ridge);
            CreatureMeshLibrary.Segment(body,new Vector3(-.26f,1.6f,-.18f),new Vector3(.25f,.98f,-.22f),.038f,leather);
            CreatureMeshLibrary.Shape(body,CreatureMeshLibrary.Box,new Vector3(0,.94f,.03f),new Vector3(.57f,.07f,.43f),leather);
            // The spittle hangs from head at the snout tip, so it follows head motion. This rest
            // position equals what ApplyForgottenPose sets when Clock.Acid is zero.
            acidSpittle=Pivot(head,"CorrosionSpittle",new Vector3(0,-.09f,-.51f));
            var acid=CreatureMeshLibrary.Surface("lizard-acid", new Color(.38f,.68f,.07f),.6f);
            // (i%2-.5)*.09 alternates x between -.045 and +.045, and each drop sits .045 lower and
            // .075 further forward, giving a zigzag of four drops.
            for(int i=0;i<4;i++)CreatureMeshLibrary.Shape(acidSpittle,ForgottenFlesh,new Vector3((i%2-.5f)*.09f,-i*.045f,-i*.075f),new Vector3(.024f,.028f,.045f),acid);
            // Hidden at build time; ApplyForgottenPose shows it only while Clock.Acid exceeds .02
            // and Clock.Alive holds.
            acidSpittle.Visible=false;
        }

        private void AncientDragon()
        {
            var scale=CreatureMeshLibrary.Surface("dragon-hide", new Color(.28f,.12f,.085f),.88f);
            var plate=CreatureMeshLibrary.Surface("dragon-plates", new Color(.39f,.27f,.15f),.88f);
            var wing=CreatureMeshLibrary.Surface("dragon-wing", new Color(.19f,.085f,.065f),.88f);
            var horn=CreatureMeshLibrary.Surface("dragon-horns", new Color(.52f,.45f,.3f),.88f);
            var glow=Glow("dragon-eyes",new Color(.58f,.29f,.06f));
            CreatureMeshLibrary.Shape(body, ForgottenFlesh, new Vector3(0,.96f,.05f), new Vector3(.47f,.48f,.6f), scale);
            // The two neck pieces share the point (0,1.55,-.4), so they join end to end before the
            // head pivot above them.
            LongPiece(body,ForgottenFlesh,new Vector3(0,1.05f,-.3f),new Vector3(0,1.55f,-.4f),.25f,.25f,scale);
            LongPiece(body,ForgottenFlesh,new Vector3(0,1.55f,-.4f),new Vector3(0,1.95f,-.31f),.18f,.19f,scale);
            head=Pivot(body,"HornedHead",new Vector3(0,2.02f,-.4f));
            CreatureMeshLibrary.Shape(head,CreatureMeshLibrary.Loft("dragon-head",new[]{new Vector4(-.48f,.12f,.1f,-.025f),new Vector4(-.22f,.22f,.16f,.015f),new Vector4(.02f,.26f,.25f,.04f),new Vector4(.24f,.13f,.17f,.02f)}),Vector3.Zero,Vector3.One,scale);
            jaw=Pivot(head,"DragonJaw",new Vector3(0,-.12f,-.01f));
            CreatureMeshLibrary.Shape(jaw, ForgottenFlesh, new Vector3(0,-.02f,-.21f),new Vector3(.18f,.08f,.27f), plate);
            Teeth(jaw,horn,.07f,-.36f,5,.055f);
            foreach(float side in new[]{-1f,1f}){
                CreatureMeshLibrary.Shape(head,ForgottenFlesh,new Vector3(side*.21f,.095f,-.1f),new Vector3(.045f,.036f,.032f),glow);
                LongPiece(head,ForgottenFang,new Vector3(side*.27f,.43f,.2f),new Vector3(side*.18f,.18f,.06f),.075f,.075f,horn);
                // Two legs per side: leg 0 at z -.35 in front and leg 1 at z .43 behind, four legs
                // in all.
                for(int leg=0;leg<2;leg++){
                    float z=leg==0?-.35f:.43f;var hip=Pivot(body,"DragonLeg",new Vector3(side*.37f,.91f,z));
                    LongPiece(hip,ForgottenFlesh,Vector3.Zero,new Vector3(side*.16f,-.4f,.06f),.17f,.18f,scale);
                    // The knee pivot sits exactly at the end of the thigh piece. As a child of hip
                    // it is carried when the hip turns, and pose code bends it on top of that.
                    var knee=Pivot(hip,"Knee",new Vector3(side*.16f,-.4f,.06f));LongPiece(knee,ForgottenFlesh,Vector3.Zero,new Vector3(0,-.35f,-.1f),.12f,.12f,scale);
                    CreatureMeshLibrary.Shape(knee, ForgottenFlesh, new Vector3(0,-.36f,-.13f),new Vector3(.17f,.12f,.22f), scale);
                    var claws=Pivot(knee,"Claws",new Vector3(0,-.36f,-.3f));Claws(claws,horn,.08f,0);
                    // The tuple order (hip, knee, side, index) is what ApplyForgottenPose reads as
                    // Item1 to Item4.
                    legs.Add((hip,knee,side,leg));
                }
                // Because side runs -1 then 1, the left wing is added first, and
                // ApplyForgottenPose relies on foldedWings[0] being the left one.
                var folded=Pivot(body,"FoldedWing",new Vector3(side*.37f,1.28f,.05f));foldedWings.Add(folded);
                // The wing frame runs from root to elbow, then from elbow to tip and from elbow to
                // knuckle, all in the folded pivot's local space.
                var root=Vector3.Zero;var elbow=new Vector3(side*.37f,.49f,.06f);var tip=new Vector3(side*.43f,.02f,.63f);var knuckle=new Vector3(side*.12f,-.15f,.43f);
                CreatureMeshLibrary.Segment(folded,root,elbow,.055f,plate);
                CreatureMeshLibrary.Segment(folded,elbow,tip,.035f,plate);CreatureMeshLibrary.Segment(folded,elbow,knuckle,.022f,plate);
                var membrane=CreatureMeshLibrary.Loft("dragon-folded-membrane",new[]{new Vector4(0,.015f,.04f,0),new Vector4(.26f,.035f,.29f,0),new Vector4(.65f,.015f,.025f,-.17f)},6);
                CreatureMeshLibrary.Shape(folded,membrane,new Vector3(side*.26f,.14f,0),Vector3.One,wing);
            }
            Tail(new Vector3(0,.84f,.53f),scale,.19f);
            // Five back plates run from z .45 to -.31 in steps of .19, at height 1.35.
            for(int i=0;i<5;i++)CreatureMeshLibrary.Shape(body,Plate,new Vector3(0,1.35f,.45f-i*.19f),new Vector3(.14f,.08f,.13f),plate);
            // Four neck plates each rise .13 and shift .04 back, narrowing from .18 to .12 wide.
            for(int i=0;i<4;i++)CreatureMeshLibrary.Shape(body,Plate,new Vector3(0,1.4f+i*.13f,-.57f+i*.04f),new Vector3(.18f-i*.02f,.07f,.025f),plate);
        }

        /// <summary>
        /// Recomputes every animated transform from Clock values alone and overwrites it rather
        /// than adding to it, so the same clock state always yields the same pose. alive is 1-death
        /// and scales the idle motion, so sway fades out as death reaches 1.
        /// </summary>
        private void ApplyForgottenPose()
        {
            bool dragon=Species=="ancient_dragon";
            bool brute=Species=="undead_brute";
            float idle=(float)Clock.IdleTime;
            float attack=Clock.Attack;float hit=Clock.Hit;float death=Clock.Death;float alive=1f-death;
            // walk is 1 only while MoveProgress is below 1, so limb swing stops once a move
            // completes. walkPhase maps one whole move onto one 2π cycle.
            float walk=Clock.MoveProgress<1f?1f:0f;float walkPhase=Clock.MoveProgress*Mathf.Tau;
            // An attack pulls the body toward -Z, forward, by .06 for the dragon and .1 otherwise;
            // a hit pushes it back by .05.
            body.Position=new Vector3(Mathf.Sin(idle*1.2f)*.012f*alive,0,-attack*(dragon?.06f:.1f)+hit*.05f);
            // Death flattens the body: at death 1 the Y scale is 1-.58 = .42, and breathing is
            // already cancelled because alive is 0.
            body.Scale=new Vector3(1,1+Mathf.Sin(idle*1.9f)*.012f*alive-death*.58f,1);
            // The brute rolls about Z more than three times as far as the others (.026 against
            // .008).
            body.Rotation=new Vector3(hit*.12f-death*.12f,0,(brute?.026f:.008f)*Mathf.Sin(idle*.9f)*alive);
            head.Position=headRest+new Vector3(0,Mathf.Sin(idle*1.4f)*.008f-death*.12f,-attack*(dragon?.1f:.025f));
            head.Rotation=new Vector3(-attack*.1f+hit*.13f+death*.25f,Mathf.Sin(idle*.75f)*.028f*alive,brute?.06f:0);
            jaw.Rotation=new Vector3(-attack*(dragon?.3f:.16f),0,0);
            foreach(var leg in legs)
            {
                // The phase adds π for leg index 1 and π again for left legs. At walkPhase 0 the
                // right front leg (offset 0) and the left hind leg (offset 2π) move together,
                // while the left front and right hind legs are half a cycle away, a diagonal gait.
                float phase=Mathf.Sin(walkPhase+leg.Item4*Mathf.Pi+(leg.Item3<0?Mathf.Pi:0))*walk*alive;
                leg.Item1.Rotation=new Vector3(phase*(dragon?.2f:.3f)+death*.16f,0,0);
                // Max(0,-phase) bends the knee only in the half cycle where the hip phase is
                // negative, by at most .25 radians.
                leg.Item2.Rotation=new Vector3(Mathf.Max(0,-phase)*.25f+death*.22f,0,0);
            }
            foreach(var arm in arms)
            {
                float phase=Mathf.Sin(walkPhase+(arm.Item3<0?0:Mathf.Pi))*walk*alive;
                // At attack 1 the right arm (side > 0) rises 1.1 radians and the left only .25.
                // While walking, the left arm swings at offset 0 and the right at π, opposite each
                // other.
                arm.Item1.Rotation=new Vector3(phase*.16f+attack*(arm.Item3>0?1.1f:.25f)+death*.25f,0,-arm.Item3*.025f);
                arm.Item2.Rotation=new Vector3(.06f+attack*.15f+death*.3f,0,0);
            }
            tail.Rotation=new Vector3(0,(Mathf.Sin(idle*1.2f)*.04f+Mathf.Sin(walkPhase)*walk*.05f)*alive,0);
            // Each tail link lags the previous one by .6 radians of idle phase, so the sway
            // travels down the tail.
            for(int i=0;i<tailLinks.Count;i++)tailLinks[i].Rotation=new Vector3(0,Mathf.Sin(idle*1.3f-i*.6f)*.05f*alive,0);
            for(int i=0;i<foldedWings.Count;i++)
            {
                // Entry 0 is treated as the left wing and every later entry as right, which
                // matches the order AncientDragon adds them.
                float side=i==0?-1f:1f;
                foldedWings[i].Rotation=new Vector3(Mathf.Sin(idle*.8f)*.015f*alive,0,side*(.015f*Mathf.Sin(idle*.65f)+death*.08f));
            }
            // acidSpittle stays null for rigs that never create it, and then this block is
            // skipped.
            if(acidSpittle!=null)
            {
                float spit=Clock.Acid;acidSpittle.Visible=spit>.02f&&Clock.Alive;
                // At Clock.Acid 1 the spittle grows from .65 to full scale 1 and moves .07 down
                // and .14 forward of its rest point.
                acidSpittle.Scale=Vector3.One*(.65f+spit*.35f);acidSpittle.Position=new Vector3(0,-.09f-spit*.07f,-.51f-spit*.14f);
            }
        }

        /// <summary>
        /// Each access calls Loft again with the same name and profile.
        /// </summary>
        private static Mesh ColossusBark { get { return CreatureMeshLibrary.Loft("colossus-bark", new[]{new Vector4(-1,.63f,.66f,.04f),new Vector4(-.6f,.86f,.9f,-.04f),new Vector4(.32f,1,.94f,.03f),new Vector4(1,.66f,.7f,0)},9); } }
        private static Mesh FungalCap { get { return CreatureMeshLibrary.Loft("fungal-cap", new[]{new Vector4(-.12f,.15f,.15f,0),new Vector4(-.035f,.92f,.92f,0),new Vector4(.045f,1,1,0),new Vector4(.2f,.71f,.71f,0),new Vector4(.31f,.13f,.13f,0)},12); } } 

        /// <summary>
        /// Any Species other than the two named ones, including an unknown string, builds the
        /// fungal colossus.
        /// </summary>
        private void BuildForsaken()
        {
            if(Species=="phase_wraith") {PhaseWraith();}
            else if(Species=="plague_revenant") {PlagueRevenant();}
            else {FungalColossus();}
            // tail gets an empty pivot, so code that sets tail.Rotation has a node to write to for
            // these species.
            tail=Pivot(body,"UnusedTail",Vector3.Zero);
        }
        /// <summary>
        /// Walks the subtree depth first and collects every GeometryInstance3D below node, but not
        /// node itself, into wraithGeometry, turning off shadow casting on each one. Running it
        /// twice on the same subtree adds each instance twice.
        /// </summary>
        private void CacheWraithGeometry(Node node)
        {
            foreach(Node child in node.GetChildren())
            {
                if(child is GeometryInstance3D geometry)
                {
                    wraithGeometry.Add(geometry);geometry.CastShadow=GeometryInstance3D.ShadowCastingSetting.Off;
                }
                CacheWraithGeometry(child);
            }
        }
        private void PhaseWraith()
        {
            var shroud=CreatureMeshLibrary.Surface("wraith-cloak", new Color(.075f,.085f,.14f),.88f);
            var spectralHem=Glow("wraith-hem",new Color(.16f,.19f,.31f));
            var voidFace=CreatureMeshLibrary.Surface("wraith-void", new Color(.009f,.012f,.022f),.88f);
            var gaze=Glow("wraith-eyes",new Color(.43f,.61f,.8f));
            // The cast throws if Surface returns anything other than a StandardMaterial3D. The
            // colour's .24 alpha only shows once Transparency is set to Alpha.
            var wisp=(StandardMaterial3D)CreatureMeshLibrary.Surface("wraith-wisp", new Color(.23f,.3f,.44f,.24f),.88f);wisp.Transparency=BaseMaterial3D.TransparencyEnum.Alpha;
            CreatureMeshLibrary.Shape(body, ForgottenFlesh, new Vector3(0,1.47f,.045f), new Vector3(.32f,.49f,.24f), shroud);
            head=Pivot(body,"Hood",new Vector3(0,2.02f,-.025f));
            CreatureMeshLibrary.Shape(head,CreatureMeshLibrary.Loft("wraith-hood",new[]{new Vector4(-.25f,.21f,.28f,-.015f),new Vector4(-.13f,.3f,.36f,.035f),new Vector4(.12f,.23f,.33f,.055f),new Vector4(.26f,.1f,.2f,0)}),Vector3.Zero,Vector3.One,shroud);
            CreatureMeshLibrary.Shape(head, ForgottenFlesh, new Vector3(0,-.015f,-.245f), new Vector3(.19f,.235f,.045f), voidFace);
            Mesh rag=CreatureMeshLibrary.Loft("wraith-rag",new[]{new Vector4(-1,.04f,.1f,0),new Vector4(-.35f,.52f,.65f,0),new Vector4(.5f,.85f,.85f,0),new Vector4(1,1,1,0)},7);
            foreach(float side in new[]{-1f,1f})
            {
                CreatureMeshLibrary.Shape(head,ForgottenFlesh,new Vector3(side*.085f,.03f,-.287f),new Vector3(.036f,.022f,.015f),gaze);
                var arm=HeavyLimb(new Vector3(side*.32f,1.75f,0),new Vector3(side*.47f,1.34f,-.02f),new Vector3(side*.54f,1.08f,-.15f),.105f,ForgottenFlesh,shroud,side,true);
                CreatureMeshLibrary.Shape(arm, ForgottenFlesh, Vector3.Zero, new Vector3(.1f,.12f,.08f), spectralHem);
                for(int i=0;i<3;i++)CreatureMeshLibrary.Segment(arm,new Vector3((i-1)*.055f,0,-.015f),new Vector3((i-1)*.065f,-.11f,-.12f),.015f,spectralHem);
                // The two wisps join cloakStrips before the five tatters, so the list holds the
                // left wisp, the right wisp, then the tatters in x order.
                var wispArm=Pivot(body,"Wisp",new Vector3(side*.4f,.86f,.09f));cloakStrips.Add(wispArm);
                CreatureMeshLibrary.Shape(wispArm,ForgottenFlesh,new Vector3(side*.025f,-.14f,.025f),new Vector3(.09f,.37f,.035f),wisp);
            }
            for(int i=0;i<5;i++)
            {
                // Tatters sit at x -.24 to .24 in .12 steps; those with odd i sit .07 further back
                // and hang .12 lower, which staggers the hem.
                var strip=Pivot(body,"CloakTatter",new Vector3((i-2)*.12f,1.31f,.09f+i%2*.07f));cloakStrips.Add(strip);
                LongPiece(strip,rag,new Vector3(0,-.78f-i%2*.12f,.08f),Vector3.Zero,.12f,.07f,shroud);
                CreatureMeshLibrary.Segment(strip,new Vector3(.09f,-.15f,-.06f),new Vector3(.025f,-.68f,.03f),.012f,spectralHem);
            }
            // The hood has no jaw mesh, but jaw still gets an empty pivot, so pose code that
            // rotates jaw has a node.
            jaw=Pivot(head,"UnusedJaw",Vector3.Zero);
        }

        private void PlagueRevenant()
        {
            var flesh=CreatureMeshLibrary.Surface("revenant-flesh", new Color(.34f,.38f,.27f),.88f);
            var bone=CreatureMeshLibrary.Surface("revenant-bone", new Color(.57f,.55f,.4f),.88f);
            var darkSocket=CreatureMeshLibrary.Surface("revenant-sockets", new Color(.055f,.06f,.035f),.88f);
            var inkCloth=CreatureMeshLibrary.Surface("revenant-rags", new Color(.2f,.23f,.14f),.88f);
            var spentArmour=CreatureMeshLibrary.Surface("revenant-armor", new Color(.26f,.27f,.22f),.88f);
            var plague=CreatureMeshLibrary.Surface("revenant-mottling", new Color(.25f,.28f,.14f),.88f);
            CreatureMeshLibrary.Shape(body, ForgottenFlesh, new Vector3(.02f,1.33f,.045f), new Vector3(.27f,.52f,.2f), flesh);
            CreatureMeshLibrary.Shape(body,Plate,new Vector3(-.19f,1.53f,-.04f),new Vector3(.15f,.28f,.19f),spentArmour);
            // The revenant is asymmetric: the head is shifted .045 in x, the armour sits only on
            // the -x shoulder, and the second pair of limbs ends at y .82 on the left and .93 on
            // the right.
            head=Pivot(body,"SunkenFace",new Vector3(.045f,2.02f,-.08f));
            CreatureMeshLibrary.Shape(head, ForgottenFlesh, Vector3.Zero, new Vector3(.205f,.29f,.19f), flesh);
            CreatureMeshLibrary.Shape(head, ForgottenFlesh, new Vector3(0,-.06f,-.16f), new Vector3(.15f,.17f,.07f), bone);
            jaw=Pivot(head,"Jaw",new Vector3(.02f,-.19f,-.04f));
            CreatureMeshLibrary.Shape(jaw, ForgottenFlesh, Vector3.Zero, new Vector3(.14f,.075f,.13f), bone);
            Teeth(jaw,bone,.045f,-.11f,4,.032f);
            foreach(float side in new[]{-1f,1f})
            {
                CreatureMeshLibrary.Shape(head,ForgottenFlesh,new Vector3(side*.085f,.035f,-.175f),new Vector3(.06f,.06f,.03f),darkSocket);
                CreatureMeshLibrary.Shape(head,ForgottenFlesh,new Vector3(side*.12f,-.06f,-.17f),new Vector3(.045f,.065f,.025f),plague);
                var arm=HeavyLimb(new Vector3(side*.17f,.91f,.03f),new Vector3(side*.2f,.47f,.01f),new Vector3(side*.23f,.12f,-.08f),.1f,ForgottenFlesh,flesh,side);
                CreatureMeshLibrary.Shape(arm, ForgottenFlesh, new Vector3(0,0,-.07f), new Vector3(.13f,.105f,.23f), bone);
                var leg=HeavyLimb(new Vector3(side*.29f,1.66f,.02f),new Vector3(side*.4f,1.24f,-.01f),new Vector3(side*.43f,side<0?.82f:.93f,-.13f),.083f,ForgottenFlesh,flesh,side,true);
                CreatureMeshLibrary.Shape(leg,ForgottenFlesh,Vector3.Zero,new Vector3(.1f,.12f,.07f),bone);Claws(leg,bone,.045f,-.08f);
                // arms[^1] and legs[^1] are the last entries of those lists, which must be
                // non-empty here or the index throws. A bone ball is placed on the second element
                // of each.
                CreatureMeshLibrary.Shape(arms[^1].Item2,ForgottenFlesh,Vector3.Zero,Vector3.One*.09f,bone);CreatureMeshLibrary.Shape(legs[^1].Item2,ForgottenFlesh,Vector3.Zero,Vector3.One*.1f,bone);
            }
            // Four bone bars step down by .12 from y 1.58, and one vertical bar at x .03 crosses
            // them.
            for(int i=0;i<4;i++)CreatureMeshLibrary.Segment(body,new Vector3(-.06f,1.58f-i*.12f,-.18f),new Vector3(.21f,1.52f-i*.12f,-.16f),.018f,bone);
            CreatureMeshLibrary.Segment(body,new Vector3(.03f,1.7f,-.19f),new Vector3(.03f,1.08f,-.18f),.018f,bone);
            // Three cloth panels hang at x -.145, 0 and .145. The middle one (i%2 = 1) is .15
            // taller, and each rolls (i-1)*.06 radians about Z, so the outer panels fan out.
            for(int i=0;i<3;i++)CreatureMeshLibrary.Shape(body,CreatureMeshLibrary.Box,new Vector3((i-1)*.145f,.83f,-.13f),new Vector3(.14f,.33f+i%2*.15f,.035f),inkCloth).Rotation=new Vector3(0,0,(i-1)*.06f);
            // Five spots run diagonally, .035 further in x and .08 lower each time.
            for(int i=0;i<5;i++)CreatureMeshLibrary.Shape(body,ForgottenFlesh,new Vector3(-.1f+i*.035f,1.77f-i*.08f,-.14f),new Vector3(.035f,.027f,.023f),plague);
        }

        /// <summary>
        /// Builds one cap on its own pivot; only animated caps are added to fungalCaps for later
        /// posing.
        /// </summary>
        private void Mushroom(Node3D parent, Vector3 position, Vector3 size, Material cap, Material gill, Material glow, bool animated=false)
        {
            var stalk=Pivot(parent,"MushroomCap",position);if(animated)fungalCaps.Add(stalk);
            // new Quaternion(Vector3.Back, Vector3.Up) is the rotation that turns +Z onto +Y, so
            // the mesh's +Z axis ends up pointing up.
            CreatureMeshLibrary.Shape(stalk,FungalCap,Vector3.Zero,size,cap).Quaternion=new Quaternion(Vector3.Back,Vector3.Up);
            // The gill copy is 90% as wide, keeps only .22 of the Z size and sits .055 lower,
            // under the cap.
            CreatureMeshLibrary.Shape(stalk,FungalCap,new Vector3(0,-.055f,0),new Vector3(size.X*.9f,size.Y*.9f,size.Z*.22f),gill).Quaternion=new Quaternion(Vector3.Back,Vector3.Up);
            // Three glow dots sit at -.35, 0 and +.35 of size.X, each at z -.55 of size.Y.
            for(int i=0;i<3;i++)CreatureMeshLibrary.Shape(stalk,ForgottenFlesh,new Vector3((i-1)*size.X*.35f,.065f,-size.Y*.55f),new Vector3(.022f,.018f,.025f),glow);
        }
    }
}
