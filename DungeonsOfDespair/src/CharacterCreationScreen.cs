/*
 * Builds the character creation screen, rolls six attributes and, on acceptance, starts the game
 * session, then either saves it or opens the dungeon scene. One seed drives the attribute dice,
 * and values derived from it drive the loot generators. Launch arguments ending in "-smoke" pick
 * fixed seeds, and each one switches off a different group of world features during Accept.
 * Refresh must run after every regeneration so the labels match Creation.Attributes.
 */
using Godot; using System; using System.Linq;
using DungeonsOfDespair.GameLogic;
namespace DungeonsOfDespair;
public partial class CharacterCreationScreen : Godot.Control { readonly Label[] values = new Label[6]; Label totals;
 public CharacterCreation? Creation { get; private set; } IRandomSource random = null!; ILootGenerator loot = null!; IEquipmentLootGenerator equipmentLoot = null!; LootCatalog catalog = null!; Godot.Button reroll = null!, accept = null!;
 /// <summary>
 /// The seed is 1 for any of the listed phase2b, phase2c, phase2d and phase3 flags and 42 for
 /// "--phase2-smoke". Otherwise it is a cryptographic random value from 1 up to int.MaxValue minus
 /// one. Each loot generator gets the seed XORed with its own constant, so its stream differs from
 /// the attribute rolls.
 /// </summary>
 public override void _Ready(){ GameSession.Current=null; bool smoke=System.Array.Exists(LaunchArguments.Read(),arg=>arg=="--phase2-smoke"); bool phase2b=System.Array.Exists(LaunchArguments.Read(),arg=>arg=="--phase2b-smoke"); bool phase2b12=System.Array.Exists(LaunchArguments.Read(),arg=>arg is "--phase2b1-smoke" or "--phase2b2-smoke" or "--phase2d1-smoke" or "--phase2d2-smoke" or "--phase2c-smoke" or "--phase2d3-write-smoke" or "--phase3c1-write-smoke" or "--phase3e1-write-smoke" or "--phase3e2-write-smoke" or "--phase3a-write-smoke" or "--phase3b-write-smoke" or "--phase3c-write-smoke" or "--phase3d-write-smoke" or "--phase3e2b-write-smoke"); uint seed=(uint)(phase2b||phase2b12?1:smoke?42:System.Security.Cryptography.RandomNumberGenerator.GetInt32(1,int.MaxValue)); random=new SeededRandom(seed); catalog=LootCatalog.FromJson(Godot.FileAccess.GetFileAsString("res://GameData/loot-tables.json")); loot=new TableLootGenerator(catalog,new SeededRandom(seed^0xBADC0FFEu),!phase2b,false); equipmentLoot=new IntroductoryEquipmentLoot(new SeededRandom(seed^0xE901u)); Creation=new(random); var card=MenuUi.Card(this,new Vector2(930,620)); card.AddChild(MenuUi.Text("DUNGEONS OF DESPAIR",19,true)); card.AddChild(MenuUi.Text("Create your adventurer",32)); card.AddChild(MenuUi.Text("Roll as often as you wish. Your journey begins in the Level 1 settlement.")); card.AddChild(new Godot.HSeparator()); string[] names={"Strength","Wisdom","Luck","Agility","Magica","Vitality"}; string[] help={"Increases physical attack damage.","Reserved for future insight and knowledge rules.","Modestly increases critical-hit chance.","Improves accuracy and evasion.","Reserved for future magic rules; no spells yet.","Increases maximum HP and reduces incoming damage."};
 // Rows are built in the same order as the names array, so values[i] lines up with the attribute
 // order that Refresh writes.
 for(int i=0;i<names.Length;i++){var row=new Godot.HBoxContainer{CustomMinimumSize=new Vector2(0,37)}; var label=MenuUi.Text(names[i],20); label.CustomMinimumSize=new Vector2(130,0); row.AddChild(label); values[i]=MenuUi.Text("",22,true); values[i].CustomMinimumSize=new Vector2(54,0); row.AddChild(values[i]); row.AddChild(MenuUi.Text(help[i])); card.AddChild(row);} totals=MenuUi.Text("",20,true); card.AddChild(totals);
 // Regenerate rerolls in place, and the follow-up Refresh is what updates the visible numbers.
 var actions=new Godot.HBoxContainer(); actions.AddThemeConstantOverride("separation",16); reroll=MenuUi.Button("Regenerate","Regenerate Attributes"); reroll.Pressed+=()=>{Creation.Regenerate();Refresh();}; actions.AddChild(reroll); accept=MenuUi.Button("Accept","Accept Character  →  Settlement"); accept.Pressed+=Accept; actions.AddChild(accept); card.AddChild(actions); card.AddChild(MenuUi.Text("Initial values: 3–12   ·   Starting HP: 15 + Vitality × 2   ·   Esc: title",14)); Refresh(); Godot.GD.Print("Character creation ready."); }
 void Refresh(){var a=Creation!.Attributes; int[] v={a.Strength,a.Wisdom,a.Luck,a.Agility,a.Magica,a.Vitality}; for(int i=0;i<6;i++)values[i].Text=v[i].ToString(); totals.Text=$"Starting HP  {a.StartingHitpoints} / {a.StartingHitpoints}         Starting MP  {new MagicRules(5,3,1,10,2).Maximum(a)}    ·    Total attribute points  {a.Total}"; }
 /// <summary>
 /// A second press while Creation.IsAccepted is already true only retries the save, so the
 /// character is never accepted twice. Both buttons stay disabled from this point, which blocks
 /// rerolls after acceptance. The smoke flags send play to LevelTwoEncounter instead of a normal
 /// GameSession, and EnableDepth then gets the attribute generator's current state.
 /// </summary>
 async void Accept(){ if(SaveCoordinator.Busy)return; if(Creation!.IsAccepted){await SaveAcceptedCharacter();return;} reroll.Disabled=true; accept.Disabled=true; bool phase2=System.Array.Exists(LaunchArguments.Read(),arg=>arg=="--phase2b-smoke"); bool smoke=System.Array.Exists(LaunchArguments.Read(),arg=>arg is "--phase2-smoke" or "--phase2b-smoke" or "--phase2b1-smoke" or "--phase2b2-smoke"); var player=Creation!.Accept(TestDungeon.Spawn,null,!smoke); if(smoke||System.Array.Exists(LaunchArguments.Read(),arg=>arg=="--phase2c-smoke")){GameSession.Current=LevelTwoEncounter.Create(player,random!,loot!,!phase2,smoke?null:equipmentLoot);}else {GameSession.Begin(new(player,random!,loot!,equipmentLoot,System.Array.Exists(LaunchArguments.Read(),arg=>arg=="--phase2d1-smoke")?null:new(null))); } var world=GameSession.World; if(world!=null&&!System.Array.Exists(LaunchArguments.Read(),arg=>arg.StartsWith("--phase2")&&arg.EndsWith("-smoke")))world.EnableDepth(((SeededRandom)random!).State,catalog!);
  // Each feature gate below is skipped when any argument contains "-smoke" and lacks one of the
  // listed prefixes. For example, "--phase3c1-write-smoke" passes this line and the next two, but
  // it is stopped at deep floors and at every later step.
  if(world!=null&&!System.Array.Exists(LaunchArguments.Read(),arg=>arg.Contains("-smoke")&&!arg.StartsWith("--phase3b")&&!arg.StartsWith("--phase3c")&&!arg.StartsWith("--phase3d")&&!arg.StartsWith("--phase3e")))world.EnableAtmosphere();
  if(world!=null&&!System.Array.Exists(LaunchArguments.Read(),arg=>arg.Contains("-smoke")&&!arg.StartsWith("--phase3c1")&&!arg.StartsWith("--phase3d")&&!arg.StartsWith("--phase3e")))world.EnableMapKnowledge();
  if(world?.Atmosphere!=null&&!System.Array.Exists(LaunchArguments.Read(),arg=>arg.Contains("-smoke")&&!arg.StartsWith("--phase3c")&&!arg.StartsWith("--phase3d")&&!arg.StartsWith("--phase3e")))world.EnableAi(null);
  if(world!=null&&!System.Array.Exists(LaunchArguments.Read(),arg=>arg.Contains("-smoke")&&!arg.StartsWith("--phase3d")&&!arg.StartsWith("--phase3e"))){world.EnableDeepFloors(catalog!);world.EnableAi(null);}
  // Magic is set up only once deep floors and AI gates are passed. Its second argument is false
  // whenever any smoke flag is present.
  if(world!=null&&!System.Array.Exists(LaunchArguments.Read(),arg=>arg.Contains("-smoke")&&!arg.StartsWith("--phase3e")))world.Player.EnableMagic(null,!System.Array.Exists(LaunchArguments.Read(),arg=>arg.Contains("-smoke")));
  if(world!=null&&!System.Array.Exists(LaunchArguments.Read(),arg=>arg.Contains("-smoke")&&!arg.StartsWith("--phase3e2")))world.EnableDungeonFeatures();
  if(world!=null&&!System.Array.Exists(LaunchArguments.Read(),arg=>arg.Contains("-smoke")&&!arg.StartsWith("--phase3e2b")))world.Player.InitializeAdventurer(true);
  // Only a launch with no smoke argument rebuilds the session with the three expanded world areas,
  // so the World reread next may be a new instance.
  if(world!=null&&!System.Array.Exists(LaunchArguments.Read(),arg=>arg.Contains("-smoke")))GameSession.Begin(world.ExpandForgottenWorld(catalog!).AddResidenceWorld(catalog!).ExpandForsakenWorld(catalog!));
  // When a save slot is chosen and overwriting it is authorized, the character is written to disk
  // before any scene change. The adventurer is flagged so the introduction still plays later.
  world=GameSession.World; if(world!=null&&SaveCoordinator.Slot.HasValue&&SaveCoordinator.InitialOverwriteAuthorized){world.Player.IntroductionPending=true;await SaveAcceptedCharacter();return;}
  GetTree().ChangeSceneToFile("res://Scenes/Dungeon.tscn"); }
 /// <summary>
 /// A result that does not begin with "Saved slot " counts as failure. The message replaces the
 /// totals text and Accept becomes a retry button that returns here. The authorization and arrival
 /// flags are cleared only after a successful save.
 /// </summary>
 async System.Threading.Tasks.Task SaveAcceptedCharacter(){ accept.Disabled=true; string result=await SaveCoordinator.Save(SaveCoordinator.Slot!.Value,false,false); if(!result.StartsWith("Saved slot ",System.StringComparison.Ordinal)){totals.Text=result;accept.Text="Retry saving accepted character";accept.Disabled=false;return;} SaveCoordinator.InitialOverwriteAuthorized=false;SaveCoordinator.PendingArrivalSave=false;GetTree().ChangeSceneToFile("res://Scenes/Welcome.tscn"); }
 /// <summary>
 /// Escape returns to the title, but only on a fresh key press and never while a save is running.
 /// </summary>
 public override void _UnhandledKeyInput(InputEvent @event){ if(SaveCoordinator.Busy)return; if(@event is InputEventKey{Pressed:true,Echo:false} key&&key.Keycode==Key.Escape)GetTree().ChangeSceneToFile("res://Scenes/Startup.tscn"); }
}
