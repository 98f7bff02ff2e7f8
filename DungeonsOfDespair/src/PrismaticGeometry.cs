/*
 * Places the Great Sorcerer figure and its speak label at his sanctuary position, unless the
 * session world reports his trial as active.
 */
using DungeonsOfDespair.GameLogic;
using Godot;

namespace DungeonsOfDespair;

/// <summary>Great Sorcerer in peaceful mode; he is not placed while his trial is active.</summary>
public static class PrismaticGeometry
{
    public static void Build(Node3D parent)
    {
        // A null World counts as no active trial, so the figure is still placed.
        if (GameSession.World?.SorcererTrialActive == true)
            return;
        Node3D sorcerer = new()
        {
            Name = "GreatSorcerer",
            Position = DungeonGeometry.WorldPosition(PrismaticSanctuary.Sorcerer)
        };
        parent.AddChild(sorcerer);
        // The figure is turned half a turn about Y, and the label floats 2.65 above the node.
        sorcerer.AddChild(new StoryNpcRig("great-sorcerer", false, false, false) { Rotation = new Vector3(0, Mathf.Pi, 0) });
        sorcerer.AddChild(new Label3D
        {
            Text = "GREAT SORCERER\nE · SPEAK",
            Position = new Vector3(0, 2.65f, 0),
            FontSize = 24,
            PixelSize = .004f,
            Modulate = new Color(.8f, .95f, 1f, 1)
        });
    }
}
