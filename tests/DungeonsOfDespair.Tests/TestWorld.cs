using DungeonsOfDespair.GameLogic;

namespace DungeonsOfDespair.Tests;

/// <summary>Builds a world the way 001 CharacterCreationScreen.Accept does for a normal (non-smoke) start.</summary>
internal static class TestWorld
{
    public static readonly string LootTablesPath = Path.Combine(AppContext.BaseDirectory, "loot-tables.json");
    private static LootCatalog? catalog;
    public static LootCatalog Catalog => catalog ??= LootCatalog.FromJson(File.ReadAllText(LootTablesPath));

    private static readonly Lazy<SessionSave> template = new(() => SaveSnapshots.Capture(Build(42), Catalog, true));

    /// <summary>A fresh copy of one world built once as the creation screen builds it (building takes seconds).</summary>
    public static WorldSession Create() => SaveSnapshots.Restore(template.Value, Catalog);

    private static SessionSave? forgotten;
    /// <summary>The 45-floor world that <see cref="Create"/>'s world grows from, as a save from before the Residence holds it.</summary>
    public static SessionSave Forgotten { get { _ = template.Value; return forgotten!; } }

    public static WorldSession Build(uint seed)
    {
        var random = new SeededRandom(seed);
        var creation = new CharacterCreation(random);
        var player = creation.Accept(TestDungeon.Spawn, null, true);
        var world = new WorldSession(player, random, new TableLootGenerator(Catalog, new SeededRandom(seed ^ 0xBADC0FFEu), true, false),
            new IntroductoryEquipmentLoot(new SeededRandom(seed ^ 0xE901u)), new(null));
        world.EnableDepth(random.State, Catalog);
        world.EnableAtmosphere();
        world.EnableMapKnowledge();
        world.EnableAi(null);
        world.EnableDeepFloors(Catalog);
        world.EnableAi(null);
        world.Player.EnableMagic(null, true);
        world.EnableDungeonFeatures();
        world.Player.InitializeAdventurer(true);
        var forgottenWorld = world.ExpandForgottenWorld(Catalog);
        forgotten ??= SaveSnapshots.Capture(forgottenWorld, Catalog, true);
        var expanded = forgottenWorld.AddResidenceWorld(Catalog).ExpandForsakenWorld(Catalog);
        expanded.ContinuePlaytimeFrom(world);
        return expanded;
    }
}
