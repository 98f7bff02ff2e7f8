/*
 * Plays looping background music and short sound effects through Godot, and keeps the player's
 * audio settings in a JSON file. _Ready finds the settings path, loads the settings, makes sure
 * the "Music" and "Sound Effects" buses exist, creates two music players and four effect players,
 * and hooks every Button and TabBar that joins the scene tree so it plays a click. Every 0.25 s,
 * _Process asks the director for a theme based on the menu state, the floor and whether the player
 * is engaged. When the theme changes, the new track crossfades in on the quieter music player.
 */
using System;
using DungeonsOfDespair.GameLogic;
using Godot;

namespace DungeonsOfDespair;

public partial class GameAudio : Node
{
    public static GameAudio Instance { get; private set; }
    /// <summary>
    /// The two music players take turns for crossfades, and the four effect players are reused in
    /// rotation.
    /// </summary>
    readonly AudioStreamPlayer[] music = new AudioStreamPlayer[2], effects = new AudioStreamPlayer[4];
    readonly MusicDirector director = new();
    readonly AudioCueGate gate = new();
    readonly AudioResourceCache<AudioStream> cache = new(path => ResourceLoader.Exists(path) ? ResourceLoader.Load<AudioStream>(path, null, ResourceLoader.CacheMode.Reuse) : null);
    bool fading, menu = true;
    int active, effectIndex;
    /// <summary>
    /// saveDelay is -1 when no save is pending; otherwise it counts down seconds to a delayed save.
    /// </summary>
    double poll, saveDelay = -1;
    float fade, oldGain;
    readonly float[] gains = new float[2];
    public MusicTheme? CurrentTheme { get; private set; }
    public int MusicStarts { get; private set; }
    public int EffectStarts { get; private set; }
    public AudioPreferences Preferences { get; private set; } = new(true, true, 0.8f, 0.5f, 0.7f);
    public string PreferencesPath { get; private set; } = "";

    public override void _Ready()
    {
        Instance = this;
        // Always keeps music polling and crossfades running while the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        string argument = System.Array.Find(LaunchArguments.Read(), value => value.StartsWith("--save-test-id="));
        // The value after the prefix becomes a folder name, so anything that is not a GUID is
        // rejected before any path is built.
        if (argument != null && !Guid.TryParse(argument[15..], out _))
            throw new InvalidOperationException("Invalid audio validation namespace.");
        PreferencesPath = ProjectSettings.GlobalizePath(argument == null ? "user://audio-settings.json" : "user://validation/" + argument[15..] + "/audio-settings.json");
        Preferences = AudioPreferencesStore.Load(PreferencesPath);
        foreach (string bus in new[] { "Music", "Sound Effects" })
            if (AudioServer.GetBusIndex(bus) < 0)
            {
                AudioServer.AddBus();
                // AddBus appends, so the new bus is the last index.
                int index = AudioServer.BusCount - 1;
                AudioServer.SetBusName(index, bus);
                AudioServer.SetBusSend(index, "Master");
            }
        for (int i = 0; i < music.Length; i++) { music[i] = new AudioStreamPlayer { Bus = "Music", VolumeDb = -80, MaxPolyphony = 1 }; AddChild(music[i]); }
        for (int i = 0; i < effects.Length; i++) { effects[i] = new AudioStreamPlayer { Bus = "Sound Effects", MaxPolyphony = 1 }; AddChild(effects[i]); }
        GetTree().NodeAdded += WireControl;
        ApplyPreferences();
        RefreshMusic();
    }

    void WireControl(Node node)
    {
        // The meta flag stops a node that is added to the tree again from getting a second handler
        // and playing two clicks.
        if (node is Button button && !button.HasMeta("audio_wired"))
        {
            button.SetMeta("audio_wired", true);
            button.Pressed += () => { if (!button.Disabled) PlayEffect("click"); };
        }
        if (node is TabBar tabs && !tabs.HasMeta("audio_wired"))
        {
            tabs.SetMeta("audio_wired", true);
            tabs.TabClicked += _ => PlayEffect("click");
        }
    }

    public void SetMenu(bool value) { menu = value; poll = 0; RefreshMusic(); }
    public void SetPreferences(AudioPreferences value, bool persist = true)
    {
        Preferences = value.Normalized(); ApplyPreferences(); RefreshMusic();
        // Without persist, every call resets the timer to 0.3 s, so a run of slider changes is
        // written once, after the last one.
        if (persist) SavePreferences(); else saveDelay = .3d;
    }
    public void SavePreferences()
    {
        saveDelay = -1d;
        if (!AudioPreferencesStore.Save(PreferencesPath, Preferences))
            GD.PushWarning("Audio preferences could not be saved; current settings remain active.");
    }
    void ApplyPreferences()
    {
        // A volume of zero also mutes the bus, so silence does not depend on the -80 dB floor.
        void Bus(string name, float volume, bool enabled) { int i = AudioServer.GetBusIndex(name); AudioServer.SetBusVolumeDb(i, Db(volume)); AudioServer.SetBusMute(i, !enabled || volume == 0); }
        Bus("Master", Preferences.Master, true);
        Bus("Music", Preferences.Music, Preferences.MusicEnabled);
        Bus("Sound Effects", Preferences.Sound, Preferences.SoundEnabled);
        if (!Preferences.MusicEnabled)
        {
            foreach (var player in music) player.Stop();
            // Clearing CurrentTheme makes the next RefreshMusic start a track again once music is
            // turned back on.
            CurrentTheme = null; fading = false; gains[0] = gains[1] = 0;
        }
        if (!Preferences.SoundEnabled)
            foreach (var player in effects) player.Stop();
    }
    /// <summary>
    /// Volumes at or below 0.0001 map to -80 dB, which is the value the music players start at.
    /// </summary>
    static float Db(float value) => value <= .0001f ? -80 : Mathf.LinearToDb(value);
    bool Engaged(CombatEncounter e)
    {
        var p = e.Player.State.Position;
        if (!e.Player.IsAlive) return false;
        // An active trial counts as engaged whether or not any creature is near.
        if (GameSession.World?.TrialActive == true) return true;
        foreach (var c in e.Creatures)
            if (c.IsAlive && AudioThreatPolicy.Engaged(c.IsAlive, DungeonAtmosphere.Distance(c.Position, p), c.Awareness is CreatureAwareness.Aware or CreatureAwareness.Pursuing, e.Map.CanTraverse(c.Position, p))) return true;
        return GameSession.World?.HeatherHostile == true && e.HeatherActor != null && DungeonAtmosphere.Distance(e.HeatherActor.Position, p) <= 10;
    }
    public void RefreshMusic()
    {
        var e = menu ? null : GameSession.Current;
        var theme = director.Select(e?.Floor ?? 0, e != null && Engaged(e), menu || e == null, Time.GetTicksMsec());
        // An unchanged theme returns early, so polling every 0.25 s does not restart the track.
        if (!Preferences.MusicEnabled || CurrentTheme == theme) return;
        var stream = Load("res://Assets/Audio/" + theme.ToString().ToLowerInvariant() + ".wav");
        if (stream == null)
        {
            foreach (var player in music) player.Stop();
            // The missing theme is still recorded, so later polls do not try to load it again.
            CurrentTheme = theme; fading = false; return;
        }
        if (stream is AudioStreamWav wav)
        {
            wav.LoopMode = AudioStreamWav.LoopModeEnum.Forward;
            wav.LoopBegin = 0;
            // The loop end is in samples, for example 2.5 s at 44100 Hz gives 110250.
            wav.LoopEnd = (int)Math.Round(wav.GetLength() * wav.MixRate);
        }
        // next is the louder player, which is the one being heard. For example, gains [1, 0] gives
        // next 0 and active 1. The new track then fades in on player 1 while player 0 fades out
        // from 1.
        int next = gains[0] >= gains[1] ? 0 : 1;
        active = 1 - next;
        music[active].Stop(); gains[active] = 0f; oldGain = gains[next];
        music[active].Stream = stream;
        music[active].VolumeDb = -80f;
        music[active].Play();
        MusicStarts++;
        CurrentTheme = theme; fade = 0f; fading = true;
    }
    public AudioStream Load(string path) => cache.Get(path);
    public int PlayEffect(string cue)
    {
        if (!Preferences.SoundEnabled || Preferences.Sound == 0 || Preferences.Master == 0 || cue is not ("click" or "error" or "coins" or "equip" or "swing" or "spell" or "confirm" or "loot" or "gate" or "impact" or "potion" or "hit")) return 0;
        if (!gate.Allow(cue, Time.GetTicksMsec())) return 0;
        var stream = Load("res://Assets/Audio/" + cue + ".wav");
        if (stream == null) return 0;
        // After four effects the rotation wraps around, so a fifth effect cuts off the oldest one.
        var player = effects[effectIndex++ % effects.Length];
        player.Stop(); player.Stream = stream; player.Play(); EffectStarts++;
        // Returns the WAV data length in bytes, 1 for other stream types, and 0 when nothing was
        // played.
        return stream is AudioStreamWav wav ? wav.Data.Length : 1;
    }
    public override void _Process(double delta)
    {
        if (saveDelay >= 0 && (saveDelay -= delta) <= 0) SavePreferences();
        // SetMenu sets poll to 0, so the theme is checked again on the next frame.
        if ((poll -= delta) <= 0) { poll = .25; RefreshMusic(); }
        if (!fading) return;
        // Dividing by 0.8 makes the crossfade last 0.8 s; at 60 fps that is about 48 frames.
        fade = Math.Min(1f, fade + (float)delta / .8f);
        gains[active] = fade; gains[1 - active] = oldGain * (1f - fade);
        music[active].VolumeDb = Db(gains[active]); music[1 - active].VolumeDb = Db(gains[1 - active]);
        if (fade >= 1f) { music[1 - active].Stop(); fading = false; }
    }
    public override void _ExitTree()
    {
        // A pending delayed save is written before the node leaves the tree, so the change is not
        // lost.
        if (saveDelay >= 0) SavePreferences();
        GetTree().NodeAdded -= WireControl; Instance = null;
    }
}
