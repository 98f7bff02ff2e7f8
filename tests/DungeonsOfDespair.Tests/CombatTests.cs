/*
 * Checks Space attacks: walking the example route to a floor-2 rat and killing it for 5 XP and its
 * drops, a swing at empty air spending one turn, a dead player being unable to attack, move or
 * interact, and an encounter built without a world where only the target ahead strikes back.
 * PressE, Keys and the letters W, A, S, D come from ExplorationTests through the static using.
 */
using DungeonsOfDespair.GameLogic;
using Xunit;
using static DungeonsOfDespair.Tests.ExplorationTests;

namespace DungeonsOfDespair.Tests;

/// <summary>Space attacks (DungeonController → CombatEncounter.Attack) and the creature rules beneath them.</summary>
public class CombatTests
{
    [Fact]
    public void AttackingDefeatsACreatureForExperienceAndItsDrops()
    {
        var world = TestWorld.Create();
        PressE(world);
        Keys(world, S, S, D, W, W, W, W, A, W);
        var encounter = world.Current;
        // IdOnFloor(2) gives the creature's id on floor 2, so exactly one creature must match
        // floor2-8-2.
        var rat = encounter.Creatures.Single(c => c.IdOnFloor(2) == "floor2-8-2");
        var experience = world.Player.Experience;

        var messages = new List<string>();
        // At most ten swings, stopping as soon as the rat dies so no extra swing at empty air is
        // logged.
        for (int turn = 0; turn < 10 && rat.IsAlive; turn++) messages.AddRange(encounter.Attack());

        Assert.False(rat.IsAlive);
        Assert.Contains("Giant Rat dies. +5 XP.", messages);
        Assert.Equal(experience + 5, world.Player.Experience);
        Assert.Contains(encounter.LastCombatEvents, e => e.Kind == CombatEventKind.CreatureDied);
        // Its drops lie on its square, as recorded on the creature, and the log says what fell.
        Assert.Equal(rat.GeneratedLoot, encounter.GroundLoot[rat.Position].Stacks);
        // The last Dropped or No loot line is compared: an empty loot list expects "No loot was
        // left behind.", otherwise "Dropped " followed by RewardText.Describe of the loot.
        Assert.Contains(rat.GeneratedLoot!.Count == 0 ? "No loot was left behind." : "Dropped " + RewardText.Describe(rat.GeneratedLoot), messages.Last(m => m.StartsWith("Dropped") || m.StartsWith("No loot")));
        // The world's creature memory keeps the same id and marks it defeated.
        Assert.True(world.RememberedCreatures.Single(c => c.Id == "floor2-8-2").Defeated);
        Assert.Null(encounter.Target);
    }

    [Fact]
    public void EmptyAirSpendsATurnAndTheFallenCanNeitherAttackNorMove()
    {
        var world = TestWorld.Create();
        var encounter = world.Current;
        var turn = encounter.TurnNumber;
        // With nothing ahead at the start, one Attack gives a single message, logs an Attack then
        // a Miss event and advances TurnNumber by exactly one.
        Assert.Equal(["You strike empty air."], encounter.Attack());
        Assert.Equal([CombatEventKind.Attack, CombatEventKind.Miss], encounter.LastCombatEvents.Select(e => e.Kind));
        Assert.Equal(turn + 1, encounter.TurnNumber);

        // Damage equal to current hitpoints kills the player; after that Attack returns no
        // messages, Move is refused and no interaction is offered.
        world.Player.TakeDamage(world.Player.CurrentHitpoints);
        Assert.True(encounter.IsGameOver);
        Assert.Empty(encounter.Attack());
        Assert.False(world.Move(S));
        Assert.Null(world.AvailableInteraction);
    }

    [Fact]
    public void WithoutAiOnlyOrthogonalNeighboursRetaliate()
    {
        // The encounter as the plain (no world) start builds it.
        var player = new PlayerCharacter(new CharacterAttributes(6, 6, 6, 6, 6, 6), TestDungeon.Spawn, null, null, false);
        var ahead = new Creature(CreatureDefinitions.Goblin, new(3, 2), new SeededRandom(1));
        var diagonal = new Creature(CreatureDefinitions.CaveSpider, new(2, 2), new SeededRandom(1));
        // The encounter is built straight from a map, the player and two creatures, without a
        // WorldSession.
        var encounter = new CombatEncounter(TestDungeon.CreateMap(), player, [ahead, diagonal], new SeededRandom(7));
        Assert.Same(ahead, encounter.Target);

        var messages = encounter.Attack();
        // Exactly one Goblin line, hit or miss, and no Cave Spider line: the Goblin is the target,
        // the spider stands on the other square.
        Assert.Single(messages, m => m.StartsWith("Goblin hits you") || m == "Goblin misses you.");
        Assert.DoesNotContain(messages, m => m.StartsWith("Cave Spider"));
    }
}
