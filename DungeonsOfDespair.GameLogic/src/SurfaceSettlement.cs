/*
 * Defines the surface settlement on floor 1: a fixed 12 by 12 walled map, the spawn point and the
 * interactions placed on floors 1 and 2. The "entrance" entry on floor 1 sends the player to floor
 * 2 at TestDungeon.Spawn. The "ladder" on floor 2 brings them back to the settlement spawn cell,
 * facing south instead of north. The remaining entries carry only a title and text, so they have
 * no destination floor or arrival state.
 */
namespace DungeonsOfDespair.GameLogic;
public static class SurfaceSettlement
{
    /// <summary>
    /// Expression-bodied, so each read builds a new state at (5,4) facing north.
    /// </summary>
    public static PlayerState Spawn => new(new GridPosition(5,4), CardinalDirection.North);
    public static DungeonMap CreateMap()=>new(new[]
    {
        "############",
        "#..........#",
        "#.##.#.##..#",
        "#.##...##..#",
        "#..........#",
        "#..........#",
        "#.##...##..#",
        "#.##...##..#",
        "#..........#",
        "#..........#",
        "#..........#",
        "############"
    });

    /// <summary>
    /// Built once and wrapped read-only. The smith on floor 1 and the ladder on floor 2 share
    /// (3,3), so the Floor value is what tells them apart.
    /// </summary>
    public static IReadOnlyList<WorldInteraction> Interactions { get; } = Array.AsReadOnly(new[]
    {
        new WorldInteraction("entrance", 1, new GridPosition(5, 3), "Dungeon entrance · Level 2", "Descend into the stone halls.", 2, TestDungeon.Spawn),
        new WorldInteraction("ladder", 2, new GridPosition(3, 3), "Ladder to the settlement · Level 1", "Climb back to daylight.", 1, new PlayerState(new GridPosition(5,4),CardinalDirection.South)),
        new WorldInteraction("smith", 1, new GridPosition(3, 3), "Oak & Iron · Weapons and armor", "Buy, sell and repair weapons and armor. Starter survival potions and emergency Ascension scrolls are also available. Every payment requires an exact quote and confirmation."),
        new WorldInteraction("exchange", 1, new GridPosition(7, 3), "The Counting House · Currency exchange", "100 Lead = 1 Copper\n100 Copper = 1 Silver\n100 Silver = 1 Gold\n100 Gold = 1 Platinum\n\nExchange services will arrive later. No coins are exchanged here yet."),
        new WorldInteraction("library", 1, new GridPosition(3, 6), "Adventurer's Library", "Rats, cave spiders and goblins inhabit Level 2. Strength improves weapon damage, Agility improves accuracy and evasion, and Luck improves critical chance. Watch weapon durability and assign a backup. The archive will grow in future journeys."),
        new WorldInteraction("healer", 1, new GridPosition(7, 6), "The Resting Hearth · Healing", "A peaceful place for travelers. Healing services are not available yet. Visiting does not restore HP or change your belongings.")
    });
}
