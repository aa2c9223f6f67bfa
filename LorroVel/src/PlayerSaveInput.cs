/*
 * Pairs a path string with a source string as one immutable value.
 */
namespace LorroVel;

/// <summary>
/// Records compare by value, so equal Path and Source mean equal instances.
/// </summary>
public sealed record PlayerSaveInput(string Path, string Source);
