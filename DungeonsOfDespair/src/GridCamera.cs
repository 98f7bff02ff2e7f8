/*
 * Sets up a first-person grid camera. _Ready attaches the eye camera and a dim head light. Snap
 * places the node exactly on the player's tile and facing. Animate tweens one step or quarter turn
 * and then snaps to that same state. SetIlluminated retunes the light from session flags, so it
 * must run after _Ready has created the light.
 */
using Godot;
using DungeonsOfDespair.GameLogic;

namespace DungeonsOfDespair;

public partial class GridCamera : Node3D
{
    public bool IsAnimating { get; private set; }
    public bool IsIlluminated { get; private set; }
    Tween? animation;
    OmniLight3D? light;

    public void SetIlluminated(bool active)
    {
        // Night sight forces the light on even when the caller passes false, and it also switches
        // to the bluer colour.
        bool nightSight = GameSession.Current?.Player.NightSight == true;
        active |= nightSight;
        IsIlluminated = active;
        light!.LightColor = nightSight
            ? new Color(0.58f, 0.78f, 1.00f, 1)
            : new Color(0.76f, 0.84f, 1.00f, 1);
        bool super = active && GameSession.Current?.Player.SuperIlluminated == true;
        // On these listed floors an active light is dimmer and shorter-ranged (energy 0.65, range
        // 14), and these values take precedence over the super-illuminated ones.
        bool hall = GameSession.Current?.Floor is 1 or 33 or 34 or 66 or 67 or 100;
        float energy = hall ? 0.65f : super ? 3.2f : 1.6f;
        // The inactive values match the defaults set in _Ready.
        light.LightEnergy = active ? energy : 0.55f;
        light.OmniRange = active ? (hall ? 14 : super ? 60 : 45) : 6.5f;
        light.OmniAttenuation = active ? (hall ? 1.25f : 0.35f) : 1.5f;
        light.ShadowEnabled = active;
        light.Position = active
            ? new Vector3(0, 1.65f, -0.25f)
            : Vector3.Up * 1.9f;
    }

    public override void _Ready()
    {
        AddChild(new Camera3D
        {
            Name = "Eyes", Position = Vector3.Up * 1.65f, Current = true,
            Fov = 75, Near = 0.05f, Far = 65
        });
        light = new OmniLight3D
        {
            Position = Vector3.Up * 1.9f,
            LightColor = new Color(0.76f, 0.84f, 1.00f, 1), LightEnergy = 0.55f,
            OmniRange = 6.5f, OmniAttenuation = 1.5f
        };
        AddChild(light);
    }

    public void Snap(PlayerState state)
    {
        Position = DungeonGeometry.WorldPosition(state.Position);
        // Each facing step subtracts a quarter turn of yaw, so a facing value of 2 gives -π.
        Rotation = new Vector3(0, -(int)state.Facing * Mathf.Pi / 2, 0);
    }

    public void Animate(PlayerState state, MovementCommand command)
    {
        IsAnimating = true;
        animation = CreateTween().SetTrans(Tween.TransitionType.Sine)
            .SetEase(Tween.EaseType.InOut);
        if (command is MovementCommand.TurnLeft or MovementCommand.TurnRight)
        {
            float target = Rotation.Y + (command == MovementCommand.TurnRight ? -1 : 1) * Mathf.Pi / 2;
            animation.TweenProperty(this, "rotation:y", target, 0.15);
        }
        else
        {
            animation.TweenProperty(this, "position", DungeonGeometry.WorldPosition(state.Position),
                0.2);
        }
        // Snapping on finish discards tween rounding and sets the final pose from state, so state
        // must already hold the position and facing after the move.
        animation.Finished += () => { Snap(state); IsAnimating = false; };
    }

    public override void _ExitTree() => animation?.Kill();
}
