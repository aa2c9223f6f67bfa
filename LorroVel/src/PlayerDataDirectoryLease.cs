using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Win32.SafeHandles;

namespace LorroVel;

/// <summary>
/// Holds a validated directory and its parents for as long as the lease lives. The path and every
/// ancestor are checked for links first; with <c>create</c> a missing directory is created. On
/// Windows each folder from the volume root down is held open without delete sharing, so none of
/// them can be renamed, deleted or replaced by a link until Dispose. Other systems have no such
/// handle; there the lease is the link and existence check.
/// </summary>
public sealed class PlayerDataDirectoryLease : IDisposable
{
    private readonly List<SafeFileHandle> _handles = [];

    public PlayerDataDirectoryLease(string path, bool create = false)
    {
        if (string.IsNullOrWhiteSpace(path) || !System.IO.Path.IsPathFullyQualified(path) || path.Any(char.IsControl))
            throw new InvalidDataException("Mappen skal være en fuld lokal sti.");
        Path = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(path));
        PlaythroughLibrary.CheckPath(Path);
        if (create) Directory.CreateDirectory(Path);
        // CreateDirectory follows links in parents it did not create, so the whole chain is checked
        // again once the folder exists.
        PlaythroughLibrary.CheckPath(Path);
        if (!Directory.Exists(Path)) throw new DirectoryNotFoundException("Mappen findes ikke: " + Path);
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var chain = new List<string>();
            for (string? current = Path; current is not null; current = System.IO.Path.GetDirectoryName(current)) chain.Add(current);
            chain.Reverse();
            foreach (var folder in chain) _handles.Add(Hold(folder));
        }
        catch { Dispose(); throw; }
    }

    public string Path { get; }

    public static implicit operator string(PlayerDataDirectoryLease lease) => lease.Path;

    public void Dispose()
    {
        // Released innermost first, the reverse of the order they were taken.
        for (var i = _handles.Count - 1; i >= 0; i--) _handles[i].Dispose();
        _handles.Clear();
    }

    private static SafeFileHandle Hold(string folder)
    {
        // Read and write sharing only: nobody may open the folder for delete or rename. Backup
        // semantics opens a directory, and open-reparse-point lands on a link itself so it is seen.
        var handle = CreateFileW(WindowsSavePath.Native(folder), 0x0001U | 0x0080U, 0x1U | 0x2U, 0, 3,
            0x02000000U | 0x00200000U, 0);
        if (handle.IsInvalid)
        {
            var error = Marshal.GetLastWin32Error(); handle.Dispose();
            throw new Win32Exception(error, "Mappen kunne ikke holdes åben: " + folder);
        }
        try
        {
            if (!GetFileInformationByHandle(handle, out var info)) throw new Win32Exception(Marshal.GetLastWin32Error());
            // 0x10 is a directory, 0x400 a reparse point (junction or link).
            if ((info.Attributes & 0x10) == 0 || (info.Attributes & 0x400) != 0)
                throw new IOException("Mappen er et link eller ikke en mappe: " + folder);
            return handle;
        }
        catch { handle.Dispose(); throw; }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Information { public uint Attributes; public FILETIME Creation, Access, Write; public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, nint security,
        uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out Information info);
}
