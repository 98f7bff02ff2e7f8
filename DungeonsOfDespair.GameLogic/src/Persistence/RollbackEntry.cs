namespace DungeonsOfDespair.GameLogic.Persistence;

/// <summary>One entry in a rollback archive: the original file path it was taken from and a hash of its content.</summary>
public sealed record RollbackEntry(string OriginalPath, string Entry, long Bytes, string Sha256);
