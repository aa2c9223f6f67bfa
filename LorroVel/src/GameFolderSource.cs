namespace LorroVel;

/// <summary>
/// Where a game folder's package came from. Provider is "FitGirl", "DODI" or "unknown"; PostId and
/// Url are set together for a linked store page or both left null.
/// </summary>
public sealed record GameFolderSource(string Provider, long? PostId, string? Url, string? Variant);

/// <summary>
/// One package file in a game folder manifest, relative to the folder with '/' separators.
/// Fingerprint is "sha256:&lt;hex&gt;", "sample-sha256-v1:&lt;hex&gt;" or, for patch files, "unchecked".
/// </summary>
public sealed record GameFolderFile(string Path, long Bytes, string Fingerprint);
