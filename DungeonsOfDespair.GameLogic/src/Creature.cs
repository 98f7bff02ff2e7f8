namespace DungeonsOfDespair.GameLogic;

/// <summary>
/// A live monster; its save mirror is CreatureSave.
/// </summary>
public sealed class Creature
{
    /// <summary>
    /// Takes exactly one draw from the random source, the hitpoint roll, and starts at full health.
    /// </summary>
    public Creature(CreatureDefinition definition, GridPosition position, IRandomSource random)
    {
        Definition = definition ?? throw new ArgumentNullException(nameof(definition));
        ArgumentNullException.ThrowIfNull(random);
        Position = position; SpawnPosition = position;
        MaximumHitpoints = random.NextInclusive(definition.MinimumHitpoints, definition.MaximumHitpoints);
        CurrentHitpoints = MaximumHitpoints;
    }
    public CreatureDefinition Definition { get; }
    public GridPosition Position { get; internal set; }
    public GridPosition SpawnPosition { get; internal set; }
    public int MaximumHitpoints { get; }
    public int CurrentHitpoints { get; private set; }
    public bool IsAlive => CurrentHitpoints > 0;
    /// <summary>Set once the defeat reward has been paid, so it is paid only once.</summary>
    public bool ExperienceAwarded { get; internal set; }
    public bool Renewed { get; internal set; }
    /// <summary>The drops recorded at defeat; null while none were generated.</summary>
    public IReadOnlyList<LootStack>? GeneratedLoot { get; internal set; }
    public int DepthVariant { get; init; }
    public int CombatLevel { get; init; }
    public CreatureAwareness Awareness { get; internal set; }
    public GridPosition? LastKnownPlayer { get; internal set; }
    public void TakeDamage(int damage)
    {
        if (damage < 0) throw new ArgumentOutOfRangeException(nameof(damage));
        CurrentHitpoints = Math.Max(0, CurrentHitpoints - damage);
    }
    /// <summary>
    /// Brings a defeated creature back at its spawn square, unhurt and unaware, with its reward
    /// owed again.
    /// </summary>
    public void Renew()
    {
        CurrentHitpoints = MaximumHitpoints; Position = SpawnPosition; Renewed = true; ExperienceAwarded = false;
        GeneratedLoot = null; Awareness = CreatureAwareness.Idle; LastKnownPlayer = null;
    }
    /// <summary>
    /// Stable across saves: built from the floor and the spawn square, which never changes.
    /// </summary>
    public string IdOnFloor(int floor) => $"floor{floor}-{SpawnPosition.X}-{SpawnPosition.Y}";
}

public sealed record RememberedCreature(string Id, int Floor, string Definition, GridPosition Position, bool Defeated);

/// <summary>
/// Each adjacent surviving creature retaliates once; walls block attacks.
/// </summary>
public sealed class AdjacentRetaliation : IRetaliationPolicy
{
    public IEnumerable<Creature> Eligible(DungeonMap map, PlayerCharacter player, IReadOnlyList<Creature> creatures) =>
        creatures.Where(c => c.IsAlive && map.CanTraverse(c.Position, player.State.Position));
}
