/*
 * Reply carrying an array of game states plus a text message.
 */
namespace LorroVel;

public sealed record LibrarySyncReply(LibraryGameState[] Games, string Message);
