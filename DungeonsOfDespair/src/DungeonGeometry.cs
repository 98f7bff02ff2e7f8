/*
 * Builds the 3D scene for one dungeon floor under a parent node. It lays a floor and ceiling tile
 * on each walkable cell, with walls and trim on every side that faces a non-walkable cell, then
 * adds stains, decay patches, lamps, torches and a world environment. Stone and stain textures are
 * drawn pixel by pixel, and most placements are gathered into MultiMesh batches. A
 * "maintenance_decay" meta flag passes from material to mesh to node, so RefreshMaintenance can
 * later strip decay, re-skin walls and rebuild lighting on a scene that Build already made.
 */
using DungeonsOfDespair.GameLogic;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DungeonsOfDespair;

/// <summary>Builds floors, ceilings, walls, decay and lighting for a dungeon map.</summary>
public static class DungeonGeometry
{
    /// <summary>
    /// World units per grid cell. Tile boxes use the literal 3 and wall boxes the literal 3.18
    /// rather than this constant, so those sizes must change along with it.
    /// </summary>
    public const float CellSize = 3f;
    /// <summary>
    /// Wall height. Ceiling tiles sit at 3.275, which is this height plus half of the 0.15 tile
    /// thickness, so that literal is tied to this value.
    /// </summary>
    public const float CeilingHeight = 3.2f;

    /// <summary>
    /// Grid X maps to world X and grid Y maps to world Z on the y = 0 floor plane; for example, (7,
    /// 6) becomes (21, 0, 18).
    /// </summary>
    public static Vector3 WorldPosition(GridPosition grid) => new(grid.X * CellSize, 0, grid.Y * CellSize);

    public static void Build(Node3D parent, DungeonMap map, int level = 2)
    {
        // The restoration save decides three separate things: structural repair (whether decay is
        // drawn), the appearance profile (stone age, stain rate, ambient level) and rehabilitated
        // lighting.
        RestorationSave? restoration = GameSession.World?.Restoration;
        bool restored = RestorationRules.Structural(level, restoration);
        EnvironmentalProfile profile = RestorationRules.Appearance(level, restoration);
        bool restoredLighting = RehabilitationLighting.Enabled(level, restoration);
        bool goldenSanctuary = level == 33;
        bool ivoryBazaar = level == 34;
        bool prismatic = level == 66;
        bool xanadu = level is 67 or 99;
        // Liminal floors skip stains, center columns, decay patches, deep atmosphere and fog.
        bool liminal = goldenSanctuary || ivoryBazaar || prismatic || xanadu;
        // This stone is used for the wall boxes. Xanadu and prismatic are tested before the
        // numeric ranges because 66, 67 and 99 would otherwise fall into them. For example, level
        // 50 gives a dark base darkened by (50-46)*.017 = .068, cracks when not restored, and
        // decay 4+4/5 = 4; level 20 gives decay 3+(20-16)/2 = 5, and level 15 gives 2.
        Material floorMaterial = MasonryAppearance.Regular(level)
            ? MasonryMaterials.ForFloor(level, restoration)
            : xanadu ? StoneMaterial(new Color(.95f, .96f, .98f), true)
            : prismatic ? StoneMaterial(new Color(.5f, .7f, .85f), true)
            : level >= 68 ? StoneMaterial(new Color(.43f, .44f, .42f).Darkened(profile.StoneAge), true,
                !restored && level >= 73, level >= 78 ? 3 : 0, restored)
            : level >= 46 ? StoneMaterial(new Color(.17f, .18f, .17f).Darkened((Math.Min(level, 65) - 46) * .017f), true,
                !restored, 4 + (level - 46) / 5, restored)
            : level >= 35 ? StoneMaterial(level <= 38 ? new Color(.43f, .3f, .2f) : level <= 42 ? new Color(.29f, .23f, .19f)
                : new Color(.18f, .19f, .2f), true)
            : ivoryBazaar ? StoneMaterial(new Color(.94f, .92f, .86f), true)
            : goldenSanctuary ? StoneMaterial(new Color(.95f, .67f, .2f), true)
            : StoneMaterial((level >= 4 ? new Color(.37f, .39f, .37f)
                : new Color(.42f, .43f, .41f)).Darkened(profile.StoneAge), true, !restored && level >= 4,
                level >= 16 ? 3 + (level - 16) / 2 : level >= 14 ? 2 : level >= 11 ? 1 : 0,
                restored);
        // Drawn without brick stagger and used for the floor tiles and the floor openings.
        var ceilingMaterial = StoneMaterial(xanadu ? new Color(.83f, .86f, .89f) : prismatic ? new Color(.7f, .77f, .82f)
            : goldenSanctuary ? new Color(.53f, .43f, .25f) : ivoryBazaar ? new Color(.78f, .79f, .76f)
            : new Color(.23f, .25f, .26f), false);
        // Drawn with staggered bricks and used for the ceiling tiles and the ceiling openings.
        var nonLuminousCeiling = StoneMaterial(xanadu ? new Color(.83f, .86f, .89f) : prismatic ? new Color(.7f, .77f, .82f) : ivoryBazaar ? new Color(.87f, .87f, .82f) : goldenSanctuary ? new Color(.72f, .55f, .28f) : new Color(.19f, .2f, .21f), true);
        var trimMaterial = new StandardMaterial3D
        {
            AlbedoColor = ivoryBazaar ? new Color(.57f, .62f, .66f) : goldenSanctuary ? new Color(.8f, .55f, .15f)
                : new Color(.25f, .27f, .27f),
            Roughness = .95f
        };
        // Floor tile. It is placed at y = -0.075, so its top face is flush with y = 0.
        var step = Box(new Vector3(3, .15f, 3), ceilingMaterial);
        // Exists only on level 99, where it replaces the floor tile on the cells listed in
        // WarriorsPrison.Letters.
        var bulkhead = level == 99
            ? Box(new Vector3(3, .15f, 3), new StandardMaterial3D
            { AlbedoColor = new Color(.015f, .015f, .015f), Roughness = 1 })
            : null;
        var ceilingTile = Box(new Vector3(3, .15f, 3), nonLuminousCeiling);
        // At 3.18 wide, each wall is slightly longer than a cell, so neighbouring walls overlap at
        // corners. RefreshMaintenance finds walls by this exact size, so the two must stay in
        // step.
        var blockedWall = Box(new Vector3(3.18f, CeilingHeight, .18f), floorMaterial);
        // Six coloured wall meshes for the prismatic floor, picked per wall face by (x + y +
        // direction) % 6.
        var prismWalls = prismatic ? new[]
        {
            new Color(.8f,.04f,.14f),new Color(.06f,.2f,.85f),new Color(.03f,.65f,.24f),
            new Color(.58f,.12f,.8f),new Color(.95f,.63f,.08f),new Color(.1f,.75f,.85f)
        }.Select(c => Box(new Vector3(3.18f, CeilingHeight, .18f),
            new StandardMaterial3D { AlbedoColor = c, Metallic = .25f, Roughness = .18f })).ToArray()
            : Array.Empty<BoxMesh>();
        // Trim strip as long as the wall is tall, laid along the wall at its foot and its top.
        var openCap = Box(new Vector3(CeilingHeight, .14f, .23f), trimMaterial);
        // Added only on level 39 and above, and only on non-liminal floors.
        var centerColumn = level >= 39 && !liminal
            ? Box(new Vector3(.28f, CeilingHeight, .28f), trimMaterial) : null;
        // These three are null below level 6 and on liminal floors. The stain step dereferences
        // them, so it relies on StainPercent being zero whenever they are null.
        var blood = level < 6 || liminal ? null
            : Box(new Vector3(.65f, .24f, .025f), StainMaterial(new Color(.15f, .2f, .12f), .95f));
        var ooze = level < 6 || liminal ? null
            : Box(new Vector3(.9f, .008f, .4f), StainMaterial(new Color(.1f, .14f, .13f), .32f));
        var jail = level < 6 || liminal ? null
            : Box(new Vector3(.3f, .42f, .025f), StainMaterial(new Color(.19f, .2f, .17f), .95f));
        // Batches are keyed by mesh reference, so only placements of the same Box object merge.
        // From level 11 the key also holds the 24-unit region (8 cells) on X and on Z; below that,
        // each mesh has a single batch.
        var batches = new Dictionary<(Mesh Mesh, int Cell, int Band), List<Transform3D>>();

        // On level 2 each placement becomes its own MeshInstance3D. On every other level it is
        // queued as a transform for the batch flush that runs after all geometry is collected.
        void Add(Mesh mesh, Vector3 position, float yaw = 0)
        {
            if (level == 2)
            {
                AddMesh(parent, mesh, position, yaw);
                return;
            }

            // The int cast truncates. Positions are non-negative here, so X = 50 falls in region 2
            // and X = 47.9 in region 1.
            var key = (mesh, level >= 11 ? (int)(position.X / 24) : 0, level >= 11 ? (int)(position.Z / 24) : 0);
            if (!batches.TryGetValue(key, out var transforms)) batches.Add(key, transforms = new());
            transforms.Add(new(new Basis(Vector3.Up, yaw), position));
        }

        for (var y = 0; y < map.Height; y++)
        {
            for (var x = 0; x < map.Width; x++)
            {
                var grid = new GridPosition(x, y);
                if (!map.IsWalkable(grid)) continue;

                var center = WorldPosition(grid);
                // A linear search of every interaction for each walkable cell; a match means this
                // cell holds a stairway or similar link.
                var interaction = GameSession.World?.Interactions.FirstOrDefault(s => s.Floor == level && s.Position == grid);
                // A cell with an interaction gets a floor slab with a square hole instead of a
                // solid tile.
                if (interaction is null)
                    Add(bulkhead is not null && WarriorsPrison.Letters.Contains(grid) ? bulkhead : step, center + new Vector3(0, -.075f, 0));
                else Opening(parent, center, -.075f, ceilingMaterial);
                // A lifted nullable comparison: with no interaction, null < level is false, so the
                // solid ceiling tile is used. Only a link to a lower-numbered floor opens the
                // ceiling.
                if (interaction?.DestinationFloor < level) Opening(parent, center, 3.275f, nonLuminousCeiling);
                else Add(ceilingTile, center + new Vector3(0, 3.275f, 0));

                foreach (var direction in Enum.GetValues<CardinalDirection>())
                {
                    var delta = CardinalDirections.Step(direction);
                    // Walls go only on sides whose neighbour is not walkable.
                    if (map.IsWalkable(new(x + delta.X, y + delta.Y))) continue;

                    if (goldenSanctuary && SanctuaryGeometry.IsCageWall(new(x + delta.X, y + delta.Y)))
                        continue;

                    // Half a cell toward the neighbour puts the wall on the shared cell boundary.
                    var offsetPosition = center + new Vector3(delta.X, 0, delta.Y) * (CellSize / 2);
                    // Wall boxes are long along X, so east and west walls turn 90° to run along Z.
                    float yaw = direction is CardinalDirection.East or CardinalDirection.West
                        ? Mathf.Pi / 2 : 0;
                    Add(prismatic ? prismWalls[(x + y + (int)direction) % prismWalls.Length] : blockedWall,
                        offsetPosition + Vector3.Up * (CeilingHeight / 2), yaw);
                    Add(openCap, offsetPosition + Vector3.Up * .12f, yaw);
                    Add(openCap, offsetPosition + Vector3.Up * (CeilingHeight - .12f), yaw);
                    // Roughly one wall face in 19 gets a column, chosen by the floor-seeded tile
                    // hash plus the direction.
                    if (centerColumn is not null && (EnvironmentalProfile.TileHash(level, grid) + (uint)direction) % 19 == 0)
                        Add(centerColumn, offsetPosition + Vector3.Up * (CeilingHeight / 2), yaw);
                    // A face is stained when (hash + direction*17) % 100 falls below StainPercent;
                    // at 20, about 20 of the 100 residues pass.
                    if (profile.StainPercent <= 0 || (EnvironmentalProfile.TileHash(level, grid) + (uint)direction * 17) % 100 >=
                        profile.StainPercent) continue;
                    // Points from the wall back into the walkable cell. An offset of .11 clears
                    // the wall's half-thickness of .09, so the mark sits just in front of the
                    // face.
                    var normal = new Vector3(-delta.X, 0, -delta.Y);
                    Add(blood!, offsetPosition + normal * .11f + Vector3.Up * .23f, yaw);
                    Add(ooze!, offsetPosition + normal * .34f + Vector3.Up * .006f, yaw);
                    // The wall direction turned a quarter. The cell checked below lies that way,
                    // so the mark is placed only where that side is also closed, near the corner.
                    var tangent = new Vector3(delta.Y, 0, -delta.X);
                    if (!map.IsWalkable(new(x + delta.Y, y - delta.X)))
                        Add(jail!, offsetPosition + normal * .11f + tangent * 1.25f + Vector3.Up * .27f, yaw);
                }
            }
        }

        // Decay patches skip liminal floors, restored floors and levels 68 to 72.
        if (level >= 11 && !liminal && !restored && (level < 68 || level >= 73))
        {
            // Mossy invasion, white-wash vegetation, fungus growth, black pools.
            var coverage = Box(new Vector3(1.15f, .48f, .025f),
                StainMaterial(level >= 26 ? new(.16f,.28f,.06f) : new(.06f,.07f,.065f), .97f));
            var whiteWash = Box(new Vector3(.95f, .4f, .025f),
                StainMaterial(level >= 26 ? new(.42f,.39f,.08f) : new(.57f,.59f,.54f), .96f));
            var fungus = Box(new Vector3(1.85f, .82f, .03f), StainMaterial(new(.65f,.66f,.57f), .98f));
            var dampness = Box(new Vector3(1.65f, .008f, .65f), StainMaterial(new(.07f,.1f,.105f), .16f));
            var pool = Box(new Vector3(1.8f, .012f, 1.2f), StainMaterial(new(.1f,.15f,.17f), .08f));
            // 1.5 minus .11 keeps the patch just in front of the wall face at 1.41. Unlike the
            // wall loop, the normal here points toward the wall, so dampness at -.38 and pools at
            // -.8 reach into the cell.
            const float wallCenter=CellSize/2-.11f;
            foreach (var patch in EnvironmentalDecay.Patches(map, level))
            {
                var delta = CardinalDirections.Step(patch.Facing);
                var normal = new Vector3(delta.X, 0, delta.Y);
                var center = WorldPosition(patch.Position) + normal * wallCenter;
                Add(patch.Fungus ? fungus : patch.White ? whiteWash : coverage, center + Vector3.Up * (patch.Fungus ? .5f : .32f),
                    patch.Facing is CardinalDirection.East or CardinalDirection.West ? Mathf.Pi / 2 : 0);
                Add(dampness, center - normal * .38f + Vector3.Up * .008f,
                    patch.Facing is CardinalDirection.East or CardinalDirection.West ? Mathf.Pi / 2 : 0);
                // No pool is placed on cells with an interaction, because those cells have a floor
                // opening.
                if (patch.Water && !(GameSession.World?.Interactions ?? Array.Empty<WorldInteraction>()).Any(s => s.Floor == level && s.Position == patch.Position))
                    Add(pool, center - normal * .8f + Vector3.Up * .013f,
                        patch.Facing is CardinalDirection.East or CardinalDirection.West ? Mathf.Pi / 2 : 0);
            }
        }

        // One MultiMeshInstance3D per batch. The decay flag is copied to the node because
        // RefreshMaintenance checks nodes, not meshes.
        foreach (var batch in batches)
        {
            var multimesh = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                Mesh = batch.Key.Mesh,
                InstanceCount = batch.Value.Count
            };
            for (var i = 0; i < batch.Value.Count; i++) multimesh.SetInstanceTransform(i, batch.Value[i]);
            var instance = new MultiMeshInstance3D { Multimesh = multimesh };
            if (batch.Key.Mesh.HasMeta("maintenance_decay")) instance.SetMeta("maintenance_decay", true);
            parent.AddChild(instance);
        }

        // Order matters for RefreshMaintenance: lighting goes into its own named container, and
        // the decay layers added here are the nodes it removes after repair.
        if (!restored && !liminal) DeepAtmosphere.Build(parent, map, level);
        DungeonCobwebs.Build(parent, map, level, restoration);
        if (goldenSanctuary) SanctuaryGeometry.Build(parent);
        if (ivoryBazaar) IvoryBazaarGeometry.Build(parent);
        if (prismatic) PrismaticGeometry.Build(parent);
        if (level == 67)
            parent.AddChild(new Label3D { Text = "WHITE CITADEL\nGRAND EMPORIUM · E",
                Position = WorldPosition(new(7, 6)) + new Vector3(0, 2, 1.6f), FontSize = 34, PixelSize = .005f });
        BuildLighting(parent, map, level, restoration);
        // A torch is skipped if an interaction sits on its cell or on the wall cell it hangs from.
        foreach (var torch in TorchPlacement.ForFloor(map, level))
        {
            if (GameSession.World?.Interactions.Any(s => s.Floor == level && (s.Position == torch.Position || s.Position == torch.Wall)) == true) continue;
            var d = CardinalDirections.Step(torch.Facing);
            // 1.28 toward the wall and 1.35 up, with a flicker phase from 0 to 99 taken from the
            // tile hash.
            var fire = new WallTorch
            {
                Position = WorldPosition(torch.Position) + new Vector3(d.X, 0, d.Y) * 1.28f + Vector3.Up * 1.35f,
                Phase = EnvironmentalProfile.TileHash(level, torch.Position) % 100
            };
            fire.Rotation = new(0, -(int)torch.Facing * Mathf.Pi / 2, 0);
            parent.AddChild(fire);
        }

        // Ambient colour is chosen by rehabilitated lighting first and then by special floor. Fog
        // is off on liminal floors.
        parent.AddChild(new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = new Color(.045f, .055f, .065f),
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                    AmbientLightColor = restoredLighting ? new Color(.87f, .9f, .94f)
                        : xanadu ? Colors.White : prismatic ? Colors.White : ivoryBazaar ? new Color(1, .98f, .94f)
                        : goldenSanctuary ? new Color(1, .87f, .64f) : new Color(.55f, .63f, .72f),
                    AmbientLightEnergy = restoredLighting ? .9f : profile.Ambient,
                TonemapMode = Godot.Environment.ToneMapper.Filmic,
                FogEnabled = !liminal,
                FogLightColor = new Color(.13f, .17f, .21f),
                FogLightEnergy = .55f,
                    FogDensity = AtmosphereVisualPolicy.Fog(level, restoration),
                SsaoEnabled = true,
                SsaoRadius = .7f,
                SsaoIntensity = 1.3f
            }
        });
    }

    /// <summary>
    /// Creates the "ElectricalFixtures" container, which RefreshMaintenance deletes and rebuilds.
    /// Rehabilitated floors get working lamps that emit no light, and their positions go to a
    /// RehabilitatedCorridorLights node. All other floors use the policy fixtures.
    /// </summary>
    static void BuildLighting(Node3D parent, DungeonMap map, int level, RestorationSave? restoration)
    {
        var fixtures = new Node3D { Name = "ElectricalFixtures" };
        parent.AddChild(fixtures);
        // Level 99 always counts as repaired.
        bool repaired = level == 99 || RestorationRules.Electrical(level, restoration);
        bool rehabilitated = RehabilitationLighting.Enabled(level, restoration);
        int lit = 0;
        if (rehabilitated)
        {
            IReadOnlyList<GridPosition> positions = RehabilitationLighting.Fixtures(map);
            foreach (var position in positions)
                AddLamp(fixtures, WorldPosition(position), false, LampCondition.Working, false);
            var corridorLights = new RehabilitatedCorridorLights();
            fixtures.AddChild(corridorLights);
            corridorLights.Initialize(positions);
            return;
        }

        // Shadows are cast only on unrepaired level 2. When repaired, every lamp works, but
        // short-circuiting means lit counts only repaired lamps: lamps 0 to 7 emit light and later
        // ones are dark fixtures. When unrepaired, every non-dead lamp emits.
        foreach (var lamp in AtmosphereVisualPolicy.Fixtures(map, level, restoration))
            AddLamp(fixtures, WorldPosition(lamp.Position), !repaired && level == 2,
                repaired ? LampCondition.Working : lamp.Condition, !repaired || lit++ < 8);
    }

    /// <summary>Reapplies repair-dependent visuals to an already built dungeon.</summary>
    public static void RefreshMaintenance(Node3D parent, DungeonMap map, int level,
        RestorationSave? restoration)
    {
        // Runs only for floors that use the regular masonry materials.
        if (!MasonryAppearance.Regular(level)) return;
        bool restored = RestorationRules.Structural(level, restoration);
        foreach (Node child in parent.GetChildren())
        {
            // The fixtures container is always removed because BuildLighting adds a new one at the
            // end. Removing it first keeps the rebuilt node's name free. Decay, atmosphere and
            // cobweb nodes are removed only once the floor is structurally restored.
            if (child.Name == "ElectricalFixtures" || restored && (child.HasMeta("maintenance_decay")
                || child is DeepAtmosphere || child is DungeonCobwebs))
            {
                if (child is Node3D visual) visual.Hide();
                parent.RemoveChild(child);
                child.QueueFree();
                continue;
            }

            // Walls are found by box size in both batched and single instances. Setting the
            // material on the shared mesh updates every placement of that wall at once.
            Mesh? mesh = child is MultiMeshInstance3D multi ? multi.Multimesh.Mesh
                : child is MeshInstance3D single ? single.Mesh : null;
            if (mesh is BoxMesh wall && wall.Size.IsEqualApprox(
                new Vector3(3.18f, CeilingHeight, .18f)))
                wall.Material = MasonryMaterials.ForFloor(level, restoration);
            // Resets fog and ambient light to the default or rehabilitated values, using the same
            // rules as Build.
            if (child is WorldEnvironment environment)
            {
                EnvironmentalProfile profile = RestorationRules.Appearance(level, restoration);
                bool lighting = RehabilitationLighting.Enabled(level, restoration);
                environment.Environment.FogDensity = AtmosphereVisualPolicy.Fog(level, restoration);
                environment.Environment.AmbientLightColor = lighting ? new Color(.87f, .9f, .94f)
                    : new Color(.55f, .63f, .72f);
                environment.Environment.AmbientLightEnergy = lighting ? .9f : profile.Ambient;
            }
        }

        BuildLighting(parent, map, level, restoration);
    }

    /// <summary>Creates an alpha-cut stain material with an irregular, roughly round outline.</summary>
    static StandardMaterial3D StainMaterial(Color color, float roughness)
    {
        // A 64 px ellipse with radii of 30 by 28 px. Its threshold varies from .72 to 1.017 over
        // 3×3-pixel blocks, which gives a ragged edge. The centre pixel passes, while corner (0,
        // 0) scores about 2.37 and turns transparent. Brightness varies from .85 to 1.09.
        var image = Image.CreateEmpty(64, 64, false, Image.Format.Rgba8);
        for (var y = 0; y < 64; y++)
            for (var x = 0; x < 64; x++)
            {
                float dx = (x - 31.5f) / 30, dy = (y - 31.5f) / 28;
                // Wall aging is authored but alpha-cut, so hidden stains need no transparent draw cost.
                float limit = .72f + EnvironmentalProfile.TileHash(10, new(x / 3, y / 3)) % 100 * .003f;
                var tinted = color * (.85f + EnvironmentalProfile.TileHash(10, new(x / 3, y / 3)) % 17 * .015f);
                tinted.A = dx * dx + dy * dy < limit ? 1 : 0;
                image.SetPixel(x, y, tinted);
            }

        // Alpha is exactly 0 or 1, so the alpha-scissor threshold of .5 below cuts the outline
        // cleanly.
        image.GenerateMipmaps(false);
        var material = new StandardMaterial3D
        {
            AlbedoTexture = ImageTexture.CreateFromImage(image),
            Roughness = roughness,
            Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor,
            AlphaScissorThreshold = .5f,
            Uv1Scale = new Vector3(3, 2, 1)
        };
        // This flag is what marks every stain and decay mesh and node for removal after repair.
        material.SetMeta("maintenance_decay", true);
        return material;
    }

    static StandardMaterial3D StoneMaterial(Color color, bool bricks, bool cracked = false,
        int decay = 0, bool restored = false)
    {
        // Draws brick courses 64 px high and 128 px wide, with odd courses shifted 64 px when
        // bricks is set. From decay 3, courses are 85 px high and 160 px wide, each row offset by
        // block*43 % 96, and the mortar lines wobble by x/53 % 4.
        var image = Image.CreateEmpty(256, 256, false, Image.Format.Rgb8);
        for (var y = 0; y < 256; y++)
            for (var x = 0; x < 256; x++)
            {
                var block = y / 64;
                var lx = x + (bricks && block % 2 == 1 ? 64 : 0);
                var lx2 = lx % 128;
                var ly = y % 64;
                if (decay >= 3)
                {
                    // Larger, staggered blocks for heavily decayed masonry.
                    block = y / 85;
                    lx = x + block * 43 % 96;
                    lx2 = lx % 160;
                    ly = (y + x / 53 % 4) % 85;
                }

                // A position hash computed with wrapping int arithmetic (unchecked by default). It
                // gives up to about .1 of grain per pixel.
                uint noise = (uint)((x * 374761393) + (y * 668265263));
                noise = (noise ^ (noise >> 13)) * 1274126177;
                float grain = (noise % 100) / 100f * .1f;
                float blockVariation = (block * 7 + lx / 128 * 3) % 5 * .035f;
                // Within a block, the first 3 px are mortar, the next 3 px are a highlight, and
                // the far edges are shadow. The face is .88 plus grain plus a per-block shift of
                // up to .14.
                float value = (lx2 < 3 || ly < 3) ? .32f                             // deep mortar
                    : (lx2 < 6 || ly < 6) ? 1.14f                                    // raised cap highlight
                    : (lx2 > 124 || ly > 60) ? .7f                                   // underside shadow
                    : .88f + grain + blockVariation;
                // With restored set, none of the cracks or stains below are drawn. The first crack
                // runs diagonally for ly 13 to 52.
                if (!restored && cracked && lx2 == 35 + ly / 4 + ly / 9 % 2 && ly > 12 && ly < 53) value *= .42f;
                // Darkens coarse 32×24 px areas. At decay 4, 12 of the 19 residues darken.
                if (!restored && decay > 0 && (x / 32 * 13 + y / 24 * 7) % 19 < decay * 3) value *= .84f;
                if (!restored && decay >= 2 && lx2 == 91 - ly / 3 && ly > 8 && ly < 56) value *= .45f;
                if (!restored && decay >= 3 && ((x / 17 + y / 29) % 9 == 0 || lx2 > 90 && ly > 45 && lx2 % 29 < 3)) value *= .65f;
                image.SetPixel(x, y, color * value);
            }

        image.GenerateMipmaps(false);
        return new StandardMaterial3D
        {
            AlbedoTexture = ImageTexture.CreateFromImage(image),
            Roughness = .92f,
            Uv1Scale = decay >= 3 ? new Vector3(3, 2, 1) : new Vector3(6, 4, 1),
            TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic
        };
    }

    static BoxMesh Box(Vector3 size, Material material)
    {
        var box = new BoxMesh { Size = size, Material = material };
        // Copies the decay flag from the material to the mesh so that Add and the batch flush can
        // pass it on.
        if (material.HasMeta("maintenance_decay")) box.SetMeta("maintenance_decay", true);
        return box;
    }

    static void AddMesh(Node3D parent, Mesh mesh, Vector3 position, float yaw = 0)
    {
        var visual = new MeshInstance3D { Mesh = mesh, Position = position, Rotation = new Vector3(0, yaw, 0) };
        if (mesh.HasMeta("maintenance_decay")) visual.SetMeta("maintenance_decay", true);
        parent.AddChild(visual);
    }

    /// <summary>
    /// Builds a 3 by 3 slab whose gap is a 1.2-unit square spanning x .15 to 1.35 and z -1.35 to
    /// -.15 from the cell centre. The slabs are unbatched new boxes on each call.
    /// </summary>
    public static void Opening(Node3D parent, Vector3 center, float height, Material material)
    {
        // Four slabs leave a square gap in the tile.
        AddMesh(parent, Box(new Vector3(CellSize / 2 + .15f, .15f, CellSize), material), center + new Vector3(-.675f, height, 0));
        AddMesh(parent, Box(new Vector3(.15f, .15f, CellSize), material), center + new Vector3(1.425f, height, 0));
        AddMesh(parent, Box(new Vector3(CellSize * .4f, .15f, .15f), material), center + new Vector3(CellSize * .25f, height, -1.425f));
        AddMesh(parent, Box(new Vector3(CellSize * .4f, .15f, CellSize / 2 + .15f), material), center + new Vector3(CellSize * .25f, height, .675f));
    }

    static void AddLamp(Node3D parent, Vector3 center,
        bool shadows = true, LampCondition condition = LampCondition.Working,
        bool emitLight = true)
    {
        // New materials on each call, so a flicker node changes only its own lamp's glow.
        var fixtureMaterial = new StandardMaterial3D
        { AlbedoColor = new(.16f, .14f, .11f), Metallic = .65f, Roughness = .65f };
        var brass = new StandardMaterial3D
        { AlbedoColor = new(1, .78f, .42f), EmissionEnabled = true, Emission = new(1, .67f, .28f), EmissionEnergyMultiplier = 2 };
        // Dead gives 0, Dim gives .7 and every other condition gives 2. This is used for both the
        // glow and the light energy.
        var energy = condition == LampCondition.Dead ? 0
            : condition == LampCondition.Dim ? .7f : 2;
        brass.EmissionEnergyMultiplier = energy;
        if (condition == LampCondition.Dead)
            brass.AlbedoColor = new(.14f,.13f,.11f);
        var root = new Node3D
        { Name = "Lamp" + condition, Position = center + Vector3.Up * (CeilingHeight - .18f) };
        parent.AddChild(root);
        if (condition == LampCondition.Dead)
            root.Rotation = new(0, 0, .07f);
        if (condition == LampCondition.Fallen)
        {
            // Only the small anchor stays attached to the ceiling.
            AddMesh(parent, Box(new(.035f, .55f, .035f), fixtureMaterial),
                center + new Vector3(0, 2.9f, 0));
            root.Position += Vector3.Down * .45f;
            root.Rotation = new(0, 0, .17f);
        }
        AddMesh(root, Box(new Vector3(.48f, .1f, .48f), fixtureMaterial),
            Vector3.Up * .1f);
        AddMesh(root, Box(new Vector3(.29f, .12f, .29f), brass), Vector3.Zero);
        // Dead lamps and non-emitting lamps keep their meshes but get no OmniLight3D.
        if (condition == LampCondition.Dead || !emitLight) return;
        var light = new OmniLight3D
        {
            Position = Vector3.Down * .24f,
            LightColor = new(1, .78f, .51f),
            LightEnergy = energy,
            OmniRange = 8f,
            OmniAttenuation = 1.4f,
            ShadowEnabled = shadows,
            ShadowBias = .035f
        };
        root.AddChild(light);
        // The flicker phase comes from the cell recovered by dividing the world position by
        // CellSize and rounding, so each flickering lamp stays stable between builds.
        if (condition == LampCondition.Flickering)
            root.AddChild(new SubtleLampFlicker
            {
                Light = light, Glow = brass,
                Phase = EnvironmentalProfile.TileHash(1,
                    new(Mathf.RoundToInt(center.X / CellSize), Mathf.RoundToInt(center.Z / CellSize)))
                    % 100000
            });
    }
}
