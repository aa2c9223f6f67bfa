namespace LorroVel.Packaging;

/// <summary>
/// Paths and file primitives of one package store root. Every path handed out lies under Root and
/// is built from checked segments, so ids read from disk cannot step outside it. Writes are
/// flushed to disk, replacements are atomic, and no operation follows a symlink or junction.
/// </summary>
public sealed class PackagePaths
{
    /// <summary>
    /// How long a lock waits for another holder before the store counts as busy.
    /// </summary>
    private static readonly TimeSpan LockWait = TimeSpan.FromSeconds(30);

    public PackagePaths(string root)
    {
        if (string.IsNullOrWhiteSpace(root)) throw new PackageException("package_root_invalid");
        Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
    }

    public string Root { get; }

    public string Under(params string[] segments)
    {
        if (segments is null || segments.Length == 0) throw new PackageException("package_path_invalid");
        foreach (var segment in segments)
            // One name per segment: no separators, no drive or stream colon, no "." or "..".
            if (string.IsNullOrEmpty(segment) || segment.Length > 255 || segment is "." or ".." ||
                segment.IndexOfAny(['/', '\\', ':', '\0']) >= 0 || segment.Any(char.IsControl) ||
                segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new PackageException("package_path_invalid");
        return Path.Combine([Root, .. segments]);
    }

    /// <summary>
    /// Creates the directory and its parents. The path may lie outside Root (the store location
    /// passes the parent of a root); the link check runs before and after creation.
    /// </summary>
    public void Create(string directory)
    {
        var full = Path.GetFullPath(directory);
        Check(full);
        Directory.CreateDirectory(full);
        Check(full);
    }

    /// <summary>
    /// Exclusive store lock (store.lock, FileShare.None); waits while another holder has it.
    /// </summary>
    public IDisposable Lock()
    {
        Create(Root);
        return Open(Under("store.lock"), FileShare.None, CancellationToken.None);
    }

    /// <summary>
    /// Shared store lock for readers: several readers may hold it together, a writer holding
    /// Lock() excludes them. The stream itself is the lock.
    /// </summary>
    public async Task<FileStream> LockForReadAsync(CancellationToken cancellationToken = default)
    {
        Create(Root);
        var path = Under("store.lock");
        var deadline = DateTime.UtcNow + LockWait;
        while (true)
        {
            try { return OpenOnce(path, FileShare.Read); }
            catch (IOException error) when (Busy(error) && DateTime.UtcNow < deadline)
            {
                await Task.Delay(50, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Exclusive lock on a lock file outside the instance layout, taken once at startup.
    /// </summary>
    public static IDisposable LockForStartup(string lockFile)
    {
        var full = Path.GetFullPath(lockFile);
        var directory = Path.GetDirectoryName(full) ?? throw new PackageException("package_path_invalid");
        Check(directory);
        Directory.CreateDirectory(directory);
        return Open(full, FileShare.None, CancellationToken.None);
    }

    /// <summary>
    /// Refuses a reparse point (symlink, junction) at the path or any parent. Parts that do not
    /// exist yet are skipped, so a path can be checked before it is created.
    /// </summary>
    public static void Check(string path)
    {
        for (string? current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(current); }
            catch (FileNotFoundException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new PackageException("package_path_reparse");
        }
    }

    /// <summary>
    /// Writes a sibling temporary file, flushes it to disk and moves it over the target, so a
    /// reader sees the old bytes or the new ones, never a partial file.
    /// </summary>
    public static void Replace(string path, ReadOnlySpan<byte> bytes)
    {
        var full = Path.GetFullPath(path);
        Check(full);
        var temporary = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            WriteNew(temporary, bytes);
            Check(full);
            File.Move(temporary, full, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Creates the file (it must not exist yet), writes and flushes it. A failed write removes the
    /// partial file again.
    /// </summary>
    public static void WriteNew(string path, ReadOnlySpan<byte> bytes)
    {
        var full = Path.GetFullPath(path);
        Check(full);
        var output = new FileStream(full, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1,
            FileOptions.WriteThrough);
        try
        {
            output.Write(bytes);
            output.Flush(true);
            output.Dispose();
        }
        catch
        {
            output.Dispose();
            File.Delete(full);
            throw;
        }
    }

    /// <summary>
    /// Reads a whole metadata file of 1 to maximumBytes bytes; a missing, empty, oversized or
    /// growing file is refused.
    /// </summary>
    public static byte[] ReadMetadata(string path, int maximumBytes = PackageJson.DefaultMaximumBytes)
    {
        var full = Path.GetFullPath(path);
        Check(full);
        FileStream input;
        try { input = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read); }
        catch (FileNotFoundException) { throw new PackageException("package_metadata_missing"); }
        catch (DirectoryNotFoundException) { throw new PackageException("package_metadata_missing"); }
        using (input)
        {
            if (input.Length <= 0 || input.Length > maximumBytes)
                throw new PackageException("package_json_size");
            var bytes = new byte[(int)input.Length];
            input.ReadExactly(bytes);
            if (input.ReadByte() != -1) throw new PackageException("package_json_size");
            return bytes;
        }
    }

    private static FileStream Open(string path, FileShare share, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + LockWait;
        while (true)
        {
            try { return OpenOnce(path, share); }
            catch (IOException error) when (Busy(error) && DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Thread.Sleep(50);
            }
        }
    }

    private static FileStream OpenOnce(string path, FileShare share)
    {
        Check(path);
        // Readers open read-only so their shared locks coexist; the exclusive holder may write.
        return new FileStream(path, FileMode.OpenOrCreate,
            share == FileShare.None ? FileAccess.ReadWrite : FileAccess.Read, share, 1);
    }

    /// <summary>
    /// A sharing conflict is the only IOException worth waiting for; missing folders and
    /// package failures are not.
    /// </summary>
    private static bool Busy(IOException error) =>
        error is not (PackageException or FileNotFoundException or DirectoryNotFoundException
            or PathTooLongException or EndOfStreamException);
}
