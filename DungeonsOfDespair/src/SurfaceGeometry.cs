/*
 * Builds the surface town by adding mesh, label, light and environment nodes under a parent: grass
 * borders, a ground grid sized by the map with cobble road tiles, a fence, four shop buildings,
 * trees, the stone dungeon entrance, sun and sky. Every box and canopy takes its material from
 * Material, which keeps one procedurally speckled material per color in a static dictionary, so
 * repeated colors share one material. Grid cells become 3-unit world squares. Build does all of
 * this in one call, while DungeonExit is separate and only places a ladder with a sign at a
 * dungeon cell.
 */
using Godot;
using System.Collections.Generic;
using DungeonsOfDespair.GameLogic;
namespace DungeonsOfDespair;

/// <summary>Procedural surface geometry: roads, four storefronts, and the dungeon entrance.</summary>
public static class SurfaceGeometry
{
    /// <summary>
    /// Static cache keyed by color that lives as long as the class, so each distinct color has its
    /// texture generated only once.
    /// </summary>
    static readonly Dictionary<Color, StandardMaterial3D> materials = new();
    static StandardMaterial3D Material(Color color)
    {
        if (materials.TryGetValue(color, out StandardMaterial3D? material)) return material;
        // A 64x64 RGB image created without mipmaps; they are generated after every pixel is
        // written.
        Image image = Image.CreateEmpty(64,64,false,Image.Format.Rgb8);
        for (int y=0;y<64;y++) for (int x=0;x<64;x++)
        {
            // Deterministic hash of the pixel coordinates, so a given color always gets the same
            // speckle; the xor-shift mixes high bits into the low ones that n%100 reads.
            uint n=(uint)(x*374761393+y*668265263); n^=n>>13;
            // n%100 is 0..99, so brightness runs from 0.91 to about 1.09 (0.91+99/550), a faint
            // speckle around the base color.
            image.SetPixel(x,y,color*(0.91f+(n%100)/550f));
        }
        image.GenerateMipmaps();
        // Uv1Scale 4 repeats the texture four times across each face.
        material=new StandardMaterial3D{AlbedoTexture=ImageTexture.CreateFromImage(image),Roughness=.9f,TextureFilter=BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps,Uv1Scale=new Vector3(4,4,1)};
        materials.Add(color,material); return material;
    }
    /// <summary>
    /// Adds a box centered on position; tilt is a rotation about Z in radians, which the roofs use
    /// for their slope.
    /// </summary>
    static void Box(Node3D parent,Vector3 position,Vector3 size,Color color,float tilt=0)
    {
        parent.AddChild(new MeshInstance3D{Position=position,Rotation=new Vector3(0,0,tilt),Mesh=new BoxMesh{Size=size,Material=Material(color)}});
    }
    /// <summary>
    /// The label is billboarded, so it turns to face the camera; pixelSize sets world size per font
    /// pixel, so the entrance's .004 is larger than the default .0025.
    /// </summary>
    static void Sign(Node3D parent,Vector3 position,string text,Color color,float pixelSize=.0025f)
    {
        parent.AddChild(new Label3D{Position=position,Text=text,FontSize=52,PixelSize=pixelSize,Modulate=color,
            OutlineSize=9,OutlineModulate=new Color(.08f,.07f,.05f),Billboard=BaseMaterial3D.BillboardModeEnum.Enabled});
    }

    public static void Build(Node3D parent,DungeonMap map)
    {
        var grass=new Color(.30f,.44f,.23f);
        var cobble=new Color(.57f,.54f,.44f);
        // East and west slabs span x -85.5..-1.5 and 34.5..118.5, and the north and south slabs
        // span x -1.5..34.5, leaving an open square from -1.5 to 34.5 on x and z for the tile
        // grid.
        foreach (float x in new[]{-43.5f,76.5f}) Box(parent,new Vector3(x,-.2f,16.5f),new Vector3(84,.3f,180),grass);
        foreach (float z in new[]{-43.5f,76.5f}) Box(parent,new Vector3(16.5f,-.2f,z),new Vector3(36,.3f,84),grass);
        for (int z=0;z<map.Height;z++)for (int x=0;x<map.Width;x++)
        {
            // The pattern `and` binds tighter than `or`, so roads are columns x 4..6 plus rows z
            // 4, 5 and 8; for example (5,8) is road and (2,7) is grass.
            bool road=x is >=4 and <=6 || z is >=4 and <=5 or 8;
            // Grass tiles are lightened by 0, .025, .05 or .075; tile (1,1) gives (7+3)%4 = 2, so
            // it is lightened by .05.
            var color=road ? cobble : grass.Lightened((x*7+z*3)%4*.025f);
            // Road tile (5,3) at world (15,0,9) becomes the dungeon opening instead of a flat
            // slab, still using the cobble material.
            if (x==5&&z==3) DungeonGeometry.Opening(parent,new Vector3(x*3,0,z*3),-.075f,Material(color));
            else Box(parent,new Vector3(x*3,-.04f,z*3),new Vector3(3,.08f,3),color);
        }
        var oak=new Color(.25f,.16f,.09f);
        // Twelve 1.4-tall posts per edge at 3-unit spacing (0..33) on all four sides of the
        // square.
        for (int i=0;i<12;i++)
        {
            foreach (var p in new[]{new Vector3(i*3,0,0),new Vector3(i*3,0,33),new Vector3(0,0,i*3),new Vector3(33,0,i*3)})
                Box(parent,p+Vector3.Up*.7f,new Vector3(.18f,1.4f,.18f),oak);
        }
        // Rails at heights .5 and 1.1 on each side; z also serves as the x position of the west
        // and east rails.
        foreach (float z in new[]{0f,33f}) foreach (float y in new[]{.5f,1.1f})
        {
            Box(parent,new Vector3(16.5f,y,z),new Vector3(33,.12f,.12f),oak);
            Box(parent,new Vector3(z,y,16.5f),new Vector3(.12f,.12f,33),oak);
        }
        // The shop fronts: weapons, currency, books, healing.
        Building(parent,new Vector3(7.5f,0,7.5f),"OAK & IRON\nWeapons · Armor",new Color(.48f,.23f,.13f),false);
        Building(parent,new Vector3(22.5f,0,7.5f),"COUNTING HOUSE\nCurrency exchange",new Color(.22f,.39f,.34f),false);
        Building(parent,new Vector3(7.5f,0,19.5f),"ADVENTURER'S LIBRARY",new Color(.25f,.31f,.43f),true);
        Building(parent,new Vector3(22.5f,0,19.5f),"THE RESTING HEARTH\nHealing",new Color(.45f,.33f,.23f),true);
        // Trees alternate sides, with even i on the west at x = -7 and odd i on the east at x =
        // 41, spaced along z = 2, 6, ..., 30; each canopy sphere is centered at height 4, above a
        // 3-tall trunk.
        for (int i=0;i<8;i++)
        {
            Vector3 tree=new Vector3(i%2==0?-7:41,0,2+i*4);
            Box(parent,tree+Vector3.Up*1.5f,new Vector3(.65f,3,.65f),oak);
            parent.AddChild(new MeshInstance3D{Position=tree+Vector3.Up*4,Mesh=new SphereMesh{Radius=2,Height=4,Material=Material(grass.Darkened(.15f))}});
        }
        Entrance(parent);
        // A shadow-casting sun pitched -48° and yawed -32°.
        parent.AddChild(new DirectionalLight3D{RotationDegrees=new Vector3(-48,-32,0),LightColor=new Color(1,.91f,.75f),LightEnergy=1.15f,ShadowEnabled=true});
        // Ambient light comes from a fixed color rather than the procedural sky.
        parent.AddChild(new WorldEnvironment{Environment=new Godot.Environment{
            BackgroundMode=Godot.Environment.BGMode.Sky,Sky=new Godot.Sky{SkyMaterial=new ProceduralSkyMaterial{
                SkyTopColor=new Color(.24f,.48f,.72f),SkyHorizonColor=new Color(.76f,.83f,.84f),GroundHorizonColor=new Color(.76f,.83f,.84f)}},
            AmbientLightSource=Godot.Environment.AmbientSource.Color,AmbientLightColor=new Color(.76f,.83f,.91f),AmbientLightEnergy=.55f,
            TonemapMode=Godot.Environment.ToneMapper.Filmic,SsaoEnabled=true,SsaoIntensity=.7f}});
    }
    /// <summary>
    /// Builds a 6x6, 3.4-tall house with timber posts and a beam, a gable roof and a chimney; north
    /// moves the door, window and sign to the -z face.
    /// </summary>
    static void Building(Node3D parent,Vector3 center,string title,Color roof,bool north)
    {
        var wood=new Color(.22f,.13f,.08f);
        Box(parent,center+Vector3.Up*1.7f,new Vector3(6,3.4f,6),new Color(.76f,.69f,.51f));
        foreach (float x in new[]{-2.9f,0,2.9f}) foreach (float z in new[]{-3.02f,3.02f})
            Box(parent,center+new Vector3(x,1.7f,z),new Vector3(.16f,3.4f,.14f),wood);
        foreach (float z in new[]{-3.04f,3.04f}) Box(parent,center+new Vector3(0,2.6f,z),new Vector3(6,.16f,.14f),wood);
        // The two roof planks are tilted ±0.5 rad about Z so they meet in a ridge running along z.
        Box(parent,center+new Vector3(-1.55f,4.1f,0),new Vector3(3.65f,.22f,6.6f),roof,.5f);
        Box(parent,center+new Vector3(1.55f,4.1f,0),new Vector3(3.65f,.22f,6.6f),roof,-.5f);
        Box(parent,center+new Vector3(-2,4.5f,1),new Vector3(.7f,2.2f,.7f),new Color(.45f,.43f,.38f));
        // The front face sits just outside the wall's 3.0 half-width; the house at x 7.5 gets its
        // door at 9 and the one at 22.5 gets it at 21, both toward x = 15, and the window takes
        // the mirrored offset.
        float side=north?-3.08f:3.08f; float door=center.X<15 ? 1.5f : -1.5f;
        Box(parent,center+new Vector3(door,1.05f,side),new Vector3(1.1f,2.1f,.12f),wood);
        Box(parent,center+new Vector3(-door,1.65f,side),new Vector3(1.1f,1.2f,.12f),new Color(.28f,.44f,.47f));
        // The factors 1.03 and 1.06 push the sign board and then the text slightly further out
        // than the door, so the layers do not share a plane.
        Box(parent,center+new Vector3(door,2.05f,side*1.03f),new Vector3(2.8f,.6f,.1f),wood);
        Sign(parent,center+new Vector3(door,2.05f,side*1.06f),title,new Color(1,.87f,.55f),.0025f);
        // Side windows go on the wall facing x = 15, with frame, glass and mullion layered outward
        // by the factors 1, 1.02 and 1.04.
        float outward=center.X<15 ? 3.06f : -3.06f;
        foreach (float z in new[]{-1.5f,1.5f})
        {
            Box(parent,center+new Vector3(outward,1.8f,z),new Vector3(.12f,1.25f,1.3f),wood);
            Box(parent,center+new Vector3(outward*1.02f,1.8f,z),new Vector3(.12f,1.05f,1.1f),new Color(.28f,.44f,.47f));
            Box(parent,center+new Vector3(outward*1.04f,1.8f,z),new Vector3(.12f,1.1f,.07f),wood);
        }
    }
    /// <summary>
    /// A stone arch with a dark back panel and four steps at grid cell (5,2), next in z to the
    /// opening tile (5,3) that Build places.
    /// </summary>
    static void Entrance(Node3D parent)
    {
        Vector3 p=DungeonGeometry.WorldPosition(new GridPosition(5,2));
        var stone=new Color(.43f,.44f,.40f);
        Box(parent,p+new Vector3(-1.05f,1.1f,0),new Vector3(.5f,2.2f,1.5f),stone);
        Box(parent,p+new Vector3(1.05f,1.1f,0),new Vector3(.5f,2.2f,1.5f),stone);
        Box(parent,p+Vector3.Up*2.35f,new Vector3(2.6f,.5f,1.5f),stone);
        Box(parent,p+new Vector3(0,.8f,-.65f),new Vector3(1.6f,1.6f,.1f),new Color(.04f,.055f,.06f));
        // Step i sits at height -.02+.06i and z .6-.3i, so the four slabs climb toward the dark
        // panel.
        for (int i=0;i<4;i++) Box(parent,p+new Vector3(0,-.02f+i*.06f,.6f-i*.3f),new Vector3(1.6f,.1f,.3f),stone.Lightened(.12f));
        Sign(parent,p+new Vector3(0,2.4f,.85f),"THE STONE HALLS\nLevel 2 · E to descend",new Color(1,.85f,.5f),.004f);
    }
    /// <summary>
    /// Called apart from Build: two 2.9-tall rails and eight rungs spaced .31 apart (from .31 to
    /// 2.48), offset from cell (3,3).
    /// </summary>
    public static void DungeonExit(Node3D parent)
    {
        Vector3 ladder=DungeonGeometry.WorldPosition(new GridPosition(3,3))+new Vector3(-1.0f,0,.6f);
        var wood=new Color(.45f,.29f,.13f);
        foreach (float x in new[]{-.38f,.38f}) Box(parent,ladder+new Vector3(x,1.45f,0),new Vector3(.10f,2.9f,.13f),wood);
        for (int i=1;i<9;i++) Box(parent,ladder+new Vector3(0,i*.31f,0),new Vector3(.85f,.08f,.15f),wood);
        Sign(parent,ladder+new Vector3(0,1.95f,.15f),"SURFACE\nE to climb",new Color(1,.82f,.48f),.0025f);
    }
}
