/*
 * Captures a world snapshot at construction, writes it once to a save slot, and only then lets the
 * live world accept the knowledge that was written. Write first rewrites the snapshot so that
 * pending ground, station, hazard and ladder knowledge counts as confirmed, then saves it.
 * Acknowledge is allowed only after Write has committed, and it confirms those same records on the
 * live world.
 */
using DungeonsOfDespair.GameLogic.Persistence;

namespace DungeonsOfDespair.GameLogic;

/// <summary>Captured world whose disk write must commit before its in-memory knowledge is accepted.</summary>
public sealed class PreparedSessionSave(WorldSession world, LootCatalog catalog)
{
    public SessionSave Snapshot { get; private set; } = SaveSnapshots.Capture(world, catalog, false);
    /// <summary>Learn loaded ladders, promote live sightings, and bind the exact pending remains captured in this snapshot.</summary>
    private void PrepareKnowledge()
    {
        // Ladders are observed on a restored copy, so the live world stays unchanged until
        // Acknowledge; the recapture keeps the original timestamp.
        var clone = WorldSession.RestoreSnapshot(Snapshot, catalog);
        clone.ObserveLadders();
        Snapshot = SaveSnapshots.Capture(clone, catalog, false) with { SavedUtc = Snapshot.SavedUtc };
        // Each block below empties Pending into Confirmed, dropping duplicates and sorting by
        // floor, then row, then column; stations sort by their own order.
        var ground = Snapshot.GroundKnowledge;
        if (ground is not null) Snapshot = Snapshot with
        {
            GroundKnowledge = ground with
            {
                Pending = Array.Empty<HazardLocation>(),
                Confirmed = ground.Confirmed.Concat(ground.Pending).Distinct()
                    .OrderBy(p => p.Floor).ThenBy(p => p.Position.Y).ThenBy(p => p.Position.X).ToArray()
            }
        };
        var features = Snapshot.DungeonFeatures;
        if (features is not null) Snapshot = Snapshot with { DungeonFeatures = features with {
            PendingStations = Array.Empty<string>(),
            ConfirmedStations = features.ConfirmedStations.Concat(features.PendingStations).Distinct().Order().ToArray()
        } };
        // Ladder lists exist only at version 2, and any other version gets null for both.
        var hazards = Snapshot.HazardKnowledge;
        if (hazards is not null) Snapshot = Snapshot with
        {
            HazardKnowledge = hazards with
            {
                Pending = Array.Empty<HazardLocation>(),
                Confirmed = hazards.Confirmed.Concat(hazards.Pending).Distinct()
                    .OrderBy(h => h.Floor).ThenBy(h => h.Position.Y).ThenBy(h => h.Position.X).ToArray(),
                PendingLadders = hazards.Version == 2 ? Array.Empty<LadderLocation>() : null,
                ConfirmedLadders = hazards.Version == 2
                    ? hazards.ConfirmedLadders.Concat(hazards.PendingLadders).Distinct()
                        .OrderBy(l => l.Floor).ThenBy(l => l.DestinationFloor).ToArray()
                    : null
            }
        };
    }

    private bool written;

    /// <summary>Write a disposable generation or committed manual slot before disclosing its locations.</summary>
    public void Write(DungeonsOfDespair.GameLogic.Persistence.LocalSaveStore store, int slot, bool overwrite,
        bool automatic = false, DungeonsOfDespair.GameLogic.Persistence.SavePermit? permit = null)
    {
        if (written) throw new InvalidOperationException("This save operation has already committed.");
        PrepareKnowledge();
        // Without a permit, one is built from the slot's current token and the overwrite flag.
        permit ??= new(store.Inspect(slot).Token, overwrite);
        store.Save(slot, Snapshot, overwrite, false, permit);
        // The flag is set only after Save returns, so a throwing Save leaves Write callable again.
        written = true;
    }
    public void Acknowledge()
    {
        if (!written) throw new InvalidOperationException("Cannot confirm knowledge before the save commits.");
        world.ObserveLadders();
        // Confirmation uses the snapshot that was written, not a fresh capture.
        world.ConfirmSavedGround(Snapshot.GroundKnowledge);
        world.ConfirmSavedHazards(Snapshot.HazardKnowledge);
        world.ConfirmSavedStations(Snapshot.DungeonFeatures);
    }
}
