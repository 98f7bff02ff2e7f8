/*
 * Turns combat events and spell casts into short sound cues and plays each one through the shared
 * game audio effects. Cues are first reduced to a small set of effect keys. Counters record
 * successful playback for inspection. Synthesize separately renders a list of cues into a
 * half-second 16-bit mono wave built from tone and noise.
 */
using Godot; using System; using System.Collections.Generic; using System.Linq;
using DungeonsOfDespair.GameLogic;
namespace DungeonsOfDespair;
public partial class CombatAudio : Node {
 /// <summary>
 /// These only change when GameAudio reports a positive byte count, so a missing audio instance
 /// leaves them untouched.
 /// </summary>
 public int PlaybackRequests {get;private set;} public int LastSampleBytes {get;private set;} public IReadOnlyList<CombatSound> LastSelected {get;private set;}= Array.Empty<CombatSound>();
 public void Play(IReadOnlyList<CombatEvent> events)=>PlayCues(CombatSoundSelection.Select(events));
 /// <summary>
 /// A spell id that is not listed still plays the Light cue on success. Any failure plays
 /// SpellFailure, whatever the id.
 /// </summary>
 public void PlaySpell(string id,bool success)=>PlayCues([success?id switch{"minor_healing"=>CombatSound.Healing,"magic_bolt"=>CombatSound.Bolt,"stone_skin"=>CombatSound.Protection,_=>CombatSound.Light}:CombatSound.SpellFailure]);
 /// <summary>
 /// Several cues share one effect key. For example, Fist, Wood, Metal and Miss all play "swing".
 /// </summary>
 void PlayCues(IReadOnlyList<CombatSound> cues){LastSelected=cues; foreach(var cue in cues){string key=cue switch{CombatSound.Fist or CombatSound.Wood or CombatSound.Metal or CombatSound.Miss=>"swing",CombatSound.Hit=>"hit",CombatSound.Death=>"impact",CombatSound.Break or CombatSound.SpellFailure=>"error",_=>"spell"}; int bytes=GameAudio.Instance?.PlayEffect(key)??0; if(bytes>0){PlaybackRequests++;LastSampleBytes=bytes;}}}
 public void ToggleMute(){GameSession.SoundMuted=!GameSession.SoundMuted;}
 /// <summary>
 /// The buffer holds 11,025 samples, which is 0.5 s at 22,050 Hz. Each cue starts 0.055 s after the
 /// previous one, so cue 1 begins at sample 1,212. The noise generator restarts from the same seed
 /// for every cue.
 /// </summary>
 public static AudioStreamWav Synthesize(IReadOnlyList<CombatSound> cues){var sample=new double[11_025]; for(int c=0;c<cues.Count;c++){var cue=cues[c]; int offset=(int)(22_050 * c*0.055); uint state=13_579u;
 	// Each cue lasts at most 3,528 samples (0.16 s) and is cut off at the buffer's end. The
 	// envelope ramps up over 3 ms and then decays, more slowly for Death. The mix value sets the
 	// share of noise.
 	for(int i=0;i<3_528 && offset+i<sample.Length;i++){double t=i/(double)22_050; state=unchecked(state*1_664_525u+1_013_904_223u); double noise=(state/(double)uint.MaxValue)*2-1; double freq=cue switch{CombatSound.Healing=>440+t*1500,CombatSound.Bolt=>880-t*2500,CombatSound.Protection=>220,CombatSound.Light=>660+t*900,CombatSound.SpellFailure=>150-t*400,CombatSound.Fist=>95,CombatSound.Wood=>180,CombatSound.Metal=>740,CombatSound.Hit=>70,CombatSound.Miss=>330,CombatSound.Break=>1100,_=>135-t*450}; double tone=Math.Sin(2*Math.PI*freq*t); double mix=cue is CombatSound.Miss or CombatSound.Break ? 0.8 : cue==CombatSound.Metal ? 0.15 : 0.4; double env=Math.Min(1,t/.003)*Math.Exp(-t*(cue==CombatSound.Death?20:35)); sample[offset+i]+=.25*env*(tone*(1-mix)+noise*mix);}}
 // Samples are clamped to ±0.8 before scaling. They are written low byte first, as 16-bit PCM.
 var data=new byte[sample.Length*2]; for(int i=0;i<sample.Length;i++){short v=(short)(Math.Clamp(sample[i],-.8,.8)*32767); data[i*2]=(byte)(v&255); data[i*2+1]=(byte)((v>>8)&255);} return new(){Format=AudioStreamWav.FormatEnum.Format16Bits,MixRate=22_050,Stereo=false,Data=data};}
}
/// <summary>
/// Any event kind not listed maps to Death. Distinct drops repeated sounds but keeps them in
/// first-seen order.
/// </summary>
public static class CombatSoundSelection { public static IReadOnlyList<CombatSound> Select(IReadOnlyList<CombatEvent> events)=>events.Select(e=>e.Kind switch{CombatEventKind.Attack=>e.WeaponId=="fists"?CombatSound.Fist:e.WeaponId=="wooden_club"?CombatSound.Wood:CombatSound.Metal,CombatEventKind.Hit=>CombatSound.Hit,CombatEventKind.Miss=>CombatSound.Miss,CombatEventKind.WeaponBroken=>CombatSound.Break,_=>CombatSound.Death}).Distinct().ToArray(); }
