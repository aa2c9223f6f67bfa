/*
 * Describes one backed-up file by its path, hash text and byte length.
 */
namespace LorroVel;

public sealed record SaveBackupFile(string Path, string Hash, long Length);
