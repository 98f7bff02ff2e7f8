/*
 * Sealed exception whose only data is a message, passed straight to Exception.
 */
namespace DungeonsOfDespair.GameLogic;

public sealed class SaveValidationException(string message) : Exception(message);
