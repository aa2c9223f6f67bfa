using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LorroVel;

/// <summary>
/// Physical identity of a folder. Parent is the identity of the nearest existing folder at or above
/// the described path (the folder itself when it exists), or null when it cannot be identified.
/// Chain lists that identity followed by the identities of its ancestors, and Remainder holds the
/// names below it that do not exist yet.
/// </summary>
internal sealed record MigrationFolderIdentity(string? Parent, string[] Chain, string[] Remainder);

/// <summary>
/// Describes folders by their physical identity, so two paths that reach one folder through
/// another drive letter, SUBST or a directory link are recognised as one place. On Windows the
/// identity is the volume serial number plus the file id, and the ancestors are taken from the
/// final path of the opened folder. The handles stay open until disposal, so an identity cannot be
/// reused by another folder while it is compared. Elsewhere the identity is the full path.
/// </summary>
internal sealed class MigrationFolderIdentities : IDisposable
{
    private readonly List<SafeFileHandle> _handles = [];

    public MigrationFolderIdentity Describe(string path)
    {
        var anchor = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var remainder = new List<string>();
        // A destination that is not created yet is described through its nearest existing
        // ancestor plus the names still missing below it.
        while (!Directory.Exists(anchor))
        {
            var parent = Path.GetDirectoryName(anchor);
            if (parent is null) return new(null, [], [.. remainder]);
            remainder.Insert(0, Path.GetFileName(anchor));
            anchor = Path.TrimEndingDirectorySeparator(parent);
        }
        if (!OperatingSystem.IsWindows())
        {
            var chain = new List<string>();
            for (string? current = anchor; current is not null; current = Path.GetDirectoryName(current))
                chain.Add(Path.TrimEndingDirectorySeparator(current));
            return new(chain[0], [.. chain], [.. remainder]);
        }
        var handle = Open(anchor);
        if (handle is null) return new(null, [], [.. remainder]);
        var identity = Identify(handle);
        if (identity is null) return new(null, [], [.. remainder]);
        var identities = new List<string> { identity };
        // The final path resolves SUBST drives and directory links, so the ancestors are the
        // physical ones. An ancestor that cannot be opened ends the chain.
        for (string? current = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(FinalPath(handle) ?? anchor));
             current is not null; current = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(current)))
        {
            if (Open(current) is not { } ancestor || Identify(ancestor) is not { } id) break;
            identities.Add(id);
        }
        return new(identity, [.. identities], [.. remainder]);
    }

    /// <summary>True when one folder is the other or lies inside it. Unidentified folders never overlap.</summary>
    public static bool Overlaps(MigrationFolderIdentity a, MigrationFolderIdentity b) => Contains(a, b) || Contains(b, a);

    private static bool Contains(MigrationFolderIdentity outer, MigrationFolderIdentity inner)
    {
        if (outer.Parent is null || inner.Parent is null) return false;
        if (outer.Remainder.Length == 0) return inner.Chain.Contains(outer.Parent, StringComparer.Ordinal);
        // A folder that does not exist yet can only contain paths through the same missing names
        // below the same existing folder.
        var names = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        return outer.Parent == inner.Parent && outer.Remainder.Length <= inner.Remainder.Length &&
            outer.Remainder.Zip(inner.Remainder).All(p => names.Equals(p.First, p.Second));
    }

    private SafeFileHandle? Open(string path)
    {
        // Attribute access only, shared with every other opener; backup semantics opens folders.
        var handle = CreateFileW(path, 0x80, 7, 0, 3, 0x02000000, 0);
        if (handle.IsInvalid) { handle.Dispose(); return null; }
        _handles.Add(handle);
        return handle;
    }

    private static string? Identify(SafeFileHandle handle)
    {
        // FILE_ID_INFO carries the 128-bit ids of ReFS; older file systems only answer the
        // 64-bit index of BY_HANDLE_FILE_INFORMATION.
        if (GetFileInformationByHandleEx(handle, 18, out var id, (uint)Marshal.SizeOf<FileIdInfo>()))
            return $"{id.VolumeSerialNumber:x16}:{id.IdHigh:x16}{id.IdLow:x16}";
        if (GetFileInformationByHandle(handle, out var info))
            return $"{info.VolumeSerialNumber:x16}:{info.IndexHigh:x8}{info.IndexLow:x8}";
        return null;
    }

    private static string? FinalPath(SafeFileHandle handle)
    {
        var buffer = new char[32768];
        var length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, 0);
        return length is > 0 and < 32768 ? new string(buffer, 0, (int)length) : null;
    }

    public void Dispose()
    {
        foreach (var handle in _handles) handle.Dispose();
        _handles.Clear();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FileIdInfo { public ulong VolumeSerialNumber; public ulong IdLow; public ulong IdHigh; }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct FileInformation
    {
        public uint Attributes; public long Created; public long Accessed; public long Written;
        public uint VolumeSerialNumber; public uint SizeHigh; public uint SizeLow; public uint Links;
        public uint IndexHigh; public uint IndexLow;
    }

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, nint security,
        uint disposition, uint flags, nint template);
    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandleEx", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle handle, int infoClass, out FileIdInfo info, uint size);
    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileInformation info);
    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle, char[] buffer, uint length, uint flags);
}
