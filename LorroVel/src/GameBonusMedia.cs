/*
 * Immutable record of five strings describing one bonus media item.
 */
namespace LorroVel;

public sealed record GameBonusMedia(
    string Name,
    string Kind,
    string Path,
    string Root,
    string Collection);
