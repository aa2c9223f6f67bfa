/*
 * Turns absolute paths into Windows extended-length form for native loading, and for executables
 * tries to bring long paths under the classic length limit with short names; other platforms get
 * the path unchanged.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using LorroVel.Packaging;

namespace LorroVel.ModuleRuntime;

internal static class NativePackagePath
{
    [DllImport("kernel32.dll", EntryPoint = "GetShortPathNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern uint GetShortPathName(string path, StringBuilder buffer, uint capacity);

    /// <summary>
    /// For example "C:\a" becomes "\\?\C:\a" and "\\srv\share" becomes "\\?\UNC\srv\share"; paths
    /// that already carry the prefix are left as they are.
    /// </summary>
    internal static string ForLoader(string absolutePath)
        => OperatingSystem.IsWindows() && !absolutePath.StartsWith("\\\\?\\", StringComparison.Ordinal)
            ? absolutePath.StartsWith("\\\\", StringComparison.Ordinal)
                ? "\\\\?\\UNC\\" + absolutePath[2..]
                : "\\\\?\\" + absolutePath
            : absolutePath;

    internal static string ForExecutable(string absolutePath)
    {
        var loader = ForLoader(absolutePath);
        // Prefixed paths under 240 characters are returned without a short-name lookup.
        if (!OperatingSystem.IsWindows() || loader.Length < 240) return loader;
        var buffer = new StringBuilder(32_768);
        var length = GetShortPathName(loader, buffer, (uint)buffer.Capacity);
        // The short form is used only when the call succeeded, fit the buffer and is actually
        // shorter.
        if (length > 0 && length < buffer.Capacity && buffer.Length < loader.Length) loader = buffer.ToString();
        // The result must still be under 260 characters, or the path is rejected.
        if (loader.Length >= 260) throw new PackageException("application_program_path_too_long");
        return loader;
    }
}
