/*
 * Immutable record describing one game archive: its location, size, modification time and optional
 * package details.
 */
namespace LorroVel;

/// <summary>
/// Available defaults to true, and the three package fields stay null unless given.
/// </summary>
public sealed record GameArchive(string GameId, string Path, long Bytes, DateTime ModifiedUtc, bool Available = true, string? PackageId = null, string? PackageVersion = null, string? PackageVariant = null);
