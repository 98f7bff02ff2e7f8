/*
 * Serialises saves of GameSession.World into numbered LocalSaveStore slots, one at a time. It
 * keeps a binding (world, Slot and a fingerprint token of the snapshot last loaded or saved) and
 * compares that token with the slot's current token to refuse overwriting a slot that changed
 * elsewhere. Initialize creates Catalog and Store; RunSave calls it first. A matching autosave
 * arriving mid-save sets queuedAutosave, and RunSave loops once more.
 */
using System;using System.Threading.Tasks;using DungeonsOfDespair.GameLogic;using DungeonsOfDespair.GameLogic.Persistence;using System.Diagnostics;using Godot;using Array=System.Array;using Environment=System.Environment;
namespace DungeonsOfDespair;
public static class SaveCoordinator
{
 public static LootCatalog? Catalog{get;private set;}
 public static LocalSaveStore? Store{get;private set;}
 public static string Activity{get;set;}="Processing saves…";
 /// <summary>
 /// The setter throws while saving. RunSave writes the backing field directly for that reason.
 /// </summary>
 public static int? Slot{get=>slot;set{if(saving)throw new InvalidOperationException("Cannot change save destination while saving.");slot=value;}}static int? slot;
 public static bool PendingArrivalSave{get;set;}
 public static bool InitialOverwriteAuthorized{get;set;}
 public static bool MenuBusy{get;set;}
 public static bool Busy=>saving||MenuBusy;
 public static double LastCaptureMilliseconds{get;private set;}
 public static event Action? SaveCompleted;

 static bool saving;static Task<string>? runningSave;
 static WorldSession? savingWorld;static int savingSlot;static bool queuedAutosave;
 static WorldSession? boundWorld;static string? activeToken;

 // Keep the bound save destination when the trial continues into a new
 // world session.
 public static void TrialHandoff(WorldSession previous,WorldSession next)
 {if(next.ContinuesTrialSession(previous)&&ReferenceEquals(boundWorld,previous))boundWorld=next;}
 /// <summary>
 /// Backup loads clear both the token and Slot, so IsBoundSlot is false and autosave refuses
 /// occupied slots until a manual save rebinds.
 /// </summary>
 public static void Loaded(WorldSession world,SessionSave source,int slot,bool backup){boundWorld=world;activeToken=backup?null:WorldSession.SnapshotFingerprint(source,Catalog!);Slot=backup?null:slot;}
 public static bool IsBoundSlot(WorldSession world,int destination)=>ReferenceEquals(boundWorld,world)&&Slot==destination&&activeToken!=null&&!RequireEmptyRescueSlot;
 // True when the bound slot still holds a valid save with the token this
 // world was loaded from or last saved as.
 public static bool HasVerifiedRollback(WorldSession world,int slot)=>ReferenceEquals(boundWorld,world)&&Slot==slot&&activeToken!=null
  &&Store!.Inspect(slot) is {Status:"Valid"} info&&info.Token==activeToken;
 public static bool RequireEmptyRescueSlot{get;set;}

 public static bool Initialized=>Store!=null;
 public static void Initialize()
 {if(Array.Exists(LaunchArguments.Read(),a=>a=="--save-timings"))SaveTimings.Listener.Value=(stage,ms,files)=>GD.Print($"SAVE_TIMING {stage}: {ms:F2} ms; files={files}; thread={Environment.CurrentManagedThreadId}");
  if(Initialized)return;
  Catalog=LootCatalog.FromJson(FileAccess.GetFileAsString("res://GameData/loot-tables.json"));
  var test=Array.Find(LaunchArguments.Read(),arg=>arg.StartsWith("--save-test-id="));
  if(test!=null&&!Guid.TryParse(test[15..],out _))throw new InvalidOperationException("Invalid disposable test identity.");
  Store=new LocalSaveStore(ProjectSettings.GlobalizePath(test==null?"user://saves":"user://validation/"+test[15..]+"/saves"),Catalog);
 }

 // Slot inspection and writing run off the main thread; the bound token is
 // replaced only after the write succeeds. An autosave for the same world and
 // slot that arrives during a save is queued and rerun once it finishes.
 public static Task<string> Save(int destinationSlot,bool overwrite,bool automatic=false,SavePermit? permit=null,bool fromMenu=false)
 {var world=GameSession.World;if(world?.Player.AllowsSave(automatic)==false)return Task.FromResult("Autosave Off. Use F5 to save manually.");if(world?.TrialActive==true)return Task.FromResult("Saving is prohibited during the trial.");
  // The queued autosave shares the running task, so it receives the result of the final loop pass.
  if(saving){if(automatic&&ReferenceEquals(world,savingWorld)&&destinationSlot==savingSlot){queuedAutosave=true;return runningSave!;}return Task.FromResult("A save operation is already running.");}
  if(MenuBusy&&!fromMenu)
   return Task.FromResult("Save deferred: finish the active save/load menu operation first.");
  SaveOperationGuard.SuspendGameplayClock();
  // queuedAutosave is reset so a stale request from an earlier save cannot trigger an extra pass.
  saving=true;savingWorld=world;savingSlot=destinationSlot;queuedAutosave=false;Activity="Saving…";return runningSave=RunSave(destinationSlot,overwrite,automatic,permit);
 }

 static async Task<string> RunSave(int destinationSlot,bool overwrite,bool automatic,SavePermit? permit)
 {try{Initialize();var world=savingWorld??throw new InvalidOperationException("No active character to save.");string result;SlotInfo info;Stopwatch watch;string fingerprint;
 do
 {
  queuedAutosave=false;
  if(!ReferenceEquals(world,GameSession.World))throw new InvalidOperationException("Character changed; save canceled.");
  // Autosave only writes to the currently bound slot.
  if(automatic&&Slot!=destinationSlot)return "Autosave refused: destination is not the active slot.";
  info=await Task.Run(()=>Store!.Inspect(destinationSlot));
  // In rescue mode, autosaves and any non-empty slot are refused, and overwrite is then forced
  // false.
  if(RequireEmptyRescueSlot){if(automatic||info.Status!="Empty")return world.EditionRelocated?"Free-edition relocation is unsaved. Choose an EMPTY slot to preserve the original deep-floor save and backup.":"World upgrade is unsaved. Choose an EMPTY slot to preserve the original save and backup.";}
  if(RequireEmptyRescueSlot)overwrite=false;
  // The slot token differs from the bound token, so the slot was rewritten since load or the last
  // save.
  if(ReferenceEquals(boundWorld,world)&&Slot==destinationSlot&&activeToken!=null&&activeToken!=info.Token)return "Save refused: the active slot changed. Preserve this session in an empty slot.";
  if(automatic&&info.Status!="Empty"&&(!ReferenceEquals(boundWorld,world)||activeToken==null)) return "Autosave refused: no verified loaded snapshot for this occupied slot. Use F5.";
  // A supplied permit applies to the first pass only. The last step of the loop clears it and sets
  // overwrite, so queued passes build a permit from fresh inspection.
  var permission=permit??new SavePermit(info.Token,overwrite);
  watch=Stopwatch.StartNew();
  PreparedSessionSave prepared;using(SaveTimings.Measure("main-snapshot-capture")) prepared=new(world,Catalog!);
  LastCaptureMilliseconds=watch.Elapsed.TotalMilliseconds;
  using(SaveTimings.Measure("await-save-worker-gameplay-gated"))
   fingerprint=await Task.Run(()=>{prepared.Write(Store!,destinationSlot,overwrite,automatic,permission);return WorldSession.SnapshotFingerprint(prepared.Snapshot,Catalog!);});
  // The write has already committed, but the binding is left untouched.
  if(!ReferenceEquals(world,GameSession.World))throw new InvalidOperationException("Character changed; committed snapshot retained without rebinding.");
  using(SaveTimings.Measure("main-return-acknowledge")) prepared.Acknowledge();
  // The binding changes only after a successful write. Any exception skips this, leaving the
  // previous slot and token in place.
  boundWorld=world;activeToken=fingerprint;RequireEmptyRescueSlot=false;slot=destinationSlot;SaveCompleted?.Invoke();
  result=$"Saved slot {destinationSlot} · Level {prepared.Snapshot.CurrentFloor}. "+(world.Player.AutosaveEnabled?$"Autosave On: slot {destinationSlot}.":"Autosave Off. Use F5 to save manually.");
  permit=null;overwrite=true;
 }while(queuedAutosave&&world.Player.AutosaveEnabled);
  return result;}
 catch(Exception ex){return "Save failed: "+ex.Message+" Active autosave slot unchanged. Review F5 before retrying.";}
 finally{saving=false;savingWorld=null;queuedAutosave=false;}}
}
