using System.Security.Cryptography;

namespace LorroVel;

/// <summary>
/// Secret files of the store (resolved links, archive passwords, browser captures, the TorBox key).
/// On Windows the bytes are protected with DPAPI for the current user, so only the same Windows user
/// can read them back. Other systems have no DPAPI: there the file is created readable and writable
/// by its owner only (mode 0600), the usual protection for secrets on those systems.
/// </summary>
internal static class ProtectedSecret
{
    public static void Write(string path, byte[] secret)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (OperatingSystem.IsWindows())
        {
            File.WriteAllBytes(path, ProtectedData.Protect(secret, null, DataProtectionScope.CurrentUser));
            return;
        }
        // The content goes to a fresh owner-only file that then replaces the old one, so the
        // secret is never readable by others, not even while it is written.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, new FileStreamOptions
            {
                Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            }))
                stream.Write(secret);
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>Null when the file does not exist.</summary>
    public static byte[]? Read(string path)
    {
        if (!File.Exists(path)) return null;
        var data = File.ReadAllBytes(path);
        return OperatingSystem.IsWindows() ? ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser) : data;
    }
}
