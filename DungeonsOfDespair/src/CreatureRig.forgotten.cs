/*
 * Builds the forgotten species (undead brute, acid lizardman, ancient dragon) from two shared loft
 * meshes plus helpers for teeth, claws and a jointed tail. BuildForgotten picks the builder by
 * Species, and the helpers attach meshes under pivots the builders create. Tail sets tail and
 * appends to tailLinks.
 */
using Godot;

namespace DungeonsOfDespair;

public partial class CreatureRig
{
	/// <summary>
	/// Symmetric bulging profile: the middle ring is widest and both ends taper to .18/.22, giving
	/// a rounded limb or torso volume.
	/// </summary>
	private static Mesh ForgottenFlesh=>CreatureMeshLibrary.Loft("forgotten-flesh",new[]{new Vector4(-1,.18f,.22f,0),new Vector4(-.65f,.78f,.79f,0),new Vector4(0,1,1,0),new Vector4(.65f,.78f,.79f,0),new Vector4(1,.18f,.22f,0)},10);
	/// <summary>
	/// Tapers from a near-zero ring to full width, so scaling it gives a pointed fang or claw.
	/// </summary>
	private static Mesh ForgottenFang=>CreatureMeshLibrary.Loft("forgotten-fang",new[]{new Vector4(-1,.005f,.005f,.32f),new Vector4(0,.6f,.6f,.07f),new Vector4(1,1,1,0)},6);

	private void BuildForgotten()
	{
		// Any species other than the first two strings falls through to AncientDragon.
		if(Species=="undead_brute"){UndeadBrute();return;}if(Species=="acid_lizardman"){AcidLizardman();return;}AncientDragon();
	}

	private void Teeth(Node3D parent,Material bone,float width,float z,int count,float length)
	{
		// Teeth are centred on x = 0: for count 4 and width .075 they land at -.1125, -.0375,
		// .0375 and .1125. The quaternion turns +Z (Vector3.Back) onto +Y, so each fang's length
		// along local z ends up vertical.
		for(int i=0;i<count;i++)CreatureMeshLibrary.Shape(parent,ForgottenFang,new Vector3((i-(count-1)/2f)*width,0,z),new Vector3(.019f,.022f,length),bone).Quaternion=new Quaternion(Vector3.Back,Vector3.Up);
	}

	private void Claws(Node3D parent,Material bone,float spacing,float z)
	{
		// Places three fangs at x = -spacing, 0 and spacing, pointing along z.
		for(int i=0;i<3;i++)CreatureMeshLibrary.Shape(parent,ForgottenFang,new Vector3((i-1)*spacing,0,z),new Vector3(.025f,.025f,.10f),bone);
	}

	private void Tail(Vector3 origin,Material hide,float thickness)
	{
		tail=Pivot(body,"Tail",origin);var current=tail;
		var bits=new[]{new Vector3(.10f,-.12f,.25f),new Vector3(.17f,-.10f,.20f),new Vector3(.17f,.025f,.12f)};
		// Each link's piece runs from its pivot origin to bits[i], and the next pivot is a child
		// placed at bits[i], so offsets accumulate along the chain. Thickness scales 1, .72 and
		// .44. The root tail pivot is not in tailLinks; only the three child links are.
		for(int i=0;i<bits.Length;i++){LongPiece(current,ForgottenFlesh,Vector3.Zero,bits[i],thickness*(1-i*.28f),thickness*(1-i*.28f),hide);current=Pivot(current,"TailLink",bits[i]);tailLinks.Add(current);}
	}

	/// <summary>
	/// The body is deliberately lopsided: a flesh hump on the left shoulder (x -.46) and a rust
	/// plate on the right (x .45).
	/// </summary>
	private void UndeadBrute()
	{
		var flesh=CreatureMeshLibrary.Surface("brute-flesh",new Color(.33f,.36f,.29f),.88f);
		var decay=CreatureMeshLibrary.Surface("brute-decay",new Color(.22f,.25f,.20f),.88f);
		var bone=CreatureMeshLibrary.Surface("brute-bone",new Color(.63f,.59f,.44f),.88f);
		var cavity=CreatureMeshLibrary.Surface("brute-cavities",new Color(.065f,.055f,.047f),.88f);
		var rags=CreatureMeshLibrary.Surface("brute-rags",new Color(.20f,.16f,.12f),.88f);
		var rust=CreatureMeshLibrary.Surface("brute-rust",new Color(.26f,.21f,.17f),.88f);
		CreatureMeshLibrary.Shape(body,ForgottenFlesh,new Vector3(0,1.48f,.05f),new Vector3(.53f,.73f,.33f),flesh);CreatureMeshLibrary.Shape(body,ForgottenFlesh,new Vector3(-.46f,1.95f,.03f),new Vector3(.32f,.32f,.29f),flesh);CreatureMeshLibrary.Shape(body,Plate,new Vector3(.45f,1.86f,.04f),new Vector3(.33f,.22f,.32f),rust);
		head=Pivot(body,"DistortedSkull",new Vector3(-.08f,2.28f,-.1f));CreatureMeshLibrary.Shape(head,ForgottenFlesh,Vector3.Zero,new Vector3(.27f,.34f,.25f),flesh);CreatureMeshLibrary.Shape(head,Plate,new Vector3(-.12f,.06f,-.19f),new Vector3(.15f,.21f,.1f),bone);
		// The jaw is offset below and forward of the skull and carries four teeth spaced .075
		// apart.
		jaw=Pivot(head,"BrokenJaw",new Vector3(.035f,-.20f,-.06f));CreatureMeshLibrary.Shape(jaw,ForgottenFlesh,Vector3.Zero,new Vector3(.22f,.14f,.21f),decay);Teeth(jaw,bone,.075f,-.18f,4,.045f);
		foreach(float s in new[]{-1f,1f}){CreatureMeshLibrary.Shape(head,ForgottenFlesh,new Vector3(s*.11f,.045f,-.225f),new Vector3(.077f,.065f,.035f),cavity);CreatureMeshLibrary.Shape(HeavyLimb(new Vector3(s*.25f,.96f,.03f),new Vector3(s*.30f,.48f,.03f),new Vector3(s*.32f,.13f,-.10f),.19f,ForgottenFlesh,flesh,s,false),ForgottenFlesh,new Vector3(0,0,-.06f),new Vector3(.22f,.14f,.29f),decay);
			// The left arm (s<0) hangs lower (.61 vs .72) and is thicker (.24 vs .21). Three
			// knuckle lumps at x -.11, 0 and .11 form each fist.
			var claw=HeavyLimb(new Vector3(s*.51f,1.85f,.02f),new Vector3(s*.71f,1.24f,-.03f),new Vector3(s*.74f,s<0?.61f:.72f,-.16f),s<0?.24f:.21f,ForgottenFlesh,flesh,s,true);CreatureMeshLibrary.Shape(claw,ForgottenFlesh,Vector3.Zero,new Vector3(.24f,.25f,.18f),decay);for(int i=0;i<3;i++)CreatureMeshLibrary.Shape(claw,ForgottenFlesh,new Vector3((i-1)*.11f,-.14f,-.025f),new Vector3(.068f,.14f,.07f),flesh);}
		// Four ribs step down by .13 beside a vertical spine, and the three rag strips alternate
		// heights .35, .45 and .35. tail is set to an empty pivot at the body origin.
		for(int i=0;i<4;i++)CreatureMeshLibrary.Segment(body,new Vector3(-.32f,1.72f-i*.13f,-.26f),new Vector3(.02f,1.67f-i*.13f,-.31f),.025f,bone);CreatureMeshLibrary.Segment(body,new Vector3(.025f,1.77f,-.30f),new Vector3(.025f,1.19f,-.30f),.025f,bone);for(int i=0;i<3;i++)CreatureMeshLibrary.Shape(body,CreatureMeshLibrary.Box,new Vector3((i-1)*.2f,.85f,-.22f),new Vector3(.19f,.35f+(i%2)*.1f,.035f),rags);CreatureMeshLibrary.Shape(body,Plate,new Vector3(.27f,1.48f,-.20f),new Vector3(.22f,.31f,.12f),rust);tail=Pivot(body,"UnusedTail",Vector3.Zero);
	}
}
