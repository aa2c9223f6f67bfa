namespace LorroVel;

/// <summary>
/// Opens a backup or migration source file read-only and holds the handle until disposal, so the
/// file cannot be written, replaced or deleted while it is hashed, parsed or copied. Stream is
/// seekable, so callers can hash it and then rewind it with Position = 0.
/// </summary>
/// <remarks>
/// shared: false allows other readers only. shared: true also allows writers; it is meant for
/// SQLite databases and their -wal, -shm and -journal companions, which SQLite opens itself while
/// the handle is held. Neither mode allows the file to be deleted or renamed.
/// </remarks>
internal sealed class MigrationReadFile : IDisposable
{
    public MigrationReadFile(string path, bool shared = false)
    {
        // A link anywhere on the path is refused before the open and again with the handle held,
        // so a link swapped in between cannot redirect the read.
        PlaythroughLibrary.CheckPath(path);
        Stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            shared ? FileShare.ReadWrite : FileShare.Read, 128 * 1024, FileOptions.SequentialScan);
        try { PlaythroughLibrary.CheckPath(path); }
        catch { Stream.Dispose(); throw; }
    }

    public FileStream Stream { get; }

    public void Dispose() => Stream.Dispose();
}
