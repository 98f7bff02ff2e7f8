/*
 * Poses the creature rig from the clock's idle, attack, hit, death and move values, adding
 * species-specific wobble for slimes and wraiths. Death fades every geometry instance and slumps
 * the body, head and limbs, while movement swings legs on alternating sides.
 */
using Godot;
using System;
using System.Linq;

namespace DungeonsOfDespair;

public partial class CreatureRig:Node3D{
    void ApplyOrdinaryPose(){
        foreach(var geometry in finalGeometry)geometry.Transparency=Clock.Death;
        float idle=(float)Clock.IdleTime,attack=Clock.Attack,hit=Clock.Hit,death=Clock.Death;
        bool slime=Species=="slime_crawler",wraith=Species=="crypt_wraith";
        // active is 1 only while MoveProgress is below 1, so the legs stop striding once a move
        // completes.
        float moving=Clock.MoveProgress*MathF.Tau,active=Clock.MoveProgress<1?1:0;
        body.Position=new(0,wraith?Mathf.Sin(idle*1.4f)*.04f:0,-attack*.09f+hit*.04f);
        body.Scale=new(1,1+Mathf.Sin(idle*1.9f)*(slime?.035f:.008f)-death*(slime?.85f:.64f)-hit*(slime?.12f:0),1);
        body.Rotation=new(hit*.12f-death*.1f,0,wraith?Mathf.Sin(idle)*.02f:0);
        head.Position=headRest+new Vector3(0,-death*.12f,0);
        head.Rotation=new(hit*.15f+death*.25f,Mathf.Sin(idle)*.025f,0);
        jaw.Rotation=new(-attack*.2f,0,0);
        foreach(var leg in legs){
            // Legs with a negative side are shifted by half a cycle, so the two sides swing in
            // opposite phase.
            float stride=Mathf.Sin(moving+(leg.side<0?MathF.PI:0))*active;
            leg.hip.Rotation=new(stride*.3f+death*.55f,0,death*leg.side*.18f);
            // Knees bend only on the backswing, when stride is negative.
            leg.knee.Rotation=new(Mathf.Max(0,-stride)*.25f+death*.6f,0,0);
        }
        foreach(var arm in arms){
            arm.hip.Rotation=new(attack*(wraith?.9f:arm.side>0?-.85f:.2f)+death*.4f,0,death*arm.side*.22f);
            arm.knee.Rotation=new(.08f+death*.5f,0,0);
        }
        for(int i=0;i<finalOrdinaryParts.Count;i++){
            var part=finalOrdinaryParts[i];
            // For slimes, the part at index 5 stretches by up to 0.55 on attack, against 0.08 for
            // the other parts.
            part.Scale=slime?new(1+Mathf.Sin(idle*2+i+moving*active)*.06f,1+Mathf.Sin(idle*2+i)*.05f,1+attack*(i==5?.55f:.08f)):Vector3.One;
            part.Rotation=new(wraith?Mathf.Sin(idle+i)*.04f:0,0,wraith?Mathf.Sin(idle*.8f+i)*.03f:0);
        }
    }
}
