/*
 * Builds a fixed royal hall under the given node. Six materials are made once at the start and
 * shared by every mesh of that colour. The hall shell, carpet and title use literal world
 * coordinates, while the pillars, the dais and the family figures are placed from grid cells
 * through DungeonGeometry.WorldPosition. Each family member gets an anchor node named by its Id,
 * holding a character visual and a floating title. A flat-colour environment and one directional
 * light finish the scene.
 */
using DungeonsOfDespair.GameLogic;
using Godot;
namespace DungeonsOfDespair;
public static class RoyalGeometry
{
 public static void Build(Node3D root)
 {
  // Make takes colour, roughness, then metallic. Gold (.65), jade and lapis (.2) are the only
  // metallic materials; the rest default to 0.
  var marble=Make(new Color(.94f,.91f,.82f),.25f); var cream=Make(new Color(.99f,.97f,.91f),.3f); var gold=Make(new Color(.84f,.57f,.16f),.28f,.65f); var rug=Make(new Color(.3f,.025f,.06f),.9f); var jadeM=Make(new Color(.04f,.55f,.36f),.2f,.2f); var lapisM=Make(new Color(.08f,.25f,.7f),.2f,.2f);
  // Floor & ceiling.
  Slab(root,new Vector3(27,-.12f,33),new Vector3(57,.24f,69),marble); Slab(root,new Vector3(27,8.1f,33),new Vector3(57,.2f,69),cream);
  // Perimeter walls with gold trim.
  foreach(float x in new float[]{-1.5f,55.5f}){Slab(root,new Vector3(x,4,33),new Vector3(3,8,69),cream);Slab(root,new Vector3(x,7.4f,33),new Vector3(3.2f,.35f,69),gold);}
  // Walls are 3 thick and centred on -1.5/55.5 and -1.5/67.5, so their inner faces sit at x 0..54
  // and z 0..66. The 57×69 floor centred on (27,33) spans -1.5..55.5 by -1.5..67.5, which reaches
  // the outer faces of the walls.
  foreach(float z in new float[]{-1.5f,67.5f}){Slab(root,new Vector3(27,4,z),new Vector3(57,8,3),cream);Slab(root,new Vector3(27,7.4f,z),new Vector3(57,.35f,3.2f),gold);}
  // Red carpet centreline and gold corridor lines.
  Slab(root,new Vector3(27,.015f,37.5f),new Vector3(5.4f,.03f,45),rug);foreach(float x in new float[]{24.2f,29.8f}){Slab(root,new Vector3(x,.035f,37.5f),new Vector3(.12f,.04f,45),gold);}
  // Six gold-capped pillars with jade or lapis bands.
  foreach(int x in new[]{4,14}) foreach(int z in new[]{6,11,16})
  {var p=DungeonGeometry.WorldPosition(new GridPosition(x,z));Slab(root,p+Vector3.Up*.2f,new Vector3(2.5f,.4f,2.5f),gold);Cyl(root,p+Vector3.Up*3.7f,1.05f,7,cream);Cyl(root,p+Vector3.Up*4.2f,1.1f,1.2f,z==11?lapisM:jadeM);Slab(root,p+Vector3.Up*7.4f,new Vector3(2.5f,.4f,2.5f),gold);}
  // King's bespoke dais, crest and red pillow.
  var d=DungeonGeometry.WorldPosition(RoyalSanctuary.King);Slab(root,d+new Vector3(0,.2f,0),new Vector3(4.5f,.4f,3),gold);Slab(root,d+new Vector3(0,.8f,0),new Vector3(1.9f,.35f,1.6f),rug);Slab(root,d+new Vector3(0,1.9f,-.65f),new Vector3(2.2f,3.2f,.3f),gold);Slab(root,d+new Vector3(0,1.9f,-.45f),new Vector3(1.65f,2.7f,.12f),rug);foreach(float x in new float[]{-1,1})Slab(root,d+new Vector3(x*1.05f,1.15f,.05f),new Vector3(.25f,.3f,1.7f),gold);Sph(root,d+new Vector3(0,3.7f,-.55f),new Vector3(.35f,.45f,.2f),jadeM);
  // Family members, each with a title label.
  foreach(var member in RoyalSanctuary.Family)
  {bool king=member.Id=="royal-king";bool heather=member.Id=="royal-heather";var anchor=new Node3D{Name=member.Id,Position=DungeonGeometry.WorldPosition(member.Position)};root.AddChild(anchor);
   // Both branches turn the figure half a turn: Heather rotates the whole anchor, the others
   // rotate only the rig. Labels are billboards, so the anchor's rotation does not change how they
   // face. The king's label sits at 4.3 instead of 3.1.
   if(heather){anchor.RotationDegrees=new Vector3(0,180,0);anchor.AddChild(new HeatherRoyalVisual());anchor.AddChild(new Label3D{Text=member.Title,Position=new Vector3(0,3.1f,0),FontSize=28,PixelSize=.006f,Billboard=BaseMaterial3D.BillboardModeEnum.Enabled});}
   else{anchor.AddChild(new RoyalCharacterRig(member.Id){Rotation=new Vector3(0,Mathf.Pi,0)});anchor.AddChild(new Label3D{Text=member.Title,Position=new Vector3(0,king?4.3f:3.1f,0),FontSize=28,PixelSize=.006f,Billboard=BaseMaterial3D.BillboardModeEnum.Enabled});}}
  // Ambient light comes from a flat colour rather than the sky, so the interior lighting does not
  // depend on the background.
  root.AddChild(new WorldEnvironment{Environment=new Godot.Environment{BackgroundMode=Godot.Environment.BGMode.Color,BackgroundColor=new Color(.12f,.12f,.14f),
   AmbientLightSource=Godot.Environment.AmbientSource.Color,AmbientLightColor=new Color(1,.97f,.9f),AmbientLightEnergy=.95f,
   TonemapMode=Godot.Environment.ToneMapper.Filmic,FogEnabled=false}});
  var sun=new DirectionalLight3D{RotationDegrees=new Vector3(-55,-30,0),LightColor=new Color(1,.94f,.82f),LightEnergy=.7f,ShadowEnabled=false};root.AddChild(sun);
  // Centred on the hall's x and placed near the z=0 wall. It has no billboard mode, so it keeps a
  // fixed facing.
  root.AddChild(new Label3D{Text="THE ROYAL SANCTUARY",Position=new Vector3(27,6,3),FontSize=55,PixelSize=.012f});
 }
 /// <summary>
 /// Each call returns a new material, so callers share one only by reusing the returned value.
 /// </summary>
 internal static StandardMaterial3D Make(Color c,float rough=.4f,float metal=0){var m=new StandardMaterial3D{AlbedoColor=c,Roughness=rough,Metallic=metal};return m;}
 /// <summary>
 /// The box is centred on p. For example, the floor at y -.12 with height .24 has its top at 0.
 /// </summary>
 internal static void Slab(Node3D parent,Vector3 p,Vector3 size,Material m){parent.AddChild(new MeshInstance3D{Position=p,Mesh=new BoxMesh{Size=size,Material=m}});}
 /// <summary>
 /// A radius-1 sphere is scaled, so scale gives the three radii directly.
 /// </summary>
 internal static void Sph(Node3D parent,Vector3 p,Vector3 scale,Material m){parent.AddChild(new MeshInstance3D{Position=p,Scale=scale,Mesh=new SphereMesh{Radius=1,Height=2,RadialSegments=12,Rings=6,Material=m}});}
 internal static void Cyl(Node3D parent,Vector3 p,float radius,float height,Material m){parent.AddChild(new MeshInstance3D{Position=p,Mesh=new CylinderMesh{TopRadius=radius,BottomRadius=radius,Height=height,RadialSegments=12,Material=m}});}
}
