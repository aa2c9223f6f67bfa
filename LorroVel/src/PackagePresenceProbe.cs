using System.Text.Json;

namespace LorroVel;

/// <summary>
/// Checks whether a package recorded at a path is still on the drive. A ZIP file counts when it
/// exists; a published package folder counts when its manifest is readable and every listed file
/// has its expected size.
/// </summary>
public static class PackagePresenceProbe
{
    /// <summary>
    /// Unknown when the root (the library or download drive) cannot be reached or the files cannot
    /// be read, so an offline network drive never marks packages as missing.
    /// </summary>
    public static PackagePresence Read(string root, string path, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            if (!Path.IsPathFullyQualified(root) || !Directory.Exists(root) || !Path.IsPathFullyQualified(path))
                return PackagePresence.Unknown;
            GameFilePaths.EnsureNoLinks(path);
            if (File.Exists(path)) return PackagePresence.Present;
            if (!Directory.Exists(path)) return PackagePresence.Missing;
            var manifest = PackagePaths.Read<PackageManifest>(Path.Combine(path, PackagePaths.Manifest));
            if (manifest?.Files is not { Count: > 0 }) return PackagePresence.Missing;
            foreach (var file in manifest.Files)
            {
                ct.ThrowIfCancellationRequested();
                var full = PackagePaths.SafeFile(path, file.Name);
                if (!File.Exists(full) || new FileInfo(full).Length != file.ExpectedBytes) return PackagePresence.Missing;
            }
            return PackagePresence.Present;
        }
        // A manifest that cannot be parsed, or a listed path that leaves the package, is not a package.
        catch (Exception ex) when (ex is JsonException or InvalidDataException) { return PackagePresence.Missing; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return PackagePresence.Unknown; }
    }
}
