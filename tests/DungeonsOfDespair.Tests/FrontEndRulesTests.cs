/*
 * Checks front-end rules as plain calls, the way the scene nodes call them, without creating
 * engine objects. Audio: threat detection, music choice with a combat hold, cue throttling, a
 * loader cache that remembers failures, and JSON preference stores that clamp or fall back to
 * defaults. Visual: combat cue selection, affliction warning text, masonry age and fog by depth,
 * capped lamp flicker, spaced corner webs, and two stateful clocks that turn observed NPC and
 * creature state into bounded animation progress. The stateful objects are fed timestamps or
 * elapsed seconds in order, and each assertion depends on the calls before it.
 */
using DungeonsOfDespair.GameLogic;
using Xunit;

namespace DungeonsOfDespair.Tests;

/// <summary>Front-end rules that create no Godot object, called as the nodes call them.</summary>
public sealed class FrontEndRulesTests
{
    /// <summary>
    /// One restored state shared by the restored-branch checks, under which masonry age is 0,
    /// floor-20 lamps stay normal and webs are absent.
    /// </summary>
    static readonly RestorationSave Restored = new(1, true, 32, true, 32, 0, null);

    [Fact]
    public void MusicFollowsThreatFloorAndMenu()
    {
        // Of the five calls, only the first two report engagement. Changing floor 10 to 11 with
        // the same flags turns it off, and a false first flag turns it off even when the other
        // flags are true.
        Assert.Equal([true, true, false, false, false], new[] { AudioThreatPolicy.Engaged(true, 1, false, true), AudioThreatPolicy.Engaged(true, 10, true, false),
            AudioThreatPolicy.Engaged(true, 11, true, false), AudioThreatPolicy.Engaged(true, 2, false, false), AudioThreatPolicy.Engaged(false, 1, true, true) });

        var music = new MusicDirector();
        Assert.Equal(MusicTheme.Menu, music.Select(0, false, true, 0));
        // The director is stateful: combat chosen at 5000 still holds at 6999, and exploration
        // returns at 7000, 2000 after the last combat sighting.
        Assert.Equal(MusicTheme.Exploration, music.Select(5, false, false, 1000));
        Assert.Equal(MusicTheme.Combat, music.Select(5, true, false, 5000));
        Assert.Equal(MusicTheme.Combat, music.Select(5, false, false, 6999));
        Assert.Equal(MusicTheme.Exploration, music.Select(5, false, false, 7000));
        music.Select(5, true, false, 8000);
        // A new floor ends the combat hold at once, 100 after combat was seen.
        Assert.Equal(MusicTheme.Exploration, music.Select(6, false, false, 8100));
        // Floor 1 always plays Settlement music, even in combat; floor 33 plays Sanctuary and
        // floor 100 plays Royal.
        Assert.Equal(MusicTheme.Settlement, music.Select(1, true, false, 9000));
        Assert.Equal(MusicTheme.Sanctuary, music.Select(33, false, false, 20000));
        Assert.Equal(MusicTheme.Royal, music.Select(100, true, false, 30000));
    }

    [Fact]
    public void CueGateDropsRepeatsAndBurstsAndCacheRemembersFailures()
    {
        var gate = new AudioCueGate();
        Assert.True(gate.Allow("click", 100));
        // A repeated click 50 later is dropped, while new cues at 150 and 160 pass.
        Assert.False(gate.Allow("click", 150));
        Assert.True(gate.Allow("hit", 150));
        Assert.True(gate.Allow("swing", 160));
        // A fourth cue at 170, after three between 100 and 160, is dropped although it is new; by
        // 240 both error and click pass again.
        Assert.False(gate.Allow("error", 170));
        Assert.True(gate.Allow("error", 240));
        Assert.True(gate.Allow("click", 240));

        int calls = 0;
        // The loader counts its calls and throws for any path but "ok". Four gets make only two
        // loads, so both the failure (as null) and the success are cached.
        var cache = new AudioResourceCache<string>(path => { calls++; return path == "ok" ? "stream" : throw new IOException(); });
        Assert.Null(cache.Get("missing"));
        Assert.Null(cache.Get("missing"));
        Assert.Equal("stream", cache.Get("ok"));
        Assert.Equal("stream", cache.Get("ok"));
        Assert.Equal(2, calls);
    }

    [Fact]
    public void PreferenceStoresRoundTripNormalizeAndFallBack()
    {
        // A unique temporary folder isolates the preference files and is deleted in finally even
        // if an assertion fails.
        var dir = Path.Combine(Path.GetTempPath(), "dod-prefs-" + Guid.NewGuid());
        try
        {
            var audio = Path.Combine(dir, "audio-settings.json");
            Assert.Equal(new AudioPreferences(), AudioPreferencesStore.Load(audio));
            Assert.True(AudioPreferencesStore.Save(audio, new AudioPreferences(false, true, float.NaN, 1.7f, -0.2f)));
            // NaN becomes 0.8, 1.7 is clamped to 1 and −0.2 to 0, while the two flags round-trip
            // unchanged.
            Assert.Equal(new AudioPreferences(false, true, 0.8f, 1f, 0f), AudioPreferencesStore.Load(audio));
            File.WriteAllText(audio, "{\"Master\":1.5,\"SoundEnabled\":false}");
            // A partial file keeps the given fields, clamping Master 1.5 to 1, and defaults the
            // rest; a JSON null or broken text loads all defaults.
            Assert.Equal(new AudioPreferences(SoundEnabled: false, Master: 1f), AudioPreferencesStore.Load(audio));
            File.WriteAllText(audio, "null");
            Assert.Equal(new AudioPreferences(), AudioPreferencesStore.Load(audio));
            File.WriteAllText(audio, "{broken");
            Assert.Equal(new AudioPreferences(), AudioPreferencesStore.Load(audio));
            // Saving below an existing file's path fails by returning false rather than throwing.
            Assert.False(AudioPreferencesStore.Save(Path.Combine(audio, "x.json"), new AudioPreferences()));

            var visual = Path.Combine(dir, "visual-settings.json");
            // A missing visual file loads with flickering lights on, and corrupt JSON falls back
            // to the same default.
            Assert.True(VisualPreferencesStore.Load(visual).FlickeringLights);
            Assert.True(VisualPreferencesStore.Save(visual, new VisualPreferences(false)));
            Assert.False(VisualPreferencesStore.Load(visual).FlickeringLights);
            File.WriteAllText(visual, "[1,");
            Assert.True(VisualPreferencesStore.Load(visual).FlickeringLights);
            Assert.False(VisualPreferencesStore.Save(Path.Combine(visual, "x.json"), new VisualPreferences()));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void CombatSoundsFollowEventsOncePerCueInOrder()
    {
        CombatEvent[] events = [new(CombatEventKind.Attack, "fists"), new(CombatEventKind.Hit, "fists"), new(CombatEventKind.Attack, "fists"),
            new(CombatEventKind.Miss, null), new(CombatEventKind.Attack, "wooden_club"), new(CombatEventKind.Attack, "iron_sword"),
            new(CombatEventKind.WeaponBroken, "iron_sword"), new(CombatEventKind.CreatureDied, null)];
        // Eight events give seven sounds: the second fists Attack adds no repeat Fist cue, so each
        // cue appears once in the order it is first seen.
        Assert.Equal([CombatSound.Fist, CombatSound.Hit, CombatSound.Miss, CombatSound.Wood, CombatSound.Metal, CombatSound.Break, CombatSound.Death],
            CombatSoundSelection.Select(events));
    }

    [Fact]
    public void AfflictionWarningShowsListsAndPulses()
    {
        // Only the first argument set shows the warning; each of the other four changes one
        // argument and hides it.
        Assert.Equal([true, false, false, false, false], new[] { AfflictionWarningText.Visible(true, true, false, 1), AfflictionWarningText.Visible(false, true, false, 1),
            AfflictionWarningText.Visible(true, false, false, 1), AfflictionWarningText.Visible(true, true, true, 1), AfflictionWarningText.Visible(true, true, false, 0) });
        Assert.Equal("", AfflictionWarningText.Format([]));
        // Venom and Disease lines show an attribute penalty, AGI −2 and STR −1, while the Poison
        // line shows only its action count.
        Assert.Equal("AFFLICTED\nVenom · 3 actions · AGI −2\nDisease · 4 actions · STR −1\nPoison · 5 actions",
            AfflictionWarningText.Format([new(AfflictionKind.Venom, 3, 0, 2), new(AfflictionKind.Disease, 4, 1, 1), new(AfflictionKind.Poison, 5, 0, 3)]));
        // Opacity rises linearly here: 0.3 at phase 0, plus 0.25 gives 0.55, plus 0.5 gives 0.8.
        Assert.Equal(0.3f, AfflictionWarningText.Opacity(0), 4);
        Assert.Equal(0.55f, AfflictionWarningText.Opacity(0.25), 4);
        Assert.Equal(0.8f, AfflictionWarningText.Opacity(0.5), 4);
    }

    [Fact]
    public void MasonryAgeAndFogFollowDepthAndRestoration()
    {
        Assert.Equal(0.18f, MasonryAppearance.Age(17, new RestorationSave(1, false, 0, false, 0, 0, null)), 4);
        Assert.Equal(0f, MasonryAppearance.Age(17, Restored));
        // Depth tiers are 0 at Level 2, 1 at Level 32 and 2 at Level 65, and unrestored fog never
        // decreases over the listed floors.
        Assert.Equal([0f, 1f, 2f], new[] { 2, 32, 65 }.Select(AtmosphereVisualPolicy.Depth));
        float[] fog = [.. new[] { 2, 32, 35, 65, 68, 98 }.Select(f => AtmosphereVisualPolicy.Fog(f, null))];
        Assert.Equal(fog.Order(), fog);
        Assert.Equal(0.0008f, AtmosphereVisualPolicy.Fog(20, Restored));
        // Restored fog on Level 33 takes its value from RestorationRules.Appearance.
        Assert.Equal(RestorationRules.Appearance(33, Restored).Fog, AtmosphereVisualPolicy.Fog(33, Restored));
    }

    [Fact]
    public void LampsCapFlickerAndRepairWhileWebsStaySpacedInCorners()
    {
        // 2x2 rooms in a 60x60 grid: every room cell is a corner, every sixth-grid lamp cell walkable.
        var map = new DungeonMap([.. Enumerable.Range(0, 60).Select(y => new string([.. Enumerable.Range(0, 60).Select(x => x % 3 != 0 && y % 3 != 0 ? '.' : '#')]))]);
        const int floor = 59;
        // raw holds each lamp's condition before the cap. Fixtures keeps the same number of
        // non-normal lamps while flickering ones are held at the maximum, so the excess becomes
        // another non-normal condition rather than normal.
        var raw = DungeonAtmosphere.Lamps(map, floor).Select(l => AtmosphereVisualPolicy.Condition(floor, l.Position)).ToArray();
        var lamps = AtmosphereVisualPolicy.Fixtures(map, floor, null);
        Assert.True(raw.Count(c => c == LampCondition.Flickering) > AtmosphereVisualPolicy.MaximumFlickeringFixtures);
        Assert.Equal(AtmosphereVisualPolicy.MaximumFlickeringFixtures, lamps.Count(l => l.Condition == LampCondition.Flickering));
        Assert.Equal(raw.Count(c => c != LampCondition.Normal), lamps.Count(l => l.Condition != LampCondition.Normal));
        // On a restored floor every lamp is normal.
        Assert.All(AtmosphereVisualPolicy.Fixtures(map, 20, Restored), l => Assert.Equal(LampCondition.Normal, l.Condition));

        var webs = AtmosphereVisualPolicy.Webs(map, floor, null);
        // Webs fill exactly the maximum and come back identical on a second call; each has solid
        // squares on both its wall and side directions and sits at least 4 squares from every
        // other web.
        Assert.Equal(AtmosphereVisualPolicy.MaximumWebs, webs.Count);
        Assert.Equal(webs, AtmosphereVisualPolicy.Webs(map, floor, null));
        foreach (var web in webs)
        {
            Assert.All(new[] { web.Wall, web.Side }, d => Assert.False(map.IsWalkable(new(web.Position.X + CardinalDirections.Step(d).X, web.Position.Y + CardinalDirections.Step(d).Y))));
            Assert.All(webs.Where(o => o != web), o => Assert.True(DungeonAtmosphere.Distance(o.Position, web.Position) >= 4));
        }
        Assert.Empty(AtmosphereVisualPolicy.Webs(map, 20, Restored));
        // No webs appear on restored Level 20 or on Level 33.
        Assert.Empty(AtmosphereVisualPolicy.Webs(map, 33, null));

        // A non-flickering lamp holds a steady 2, while a flickering one moves within the given
        // bands at these two times.
        Assert.Equal(2f, AtmosphereVisualPolicy.Flicker(0.45, 0, false));
        Assert.InRange(AtmosphereVisualPolicy.Flicker(10, 0, true), 1.7f, 1.96f);
        Assert.InRange(AtmosphereVisualPolicy.Flicker(0.45, 0, true), 0.4f, 0.6f);
    }

    [Fact]
    public void StoryGesturePicksOneCueAndRunsItsCourse()
    {
        var clock = new StoryNpcPoseClock();
        // The first observation starts Unlock; a later Play of the same gesture does not start
        // another.
        clock.ObserveWarrior(true, true, true);
        Assert.Equal((StoryGesture.Unlock, 1), (clock.Gesture, clock.GesturesStarted));
        clock.Play(StoryGesture.Unlock);
        clock.Advance(0.7, true);
        clock.Advance(-5, true);
        // A negative advance changes nothing, so the amount stays 1 and idle time stays 0.7.
        Assert.Equal((1, 1f, 0.7), (clock.GesturesStarted, clock.Amount, clock.IdleTime));
        clock.Advance(0.7, false);
        // Advancing with false ends the gesture, resets the amount to 0 and leaves idle time at
        // 0.7.
        Assert.Equal((false, 0f, 0.7), (clock.Active, clock.Amount, clock.IdleTime));

        var escort = new StoryNpcPoseClock(released: true);
        escort.ObserveWarrior(true, true, false);
        // A released clock turns the same warrior signals into Reunion.
        Assert.Equal(StoryGesture.Reunion, escort.Gesture);
        var relief = new StoryNpcPoseClock();
        relief.ObserveWarrior(true, false, false);
        relief.Advance(2, false);
        relief.ObserveWarrior(true, false, false);
        // Observing Relief again two seconds later still counts a single gesture start.
        Assert.Equal((StoryGesture.Relief, 1), (relief.Gesture, relief.GesturesStarted));
    }

    [Fact]
    public void CreatureClockTurnsObservedStateIntoBoundedClips()
    {
        Assert.True(CreatureAnimationClock.Supports("goblin"));
        Assert.False(CreatureAnimationClock.Supports("deep_nether_heather"));
        // Supported creatures have animation clocks; stone_golem moves over 0.32 seconds.
        Assert.Equal(0.32, new CreatureAnimationClock("stone_golem").MovementSeconds);

        var lich = new CreatureAnimationClock("dread_lich");
        // The first observation only records a baseline and reports no change.
        Assert.Equal(default, lich.Observe(1, 10, new(1, 1), true));
        Assert.Equal(new CreatureVisualChange(true, false, false), lich.Observe(2, 8, new(2, 1), true, magicalAttack: true));
        lich.Observe(2, 8, new(2, 1), true, magicalAttack: true);
        // Repeating the same observation starts no second attack or cast.
        Assert.Equal((1, 1, true, true), (lich.AttacksStarted, lich.CastsStarted, lich.Casting, lich.Active));
        lich.Advance(0.12);
        Assert.Equal(1f, lich.Attack, 4);
        lich.Advance(0.12);
        // Two 0.12 steps finish the attack, the cast and the move, leaving the clock idle.
        Assert.Equal((false, false, 1f), (lich.Casting, lich.Active, lich.MoveProgress));
        Assert.True(lich.Observe(3, 0, new(2, 1), false).Died);
        Assert.True(lich.Active);
        lich.Advance(0.42);
        Assert.Equal((true, false, 1f), (lich.DeathComplete, lich.Active, lich.Death));
        // Hitpoints rising from 0 to 5 report a revival and reset death progress.
        Assert.True(lich.Observe(4, 5, new(2, 1), false).Revived);
        Assert.Equal((0f, false), (lich.Death, lich.Active));

        var lizard = new CreatureAnimationClock("acid_lizardman");
        lizard.Observe(1, 10, new(1, 1), false);
        lizard.Observe(2, 10, new(1, 1), true, corroded: true, magicalAttack: true);
        // A corroded magical attack starts the acid effect and no cast.
        Assert.Equal((1, 0, false), (lizard.AcidStarted, lizard.CastsStarted, lizard.Casting));
        var fallen = new CreatureAnimationClock("goblin");
        fallen.Observe(1, 0, new(1, 1), false);
        // A creature first observed with 0 hitpoints is shown fully dead at once.
        Assert.True(fallen.DeathComplete);
    }
}
