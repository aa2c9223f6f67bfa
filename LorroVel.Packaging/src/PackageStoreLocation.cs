/*
 * Moves a program package store found under the device root's program-packages folder to its own
 * program root, and returns that root. Overlapping roots are refused, and the move runs under a
 * startup lock. The old store's lock files are opened exclusively first, so a store still held by
 * another process causes a throw instead of a move.
 */
namespace LorroVel.Packaging;

public static class PackageStoreLocation
{
    public static string Prepare(string deviceRoot, string programRoot)
    {
        var deviceStore = new PackagePaths(deviceRoot);
        var programStore = new PackagePaths(programRoot);
        var oldRoot = deviceStore.Under("program-packages");
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // The roots may not be equal or nested either way, compared case-insensitively on Windows;
        // for example, device /data with program /data/p fails.
        if (programStore.Root.Equals(deviceStore.Root, comparison) ||
            programStore.Root.StartsWith(
                deviceStore.Root + Path.DirectorySeparatorChar, comparison) ||
            deviceStore.Root.StartsWith(
                programStore.Root + Path.DirectorySeparatorChar, comparison))
            throw new PackageException("package_locations_overlap");
        deviceStore.Create(deviceStore.Root);
        using var startupLock = PackagePaths.LockForStartup(
            deviceStore.Under("program-location.lock"));
        // With no old store there is nothing to move, and an existing program root alongside an
        // old store is left for a person to resolve.
        if (!Directory.Exists(oldRoot)) return programStore.Root;
        if (Directory.Exists(programStore.Root))
            throw new PackageException("package_locations_require_review");
        var ownership = new List<FileStream>();
        try
        {
            foreach (var lockName in new[] {
                "store.lock", "processes/host.lock", "processes/shell.lock" })
            {
                var artefact = Path.Combine(oldRoot, lockName);
                PackagePaths.Check(artefact);
                // FileShare.None makes the open throw while another process holds the lock, which
                // aborts the move.
                if (File.Exists(artefact))
                    ownership.Add(new FileStream(artefact, FileMode.Open,
                        FileAccess.ReadWrite, FileShare.None));
            }
            var pending = new Stack<string>();
            pending.Push(oldRoot);
            while (pending.TryPop(out var directory))
                foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
                {
                    PackagePaths.Check(entry);
                    if (Directory.Exists(entry)) pending.Push(entry);
                }
            programStore.Create(Path.GetDirectoryName(programStore.Root)!);
        }
        finally
        {
            // The handles are closed before the move, since open files inside the tree can stop
            // Directory.Move.
            foreach (var owned in ownership) owned.Dispose();
        }
        PackagePaths.Check(oldRoot);
        PackagePaths.Check(programStore.Root);
        Directory.Move(oldRoot, programStore.Root);
        return programStore.Root;
    }
}
