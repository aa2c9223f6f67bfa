/*
 * Immutable record pairing a string key and kind with a hash.
 */
namespace LorroVel;

public sealed record LibraryArtwork(
    string Key,
    string Kind,
    string Hash);
