/*
 * Declares a private nested record that groups a save, a catalog, a flag and a session.
 */
using System.Numerics;

namespace DungeonsOfDespair.GameLogic;

public sealed partial class WorldSession
{
    /// <summary>
    /// Positional record, so its four values are set once, at construction.
    /// </summary>
    private sealed record Attempt(SessionSave Before, LootCatalog Catalog, bool GodMode, WorldSession Source);
}
