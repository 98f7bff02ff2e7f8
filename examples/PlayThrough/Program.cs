// Rolls a character, builds its world, walks, fights, saves to a slot and loads it back,
// calling the logic library as the front end's screens do. Usage: PlayThrough <save folder>
using DungeonsOfDespair.GameLogic;
using DungeonsOfDespair.GameLogic.Persistence;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run -c Release --project examples/PlayThrough -- <save folder>");
    return 2;
}
var catalog = LootCatalog.FromJson(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "loot-tables.json")));

// Character creation screen: roll, accept.
const uint seed = 42;
var random = new SeededRandom(seed);
var creation = new CharacterCreation(random);
Console.WriteLine($"Rolled: {Describe(creation.Attributes)}");
var player = creation.Accept(TestDungeon.Spawn, null, true);
Console.WriteLine($"Accepted: HP {player.CurrentHitpoints}/{player.MaximumHitpoints}, starting MP {new MagicRules(5, 3, 1, 10, 2).Maximum(creation.Attributes)}");

// The world, built in the order CharacterCreationScreen.Accept builds it.
var world = new WorldSession(player, random, new TableLootGenerator(catalog, new SeededRandom(seed ^ 0xBADC0FFEu), true, false),
    new IntroductoryEquipmentLoot(new SeededRandom(seed ^ 0xE901u)), new(null));
world.EnableDepth(random.State, catalog);
world.EnableAtmosphere();
world.EnableMapKnowledge();
world.EnableAi(null);
world.EnableDeepFloors(catalog);
world.EnableAi(null);
world.Player.EnableMagic(null, true);
world.EnableDungeonFeatures();
world.Player.InitializeAdventurer(true);
world = world.ExpandForgottenWorld(catalog).AddResidenceWorld(catalog).ExpandForsakenWorld(catalog);
player = world.Player; // the expansions hand on a new world with its own copy of the character
Console.WriteLine($"World built: {world.Floors.Count} floors; the free edition opens Levels 1-{AdventureLicense.FreeFloorLimit}.");
Console.WriteLine($"Level {world.CurrentFloor} at ({world.Player.State.Position.X},{world.Player.State.Position.Y}) facing {world.Player.State.Facing}");

// Dungeon screen: E at the ladder, then W/A/S/D towards the first rat.
var ladder = world.AvailableInteraction!;
Console.WriteLine($"E at {ladder.Id}: {(world.TryTravel(ladder.Id, world.TransitionRevision) ? $"now on Level {world.CurrentFloor}" : "refused")}");
foreach (char key in "SSDWWWWAW")
{
    bool moved = world.Move(key switch { 'W' => MovementCommand.Forward, 'S' => MovementCommand.Backward, 'A' => MovementCommand.StepLeft, _ => MovementCommand.StepRight });
    Console.WriteLine($"{key} -> {(moved ? "" : "refused, ")}({world.Player.State.Position.X},{world.Player.State.Position.Y}) facing {world.Player.State.Facing}");
}

// Space: attack what stands ahead (a swing at empty air spends a turn while the creatures close in),
// until one falls.
var encounter = world.Current;
long experience = player.Experience;
for (int turn = 1; turn <= 15 && player.IsAlive && player.Experience == experience; turn++)
{
    Console.WriteLine($"Space {turn}: {(encounter.Target is { } target ? $"{target.Definition.Name} ahead ({target.CurrentHitpoints} HP)" : "nothing ahead")}");
    foreach (var message in encounter.Attack()) Console.WriteLine("  " + message);
}
Console.WriteLine($"After the fight: HP {world.Player.CurrentHitpoints}/{world.Player.MaximumHitpoints}, XP {world.Player.Experience}");

// Save menu: the path SaveCoordinator.RunSave takes, into slot 1 of the given folder.
var store = new LocalSaveStore(args[0], catalog);
const int slot = 1;
var info = store.Inspect(slot);
var prepared = new PreparedSessionSave(world, catalog);
prepared.Write(store, slot, overwrite: false, automatic: false, new SavePermit(info.Token, false));
var fingerprint = WorldSession.SnapshotFingerprint(prepared.Snapshot, catalog);
prepared.Acknowledge();
Console.WriteLine($"Saved slot {slot} · Level {prepared.Snapshot.CurrentFloor} in {store.DirectoryPath}; slot is {store.Inspect(slot).Status}");

// Load, as SaveMenu.Load does for a normal start.
var loaded = SaveSnapshots.RestoreForPlay(store.Load(slot), catalog, true, true, true, true, true, true, true, true);
Console.WriteLine($"Loaded: Level {loaded.CurrentFloor} at ({loaded.Player.State.Position.X},{loaded.Player.State.Position.Y}) facing {loaded.Player.State.Facing}, " +
    $"HP {loaded.Player.CurrentHitpoints}/{loaded.Player.MaximumHitpoints}, XP {loaded.Player.Experience}, " +
    $"{loaded.Current.Creatures.Count(c => c.IsAlive)} living creatures on the floor");
bool agrees = loaded.CurrentFloor == world.CurrentFloor && loaded.Player.State == world.Player.State
    && loaded.Player.CurrentHitpoints == world.Player.CurrentHitpoints && loaded.Player.Experience == world.Player.Experience
    && loaded.Current.Creatures.Count(c => c.IsAlive) == world.Current.Creatures.Count(c => c.IsAlive)
    && store.Inspect(slot).Token == fingerprint;
Console.WriteLine(agrees ? "Saved and loaded state agree." : "Saved and loaded state DIFFER.");
return agrees ? 0 : 1;

static string Describe(CharacterAttributes a) =>
    $"STR {a.Strength} WIS {a.Wisdom} LUC {a.Luck} AGI {a.Agility} MAG {a.Magica} VIT {a.Vitality} (total {a.Total}, HP {a.StartingHitpoints})";
