namespace LorroVel;

/// <summary>
/// One restorable backup snapshot, contract-shaped for the carousel.
/// </summary>
/// <param name="Id">Stable identifier handed back to the restore action.</param>
/// <param name="When">When the snapshot was taken. Stays a DateTimeOffset; the
/// card formats it for display.</param>
/// <param name="Label">Optional human-readable tag.</param>
public sealed record BackupVersion(string Id, DateTimeOffset When, string? Label = null);
