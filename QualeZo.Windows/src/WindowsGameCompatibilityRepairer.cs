/*
 * Finds and rewrites compatibility-layer registry values for a fixed set of executable file names,
 * and reads the execution level requested in an executable's embedded manifest. Candidates scans
 * the Layers key in both hives and both registry views. Read rechecks one value, and Replace
 * changes or deletes it only if it still holds the text captured earlier. KnownGameLaunchRepair
 * pairs each file name with an expected hash, and ExecutableManifest loads a file as a module and
 * parses one resource as XML.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Xml;
using Microsoft.Win32;

namespace QualeZo.Windows;

/// <summary>
/// Locates one registry value by hive, view and name. Value holds the text seen when it was found,
/// which Replace expects still to be there.
/// </summary>
internal sealed record GameCompatibilityValue(RegistryHive Hive, RegistryView View, string Executable, string Value);

internal sealed class WindowsGameCompatibilityRegistry : IGameCompatibilityRegistry
{
    internal const string KeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";

    /// <summary>
    /// Yields current user before local machine, and the 32-bit view before the 64-bit one in each
    /// hive.
    /// </summary>
    internal static (RegistryHive Hive, RegistryView View)[] Locations
    {
        get
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
            return new[]
            {
                (RegistryHive.CurrentUser, RegistryView.Registry32), (RegistryHive.CurrentUser, RegistryView.Registry64),
                (RegistryHive.LocalMachine, RegistryView.Registry32), (RegistryHive.LocalMachine, RegistryView.Registry64)
            };
        }
    }

    public IEnumerable<GameCompatibilityValue> Candidates()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        foreach (var (hive, view) in Locations)
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var key = root.OpenSubKey(KeyPath);
            if (key is null) continue;
            // Yields only string-typed values whose name's file part is known.
            // DoNotExpandEnvironmentNames keeps %VAR% references as stored. A location without the
            // Layers key is skipped.
            foreach (var name in key.GetValueNames())
                if (KnownGameLaunchRepair.MatchesName(name) && key.GetValueKind(name) == RegistryValueKind.String &&
                    key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is string value)
                    yield return new GameCompatibilityValue(hive, view, name, value);
        }
    }

    public string? Read(GameCompatibilityValue value)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        using var root = RegistryKey.OpenBaseKey(value.Hive, value.View);
        using var key = root.OpenSubKey(KeyPath);
        // Returns null when the key or the value is gone. A value that exists but is no longer a
        // string counts as a conflicting change.
        var current = key?.GetValue(value.Executable, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (current is null) return null;
        if (current is not string text || key!.GetValueKind(value.Executable) != RegistryValueKind.String)
            throw new IOException("game_compatibility_value_changed");
        return text;
    }

    public void Replace(GameCompatibilityValue value, string? replacement)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        using var root = RegistryKey.OpenBaseKey(value.Hive, value.View);
        using var key = root.OpenSubKey(KeyPath, writable: true) ?? throw new IOException("game_compatibility_key_missing");
        // If the value was changed or retyped since it was captured, nothing is modified and an
        // IOException is thrown. A null replacement deletes the value instead of rewriting it.
        if (key.GetValueKind(value.Executable) != RegistryValueKind.String ||
            !Equals(key.GetValue(value.Executable), value.Value))
            throw new IOException("game_compatibility_value_changed");
        if (replacement is null) key.DeleteValue(value.Executable, throwOnMissingValue: true);
        else key.SetValue(value.Executable, replacement, RegistryValueKind.String);
        key.Flush();
    }
}

internal static class KnownGameLaunchRepair
{
    internal const string Sha256 = "394ba9db0f6d26ec083decceee35ef7973a41681c522b9d400cf46fc5709015f";
    /// <summary>
    /// Maps executable file names, matched case-insensitively, to the hex hash string each file
    /// must have.
    /// </summary>
    private static readonly Dictionary<string, string> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["007FirstLight.exe"] = Sha256,
        ["launcher.exe"] = "efd1c803adec591a61f5cc0f3d20470672d4e961fbfe88f781f95381ac7f133e",
        ["tlou-i.exe"] = "844a24fad346d3f4f32d32fa176a8f010dcc28d63d544d142bde5ddaac8a77af",
        ["tlou-i-l.exe"] = "03e379755ae959f31b5767db5d06f6067120cd7e12dbe33bba07d670e267ed8b",
    };
    /// <summary>
    /// Only the file-name part is compared, so a full path such as D:\x\launcher.exe matches the
    /// launcher.exe entry.
    /// </summary>
    internal static bool MatchesName(string path) => Known.ContainsKey(Path.GetFileName(path));
    internal static string? ExpectedHash(string path) => Known.GetValueOrDefault(Path.GetFileName(path));
    /// <summary>
    /// True only when the name is known, the hash equals that name's entry ignoring case, and level
    /// is exactly asInvoker, compared case-sensitively.
    /// </summary>
    internal static bool Matches(string path, string hash, string level) =>
        MatchesName(path) && hash.Equals(ExpectedHash(path), StringComparison.OrdinalIgnoreCase) && level == "asInvoker";
}

internal static class ExecutableManifest
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryEx(string file, IntPtr reserved, uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindResource(IntPtr module, IntPtr name, IntPtr type);
    [DllImport("kernel32.dll")] private static extern uint SizeofResource(IntPtr module, IntPtr resource);
    [DllImport("kernel32.dll")] private static extern IntPtr LoadResource(IntPtr module, IntPtr resource);
    [DllImport("kernel32.dll")] private static extern IntPtr LockResource(IntPtr resource);
    [DllImport("kernel32.dll")] private static extern bool FreeLibrary(IntPtr module);

    internal static string? ReadLevel(string path)
    {
        var module = LoadLibraryEx(path, IntPtr.Zero, 0x22);
        // A failed load throws with the last Win32 error. Once the module is loaded, the finally
        // block frees it on every path.
        if (module == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            // Looks up resource ID 1 of type 24. A missing resource, an out-of-range size or a
            // null pointer yields null rather than an error.
            var resource = FindResource(module, new IntPtr(1), new IntPtr(24));
            if (resource == IntPtr.Zero) return null;
            var size = SizeofResource(module, resource);
            // 0x40000 is 262,144 bytes, which equals the 256 × 1024 character limit given to the
            // XML reader.
            if (size == 0 || size > 0x40000) return null;
            var pointer = LockResource(LoadResource(module, resource));
            if (pointer == IntPtr.Zero) return null;
            var bytes = new byte[checked((int)size)];
            Marshal.Copy(pointer, bytes, 0, bytes.Length);
            return ReadLevel(bytes);
        }
        finally { FreeLibrary(module); }
    }

    internal static string? ReadLevel(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        // DTDs are prohibited and no resolver is set, so no external entities are fetched. A
        // document over 256K characters fails to load.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 256 * 1024,
        });
        var document = new XmlDocument { XmlResolver = null };
        document.Load(reader);
        // Matches the element in any namespace. Exactly one match is required: zero or several
        // matches, or a missing level attribute, give null.
        var nodes = document.SelectNodes("//*[local-name()='requestedExecutionLevel']");
        return nodes is { Count: 1 } ? nodes[0]?.Attributes?["level"]?.Value : null;
    }
}
