using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace QualeZo.Windows;

/// <summary>
/// Opens a setup folder in Explorer, or connects a network share so Windows asks for its
/// credentials. A local folder needs no connection and only has to exist.
/// </summary>
public sealed class WindowsCartridgeFolderAccess : ICartridgeFolderAccess
{
    private const uint ResourceTypeDisk = 1;
    private const uint ConnectInteractive = 0x08;
    private const uint ConnectPrompt = 0x10;
    private const int Cancelled = 1223;
    private const int AlreadyAssigned = 85;
    private const int CredentialConflict = 1219;

    public void Open(string root)
    {
        var folder = Normalize(root);
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("windows_required");
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("folder_unavailable");
        var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
        {
            UseShellExecute = false
        };
        start.ArgumentList.Add(folder);
        using var _ = Process.Start(start);
    }

    public void Connect(string root)
    {
        var folder = Normalize(root);
        var share = ShareOf(folder);
        if (share is not null)
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("windows_required");
            var resource = new NetResource { Type = ResourceTypeDisk, RemoteName = share };
            // No user name or password: Windows shows its own credential prompt when the share
            // needs one, and reuses a saved credential otherwise.
            var result = WNetAddConnection3(GetForegroundWindow(), ref resource, null, null, ConnectInteractive | ConnectPrompt);
            if (result == Cancelled) throw new OperationCanceledException("folder_connect_cancelled");
            // An existing connection, also one made with other credentials, already gives access.
            if (result is not (0 or AlreadyAssigned or CredentialConflict))
                throw new Win32Exception(result, "folder_connect_failed");
        }
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("folder_unavailable");
    }

    private static string Normalize(string root)
    {
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root))
            throw new ArgumentException("folder_invalid", nameof(root));
        return Path.GetFullPath(root);
    }

    /// <summary>
    /// The \\server\share part of a UNC path, or null for a local path. Example:
    /// \\nas\spil\Cartridge gives \\nas\spil.
    /// </summary>
    internal static string? ShareOf(string path)
    {
        if (!path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith(@"\\?\", StringComparison.Ordinal)
            || path.StartsWith(@"\\.\", StringComparison.Ordinal))
            return null;
        var parts = path[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 ? $@"\\{parts[0]}\{parts[1]}" : null;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NetResource
    {
        public uint Scope;
        public uint Type;
        public uint DisplayType;
        public uint Usage;
        public string? LocalName;
        public string? RemoteName;
        public string? Comment;
        public string? Provider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode, EntryPoint = "WNetAddConnection3W")]
    private static extern int WNetAddConnection3(nint owner, ref NetResource resource, string? password, string? user, uint flags);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
}
