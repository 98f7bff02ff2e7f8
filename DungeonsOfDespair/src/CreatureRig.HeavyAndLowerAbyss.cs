/*
 * Builds procedural creature geometry and per-frame poses for heavy species (stone golem, fallen
 * knight, cave troll), the fungal colossus and the lower-abyss dispatch, all on top of one shared
 * `body` node. The builders fill the shared `head`, `jaw` and `tail` pivots and, through
 * `HeavyLimb`, append each limb's upper and lower pivots to the `legs` or `arms` list. The pose
 * methods later read only those lists and pivots plus the `Clock` values, so a builder must run
 * before its pose method. Shapes are placed in the parent pivot's local space, and faces sit
 * toward negative Z.
 */
using Godot;

namespace DungeonsOfDespair;

public partial class CreatureRig : Node3D
{
    private void FungalColossus()
    {
        // Every surface uses the same 0.88 third argument. Only the glow material differs, gaining
        // emission through `Glow`.
        var wood = CreatureMeshLibrary.Surface("fungus-bark", new Color(0.30f, 0.26f, 0.18f), 0.88f);
        var fiber = CreatureMeshLibrary.Surface("fungus-fibers", new Color(0.47f, 0.43f, 0.31f), 0.88f);
        var cap = CreatureMeshLibrary.Surface("fungus-cap", new Color(0.40f, 0.27f, 0.17f), 0.88f);
        var gills = CreatureMeshLibrary.Surface("fungus-gills", new Color(0.57f, 0.49f, 0.34f), 0.88f);
        var detail = CreatureMeshLibrary.Surface("fungus-face", new Color(0.09f, 0.09f, 0.055f), 0.88f);
        var glow = Glow("fungus-glow", new Color(0.24f, 0.43f, 0.29f));
        CreatureMeshLibrary.Shape(body, ColossusBark, new Vector3(0, 1.49f, 0.07f), new Vector3(0.51f, 0.70f, 0.34f), wood);
        head = Pivot(body, "FungalCrown", new Vector3(-0.03f, 2.20f, -0.05f));
        CreatureMeshLibrary.Shape(head, ColossusBark, Vector3.Zero, new Vector3(0.24f, 0.30f, 0.23f), wood);
        // The crown mushroom hangs off the head pivot, so head rotations in the pose also tilt it.
        Mushroom(head, new Vector3(0, 0.20f, 0.03f), new Vector3(0.48f, 0.39f, 0.70f), cap, gills, glow, false);
        // The thin dark box at Z -0.218 sits just in front of the head shape and forms the face
        // detail. The two eye shapes below sit slightly further forward, at -0.235.
        CreatureMeshLibrary.Shape(head, CreatureMeshLibrary.Box, new Vector3(0, -0.04f, -0.218f), new Vector3(0.29f, 0.065f, 0.03f), detail);
        // Side is -1 for the left half and +1 for the right. Each X offset is multiplied by it to
        // mirror the geometry.
        foreach (float side in new[] { -1f, 1f })
        {
            CreatureMeshLibrary.Shape(head, ForgottenFlesh, new Vector3(side * 0.085f, 0.035f, -0.235f), new Vector3(0.035f, 0.027f, 0.020f), glow);
            // With its last argument false, `HeavyLimb` registers a leg and returns that leg's
            // foot pivot. The variable named `arm` therefore holds a foot, and the shape and
            // fibers below attach to it.
            var arm = HeavyLimb(new Vector3(side * 0.26f, 1.04f, 0.04f), new Vector3(side * 0.32f, 0.54f, 0.03f), new Vector3(side * 0.34f, 0.15f, -0.09f), 0.22f, ColossusBark, wood, side, false);
            CreatureMeshLibrary.Shape(arm, ColossusBark, new Vector3(0, 0, -0.05f), new Vector3(0.26f, 0.16f, 0.32f), wood);
            // The three fibers use i - 1 = -1, 0, 1. They spread to X offsets -0.1, 0 and 0.1 and
            // splay outward to ±0.12 at their tips.
            for (int i = 0; i < 3; i++) CreatureMeshLibrary.Segment(arm, new Vector3((i - 1f) * 0.100f, 0, -0.100f), new Vector3((i - 1f) * 0.12f, -0.06f, -0.30f), 0.038f, fiber);
            // Passing true registers this limb in `arms`. The returned pivot is the hand end, at
            // (side*0.73, 0.92, -0.08) in body space.
            var hand = HeavyLimb(new Vector3(side * 0.49f, 1.85f, 0.03f), new Vector3(side * 0.68f, 1.37f, 0.01f), new Vector3(side * 0.73f, 0.92f, -0.08f), 0.22f, ColossusBark, wood, side, true);
            CreatureMeshLibrary.Shape(hand, ColossusBark, Vector3.Zero, new Vector3(0.23f, 0.24f, 0.23f), wood);
            for (int i = 0; i < 3; i++) CreatureMeshLibrary.Segment(hand, new Vector3((i - 1f) * 0.100f, 0.07f, -0.16f), new Vector3((i - 1f) * 0.09f, -0.19f, -0.18f), 0.032f, fiber);
            // The shoulder mushrooms are asymmetric. The left one (side < 0) sits at Y 1.99 with
            // width 0.46, and the right one sits at Y 1.88 with width 0.39.
            Mushroom(body, new Vector3(side * 0.48f, side < 0 ? 1.99f : 1.88f, 0.06f), new Vector3(side < 0 ? 0.46f : 0.39f, 0.33f, 0.70f), cap, gills, glow, true);
        }
        Mushroom(body, new Vector3(0.18f, 1.65f, 0.31f), new Vector3(0.33f, 0.30f, 0.54f), cap, gills, glow, true);
        Mushroom(body, new Vector3(-0.25f, 1.28f, 0.27f), new Vector3(0.24f, 0.24f, 0.45f), cap, gills, glow, false);
        // Seven hanging fiber strands run down the front. x = (i - 3) * 0.105 spans -0.315 to
        // 0.315. Each strand is two segments that narrow toward the centre by the 0.8 and 0.85
        // factors, and thin from 0.018 to 0.014.
        for (int i = 0; i < 7; i++)
        {
            float x = (i - 3f) * 0.105f;
            CreatureMeshLibrary.Segment(body, new Vector3(x, 1.91f, -0.23f), new Vector3(x * 0.8f, 1.43f, -0.29f), 0.018f, fiber);
            CreatureMeshLibrary.Segment(body, new Vector3(x * 0.8f, 1.43f, -0.29f), new Vector3(x * 0.85f, 1.02f, -0.23f), 0.014f, fiber);
        }
        // This jaw pivot sits at the head origin and has no geometry, so `jaw` still refers to a
        // node for this species.
        jaw = Pivot(head, "UnusedJaw", Vector3.Zero);
    }

    private void ApplyForsakenPose()
    {
        // `stepping` is 1 only while MoveProgress is below 1, which freezes the limb swing once a
        // move completes. `alive` fades every idle motion out as `death` rises toward 1.
        bool wraith = Species == "phase_wraith", fungal = Species == "fungal_colossus"; float t = (float)Clock.IdleTime, a = Clock.Attack, h = Clock.Hit, death = Clock.Death, alive = 1f - death; float stepping = Clock.MoveProgress < 1f ? 1f : 0f; float phase = Clock.MoveProgress * Mathf.Tau;
        // The gust only applies to species other than wraith and fungal. The 14th power keeps it
        // near zero except for a short spike each 2π/2.1 ≈ 3 s. For example, sin = 1 gives 0.035
        // and sin = 0.9 gives 0.9^14 ≈ 0.229, or about 0.008.
        float wind = !wraith && !fungal ? Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * 2.1f)), 14f) * 0.035f : 0f;
        // Attack moves the body toward -Z, the facing side, by 0.055 (fungal) or 0.1. Hit pushes
        // it back by 0.06. Only the wraith bobs vertically and drifts upward by 0.2 as it dies.
        body.Position = new Vector3(Mathf.Sin(t * .83f) * (wraith ? .024f : .012f) * alive, wraith ? .07f * Mathf.Sin(t * 1.5f) + death * .2f : 0, -a * (fungal ? .055f : .1f) + h * .06f);
        // On death the wraith shrinks on all axes (X and Z by 0.35, Y by 0.2). Other species
        // mostly flatten: at death = 1 their Y scale drops to 1 - 0.62 = 0.38.
        body.Scale = new Vector3(1f - death * (wraith ? .35f : .05f), 1 + Mathf.Sin(t * (fungal ? 1.1f : 1.9f)) * .01f * alive - death * (wraith ? .2f : .62f), 1 - death * (wraith ? .35f : 0));
        // The roll term adds `wind`, so the gust tilts the body and, on the head line below, the
        // head by the same amount.
        body.Rotation = new Vector3(h * (fungal ? .06f : .15f) - death * (wraith ? 0 : .12f), 0, Mathf.Sin(t * .75f) * (wraith ? .025f : fungal ? .012f : .035f) * alive + wind);
        head.Position = headRest + new Vector3(0, -death * .13f, 0);
        head.Rotation = new Vector3(h * .12f - a * .06f + death * .22f, Mathf.Sin(t * .9f) * .025f * alive, wind);
        foreach (var leg in legs)
        {
            // The left leg's phase is offset by π, so the two legs swing in opposite directions.
            // The knee only bends on the half of the cycle where s is negative.
            float s = Mathf.Sin(phase + (leg.side < 0 ? Mathf.Pi : 0)) * stepping * alive;
            // For non-fungal species the right hip swings wider (0.3) than the left (0.2). The
            // fungal colossus uses 0.22 for both.
            leg.hip.Rotation = new Vector3(s * (fungal ? .22f : leg.side > 0 ? .3f : .2f) + death * .2f, 0, 0);
            leg.knee.Rotation = new Vector3(Mathf.Max(0, -s) * .28f + death * .25f, 0, 0);
        }
        foreach (var arm in arms)
        {
            // Arm offsets are the reverse of the legs: the left arm has no offset and the right
            // arm has π. Each arm therefore swings in step with the opposite leg.
            float s = Mathf.Sin(phase + (arm.side < 0 ? 0 : Mathf.Pi)) * stepping * alive;
            // Attack mainly raises the right arm, by 1.08 rad, or 0.65 for the fungal colossus,
            // while the left lifts only 0.2. The -side*0.03 roll angles both arms slightly away
            // from the body.
            arm.hip.Rotation = new Vector3(s * .12f + a * (arm.side > 0 ? (fungal ? .65f : 1.08f) : .2f) + h * .08f + death * .22f, 0, -arm.side * .03f);
            arm.knee.Rotation = new Vector3(.06f + a * .12f + death * .3f, 0, 0);
        }
        // Adding the index to the phase keeps neighbouring cloak strips out of sync.
        for (int i = 0; i < cloakStrips.Count; i++) cloakStrips[i].Rotation = new Vector3(Mathf.Sin(t * 1.2f + i) * .05f, 0, Mathf.Sin(t * .9f + i * .7f) * .045f);
        // The even- and odd-indexed caps roll in opposite Z directions when hit, by ±0.035 × h.
        for (int i = 0; i < fungalCaps.Count; i++) fungalCaps[i].Rotation = new Vector3(Mathf.Sin(t * .8f + i) * .01f + h * .07f + death * .16f, 0, h * (i % 2 == 0 ? .035f : -.035f));
        // Transparency follows death directly, so the wraith geometry is fully transparent at
        // death = 1.
        foreach (var item in wraithGeometry) item.Transparency = death;
    }

    /// <summary>
    /// Each access to `Boulder` or `Plate` runs `Loft` again with the same key and profile points.
    /// The final argument differs: 7 for the boulder and 8 for the plate.
    /// </summary>
    private static Mesh Boulder => CreatureMeshLibrary.Loft("heavy-boulder", new[] { new Vector4(-1, .48f, .59f, .08f), new Vector4(-.57f, 1, .88f, -.03f), new Vector4(.43f, .87f, 1, .06f), new Vector4(1, .57f, .62f, -.08f) }, 7);
    private static Mesh Plate => CreatureMeshLibrary.Loft("heavy-plate", new[] { new Vector4(-1, .64f, .70f, 0), new Vector4(-.65f, 1, 1, 0), new Vector4(.65f, .86f, .88f, 0), new Vector4(1, .60f, .60f, 0) }, 8);
    /// <summary>
    /// The cast requires `Surface` to return a `StandardMaterial3D`. Emission uses the base colour
    /// at 0.45 energy, so glowing parts keep their hue.
    /// </summary>
    private static Material Glow(string key, Color color)
    { var m = (StandardMaterial3D)CreatureMeshLibrary.Surface(key, color, .88f); m.EmissionEnabled = true; m.Emission = color; m.EmissionEnergyMultiplier = .45f; return m; }

    /// <summary>
    /// The shape is centred at the midpoint, and its Z scale is half the from-to distance. The
    /// quaternion then turns local +Z (`Vector3.Back`) onto the from-to direction, so a mesh
    /// spanning -1 to 1 along Z reaches both ends.
    /// </summary>
    private static void LongPiece(Node3D parent, Mesh mesh, Vector3 from, Vector3 to, float width, float depth, Material material)
    {
        var piece = CreatureMeshLibrary.Shape(parent, mesh, (from + to) / 2, new Vector3(width, depth, from.DistanceTo(to) / 2), material);
        piece.Quaternion = new Quaternion(Vector3.Back, (to - from).Normalized());
    }

    /// <summary>
    /// `hip`, `knee` and `end` are all given in body space. Each child pivot receives the
    /// difference from its parent point.
    /// </summary>
    private Node3D HeavyLimb(Vector3 hip, Vector3 knee, Vector3 end, float width, Mesh mesh, Material material, float side, bool arm = false)
    {
        var upper = Pivot(body, arm ? "Shoulder" : "Hip", hip);
        LongPiece(upper, mesh, Vector3.Zero, knee - hip, width, width * .88f, material);
        var lower = Pivot(upper, "Joint", knee - hip);
        LongPiece(lower, mesh, Vector3.Zero, end - knee, width * .83f, width * .79f, material);
        // A ball of 0.85 × width sits at the knee pivot's origin and covers the joint between the
        // two pieces.
        CreatureMeshLibrary.Shape(lower, mesh, Vector3.Zero, Vector3.One * width * .85f, material);
        (arm ? arms : legs).Add((upper, lower, side, 0));
        return Pivot(lower, arm ? "Hand" : "Foot", end - knee);
    }

    private void BuildHeavy()
    {
        // Any species other than stone_golem or fallen_knight falls through to the cave troll.
        if (Species == "stone_golem") StoneGolem(); else if (Species == "fallen_knight") FallenKnight(); else CaveTroll();
        // Each heavy species gets an empty tail pivot at the body origin.
        tail = Pivot(body, "UnusedTail", Vector3.Zero);
    }

    private void StoneGolem()
    {
        var stone = CreatureMeshLibrary.Surface("golem-stone", new Color(0.34f, 0.36f, 0.34f), 0.88f);
        var crack = CreatureMeshLibrary.Surface("golem-fissures", new Color(.075f, .09f, .085f), .88f);
        var rune = Glow("golem-runes", new Color(.2f, .39f, .36f));
        // The core boulder is rolled 0.07 rad, making the torso slightly lopsided.
        var core = CreatureMeshLibrary.Shape(body, Boulder, new Vector3(0, 1.66f, .07f), new Vector3(.57f, .65f, .39f), stone); core.Rotation = new Vector3(0, 0, .07f);
        CreatureMeshLibrary.Shape(body, Boulder, new Vector3(-.04f, 1.10f, 0), new Vector3(.39f, .30f, .32f), stone);
        head = Pivot(body, "StoneHead", new Vector3(.025f, 2.44f, -.035f));
        CreatureMeshLibrary.Shape(head, Boulder, Vector3.Zero, new Vector3(.28f, .31f, .25f), stone);
        jaw = Pivot(head, "Jaw", new Vector3(0, -.19f, -.08f));
        CreatureMeshLibrary.Shape(jaw, Boulder, Vector3.Zero, new Vector3(.23f, .12f, .19f), stone);
        foreach (float side in new[] { -1f, 1f })
        {
            // The left shoulder boulder is taller (0.28 vs 0.24). Each shoulder tilts outward by
            // side × 0.16 rad.
            var sh = CreatureMeshLibrary.Shape(body, Boulder, new Vector3(side * .57f, 2.02f, .035f), new Vector3(.31f, side < 0 ? .28f : .24f, .31f), stone); sh.Rotation = new Vector3(0, 0, side * .16f);
            CreatureMeshLibrary.Shape(HeavyLimb(new Vector3(side * .29f, 1.12f, .03f), new Vector3(side * .34f, .59f, .05f), new Vector3(side * .36f, .15f, -.12f), .23f, Boulder, stone, side, false), Boulder, Vector3.Zero, new Vector3(.28f, .16f, .39f), stone);
            var hand = HeavyLimb(new Vector3(side * .59f, 1.96f, .01f), new Vector3(side * .76f, 1.43f, -.03f), new Vector3(side * .79f, .96f, -.12f), .23f, Boulder, stone, side, true);
            CreatureMeshLibrary.Shape(hand, Boulder, Vector3.Zero, new Vector3(.26f, .26f, .27f), stone);
            // Three knuckle boulders sit at X -0.13, 0 and 0.13, below and in front of the fist.
            for (int i = 0; i < 3; i++) CreatureMeshLibrary.Shape(hand, Boulder, new Vector3((i - 1) * .13f, -.08f, -.19f), new Vector3(.085f, .11f, .10f), stone);
            CreatureMeshLibrary.Shape(head, CreatureMeshLibrary.Box, new Vector3(side * .105f, .025f, -.244f), new Vector3(.095f, .035f, .016f), rune);
        }
        // Four points give three crack segments, drawn as a zig-zag down the front of the chest.
        var line = new[] { new Vector3(-.26f, 1.96f, -.29f), new Vector3(-.13f, 1.79f, -.32f), new Vector3(-.18f, 1.60f, -.33f), new Vector3(.02f, 1.45f, -.32f) };
        for (int i = 0; i < line.Length - 1; i++) CreatureMeshLibrary.Segment(body, line[i], line[i + 1], .013f, crack);
        // A thinner glowing branch starts at the crack's second point.
        CreatureMeshLibrary.Segment(body, line[1], new Vector3(.08f, 1.85f, -.32f), .007f, rune);
    }

    private void FallenKnight()
    {
        // Steel is the only surface here with its own roughness (0.69) and metallic 0.58. The
        // latter is set through the same `StandardMaterial3D` cast that `Glow` uses.
        var steel = CreatureMeshLibrary.Surface("knight-steel", new Color(.25f, .28f, .30f), .69f); ((StandardMaterial3D)steel).Metallic = .58f;
        var joint = CreatureMeshLibrary.Surface("knight-joints", new Color(.065f, .055f, .055f), .88f);
        var rust = CreatureMeshLibrary.Surface("knight-wear", new Color(.25f, .15f, .09f), .88f);
        var cloth = CreatureMeshLibrary.Surface("knight-cloth", new Color(.14f, .105f, .10f), .88f);
        var eye = Glow("knight-eyes", new Color(.43f, .19f, .12f));
        CreatureMeshLibrary.Shape(body, Plate, new Vector3(0, 1.26f, 0), new Vector3(.37f, .48f, .24f), steel);
        CreatureMeshLibrary.Shape(body, CreatureMeshLibrary.Box, new Vector3(0, .89f, 0), new Vector3(.58f, .10f, .40f), joint);
        // The middle tabard strip is longer (0.35 + 1 % 2 × 0.12 = 0.47) than the outer two
        // (0.35). The outer strips fan outward by ±0.08 rad.
        for (int i = 0; i < 3; i++) { var p = CreatureMeshLibrary.Shape(body, CreatureMeshLibrary.Box, new Vector3((i - 1) * .17f, .68f, -.20f), new Vector3(.16f, .35f + i % 2 * .12f, .035f), cloth); p.Rotation = new Vector3(0, 0, (i - 1) * .08f); }
        head = Pivot(body, "Helmet", new Vector3(0, 1.98f, 0));
        CreatureMeshLibrary.Shape(head, Plate, Vector3.Zero, new Vector3(.245f, .29f, .24f), steel);
        CreatureMeshLibrary.Shape(head, CreatureMeshLibrary.Box, new Vector3(0, .015f, -.237f), new Vector3(.37f, .075f, .022f), joint);
        // The visor pivot has no geometry. `ApplyHeavyPose` also never rotates `jaw` for the
        // knight.
        jaw = Pivot(head, "Visor", Vector3.Zero);
        foreach (float side in new[] { -1f, 1f })
        {
            CreatureMeshLibrary.Shape(head, CreatureMeshLibrary.Box, new Vector3(side * .09f, .018f, -.251f), new Vector3(.067f, .017f, .012f), eye);
            CreatureMeshLibrary.Shape(body, Plate, new Vector3(side * .46f, 1.61f, 0), new Vector3(.21f, .20f, .26f), steel);
            CreatureMeshLibrary.Shape(HeavyLimb(new Vector3(side * .2f, .88f, 0), new Vector3(side * .23f, .47f, .02f), new Vector3(side * .24f, .12f, -.07f), .145f, Plate, steel, side, false), Plate, new Vector3(0, 0, -.08f), new Vector3(.15f, .13f, .26f), steel);
            var sword = HeavyLimb(new Vector3(side * .43f, 1.58f, 0), new Vector3(side * .51f, 1.20f, 0), new Vector3(side * .52f, .88f, -.04f), .125f, Plate, steel, side, true);
            CreatureMeshLibrary.Shape(sword, Plate, Vector3.Zero, new Vector3(.11f, .14f, .10f), steel);
            // Only the right side (side > 0) gets the sword. The returned hand pivot is tipped
            // back -0.75 rad and carries the grip, crossguard and blade.
            if (side > 0)
            {
                sword.Rotation = new Vector3(-.75f, 0, 0);
                CreatureMeshLibrary.Segment(sword, new Vector3(0, -.05f, 0), new Vector3(0, .18f, 0), .033f, joint);
                CreatureMeshLibrary.Segment(sword, new Vector3(-.15f, .16f, 0), new Vector3(.15f, .16f, 0), .025f, steel);
                var bladeMesh = CreatureMeshLibrary.Loft("knight-sword", new[] { new Vector4(0, .065f, .017f, 0), new Vector4(.67f, .052f, .014f, 0), new Vector4(.85f, .002f, .004f, 0) }, 4);
                var blade = CreatureMeshLibrary.Shape(sword, bladeMesh, new Vector3(0, .18f, 0), Vector3.One, steel);
                // Mapping +Z onto +Y stands the lofted blade upright above the crossguard,
                // starting at Y 0.18.
                blade.Quaternion = new Quaternion(Vector3.Back, Vector3.Up);
            }
        }
        CreatureMeshLibrary.Segment(body, new Vector3(-.2f, 1.52f, -.23f), new Vector3(.02f, 1.31f, -.245f), .009f, rust);
        CreatureMeshLibrary.Segment(body, new Vector3(-.03f, 1.50f, -.247f), new Vector3(.15f, 1.34f, -.24f), .006f, rust);
        // Four rivets sit at X -0.195, -0.065, 0.065 and 0.195.
        for (int i = 0; i < 4; i++) CreatureMeshLibrary.Shape(body, CreatureMeshLibrary.Box, new Vector3((i - 1.5f) * .13f, 1.06f, -.235f), new Vector3(.024f, .024f, .018f), rust);
    }

    private void CaveTroll()
    {
        var skin = CreatureMeshLibrary.Surface("troll-skin", new Color(.32f, .38f, .29f), .88f);
        var stitches = CreatureMeshLibrary.Surface("troll-skin-detail", new Color(.245f, .29f, .22f), .88f);
        var mouth = CreatureMeshLibrary.Surface("troll-mouth", new Color(.075f, .065f, .045f), .88f);
        var hide = CreatureMeshLibrary.Surface("troll-hide", new Color(.23f, .17f, .10f), .88f);
        var bone = CreatureMeshLibrary.Surface("troll-tusks", new Color(.66f, .62f, .45f), .88f);
        CreatureMeshLibrary.Shape(body, TrollFlesh, new Vector3(0, 1.27f, .13f), new Vector3(.48f, .64f, .36f), skin);
        CreatureMeshLibrary.Shape(body, TrollFlesh, new Vector3(0, 1.64f, .22f), new Vector3(.50f, .39f, .38f), skin);
        // The troll's head pivot sits forward at Z -0.30, ahead of the torso, giving a hunched
        // posture.
        head = Pivot(body, "HeavyBrow", new Vector3(0, 1.99f, -.30f));
        CreatureMeshLibrary.Shape(head, TrollFlesh, Vector3.Zero, new Vector3(.32f, .33f, .27f), skin);
        jaw = Pivot(head, "HeavyJaw", new Vector3(0, -.19f, -.09f));
        CreatureMeshLibrary.Shape(jaw, TrollFlesh, new Vector3(0, 0, -.025f), new Vector3(.29f, .17f, .22f), skin);
        CreatureMeshLibrary.Shape(jaw, CreatureMeshLibrary.Box, new Vector3(0, .055f, -.23f), new Vector3(.37f, .026f, .020f), mouth);
        CreatureMeshLibrary.Shape(head, TrollFlesh, new Vector3(0, -.035f, -.26f), new Vector3(.105f, .11f, .09f), stitches);
        // The tusk loft is shared by both sides and placed with unit scale on the jaw, so the
        // tusks move when the jaw opens.
        var tusk = CreatureMeshLibrary.Loft("troll-tusk", new[] { new Vector4(-.17f, .002f, .002f, .22f), new Vector4(-.09f, .025f, .026f, .075f), new Vector4(0, .043f, .040f, 0) }, 6);
        foreach (float side in new[] { -1f, 1f })
        {
            CreatureMeshLibrary.Shape(head, TrollFlesh, new Vector3(side * .14f, .06f, -.245f), new Vector3(.049f, .033f, .022f), mouth);
            // The brow ridges roll by side × 0.13, mirroring their slant.
            var eye = CreatureMeshLibrary.Shape(head, TrollFlesh, new Vector3(side * .14f, .125f, -.23f), new Vector3(.15f, .065f, .10f), skin); eye.Rotation = new Vector3(0, 0, side * .13f);
            CreatureMeshLibrary.Shape(head, TrollFlesh, new Vector3(side * .31f, .02f, .01f), new Vector3(.075f, .12f, .055f), skin);
            CreatureMeshLibrary.Shape(jaw, tusk, new Vector3(side * .19f, -.01f, -.19f), Vector3.One, bone);
            CreatureMeshLibrary.Shape(HeavyLimb(new Vector3(side * .25f, .94f, .13f), new Vector3(side * .31f, .48f, -.02f), new Vector3(side * .34f, .13f, -.24f), .21f, TrollFlesh, skin, side, false), TrollFlesh, new Vector3(0, 0, -.045f), new Vector3(.24f, .14f, .32f), skin);
            var hand = HeavyLimb(new Vector3(side * .47f, 1.76f, .08f), new Vector3(side * .69f, 1.14f, -.03f), new Vector3(side * .75f, .55f, -.20f), .235f, TrollFlesh, skin, side, true);
            CreatureMeshLibrary.Shape(hand, TrollFlesh, Vector3.Zero, new Vector3(.23f, .24f, .18f), skin);
            for (int i = 0; i < 3; i++) CreatureMeshLibrary.Shape(hand, TrollFlesh, new Vector3((i - 1) * .11f, -.16f, -.035f), new Vector3(.065f, .14f, .085f), skin);
            CreatureMeshLibrary.Shape(body, TrollFlesh, new Vector3(side * .26f, 1.56f, -.17f), new Vector3(.25f, .22f, .14f), skin);
            // The three stitch marks per side step outward by 0.035 and down by 0.085 each.
            for (int i = 0; i < 3; i++) CreatureMeshLibrary.Shape(body, TrollFlesh, new Vector3(side * (.23f + i * .035f), 1.76f - i * .085f, -.18f), new Vector3(.025f, .016f, .013f), stitches);
        }
        CreatureMeshLibrary.Shape(body, CreatureMeshLibrary.Box, new Vector3(0, .96f, .07f), new Vector3(.70f, .10f, .55f), hide);
        // The four hide flaps at X -0.24 to 0.24 alternate between 0.30 and 0.40 in length and fan
        // out by (i - 1.5) × 0.06 rad.
        for (int i = 0; i < 4; i++) { var f = CreatureMeshLibrary.Shape(body, CreatureMeshLibrary.Box, new Vector3((i - 1.5f) * .16f, .76f, -.19f), new Vector3(.17f, .30f + i % 2 * .10f, .045f), hide); f.Rotation = new Vector3(0, 0, (i - 1.5f) * .06f); }
    }

    private void ApplyHeavyPose()
    {
        // These uses of `stepping`, `alive` and `phase` follow the same rules as in
        // `ApplyForsakenPose`.
        bool golem = Species == "stone_golem", knight = Species == "fallen_knight"; float t = (float)Clock.IdleTime, a = Clock.Attack, h = Clock.Hit, death = Clock.Death, alive = 1 - death, step = Clock.MoveProgress < 1 ? 1f : 0, phase = Clock.MoveProgress * Mathf.Tau;
        // On death the knight rises 0.18 and moves 0.55 toward +Z. Combined with the -0.95 pitch
        // on the rotation line, this reads as falling backward. The golem and troll only settle by
        // 0.1.
        body.Position = new Vector3(Mathf.Sin(t * (golem ? .8f : 1.2f)) * .014f * alive, death * (knight ? .18f : 0), -a * (golem ? .1f : .14f) + h * .07f + death * (knight ? .55f : .1f));
        // The golem does not breathe. At death = 1 the knight's Y scale drops to 0.75, while the
        // others drop to 0.45.
        body.Scale = new Vector3(1, 1 + (golem ? 0 : Mathf.Sin(t * 1.8f) * .012f * alive) - death * (knight ? .25f : .55f), 1);
        body.Rotation = new Vector3(h * (golem ? .06f : .14f) - death * (knight ? .95f : .25f), 0, Mathf.Sin(t * .9f) * (golem ? .008f : .018f) * alive);
        head.Position = headRest + new Vector3(0, -death * (golem ? .25f : .06f), 0);
        head.Rotation = new Vector3(h * .1f - a * .08f + death * .25f, Mathf.Sin(t * .7f) * .025f * alive, 0);
        // Only the troll opens its jaw, by -0.18 rad at full attack. The golem and knight keep it
        // at 0.
        jaw.Rotation = new Vector3(knight || golem ? 0 : -a * .18f, 0, 0);
        foreach (var leg in legs)
        {
            float s = Mathf.Sin(phase + (leg.side < 0 ? Mathf.Pi : 0)) * step * alive;
            leg.hip.Rotation = new Vector3(s * (golem ? .22f : .36f) + death * .25f, 0, 0);
            leg.knee.Rotation = new Vector3(Mathf.Max(0, -s) * .30f + death * .32f, 0, 0);
        }
        foreach (var arm in arms)
        {
            float s = Mathf.Sin(phase + (arm.side < 0 ? 0 : Mathf.Pi)) * step * alive;
            // The knight's right arm rests raised by 0.45 with a 0.55 elbow bend to hold the
            // sword. Its attack term is negated, so at a = 1 the shoulder goes to 0.45 - 1.1 =
            // -0.65 while the other species raise to 1.1. Dying spreads both arms outward by an
            // extra 0.12 rad of roll.
            arm.hip.Rotation = new Vector3((knight && arm.side > 0 ? .45f : 0) + s * .16f + a * (arm.side > 0 ? (knight ? -1.1f : 1.1f) : .18f) + death * .28f, 0, -arm.side * (.035f + death * .12f));
            arm.knee.Rotation = new Vector3((knight && arm.side > 0 ? .55f : .06f) + a * .22f + death * .4f, 0, 0);
        }
    }

    private void BuildLowerAbyss()
    {
        // Any species other than abyssal_behemoth or rotting_colossus builds the infernal drake.
        if (Species == "abyssal_behemoth") AbyssalBehemoth();
        else if (Species == "rotting_colossus") RottingColossus();
        else InfernalDrake();
        // The infernal drake is the only species here that does not get the empty tail pivot.
        if (Species != "infernal_drake") tail = Pivot(body, "UnusedTail", Vector3.Zero);
    }
}
