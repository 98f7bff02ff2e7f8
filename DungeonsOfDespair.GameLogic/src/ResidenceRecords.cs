/*
 * Record shapes for saved residence ownership, gate, storage and books, plus token quotes.
 */
using System.Numerics;

namespace DungeonsOfDespair.GameLogic;

public sealed record ResidenceSave(int Version, bool Owned, bool GateOpen, ItemSave[] Storage, ItemSave[] Books);
public sealed record ResidenceQuote(Guid Token, bool Valid, string Message);
