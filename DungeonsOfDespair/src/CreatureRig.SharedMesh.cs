/*
 * Holds one static low-poly sphere mesh that every CreatureRig instance shares.
 */
using Godot;

namespace DungeonsOfDespair
{
    public partial class CreatureRig : Godot.Node3D
    {
        private static readonly Mesh TrollFlesh = new SphereMesh { Radius = 1f, Height = 2f, RadialSegments = 10, Rings = 4 };
    }
}
