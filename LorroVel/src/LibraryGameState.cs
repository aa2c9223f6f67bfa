/*
 * Per-game state holding information and artwork, whose array equality compares by reference.
 */
namespace LorroVel;

public sealed record LibraryGameState(
    string Key,
    GameInformation Information,
    LibraryArtwork[] Artwork);
