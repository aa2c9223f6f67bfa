/*
 * Lists drives, folders and matching files for a chooser, optionally limited to one root folder.
 * Read and Parent both call Validate first, so every directory they touch passes the root and link
 * checks.
 */
using System.IO;

namespace LorroVel;

public sealed record BrowserEntry(string Name, string Path, bool Directory);

public sealed class CartridgeFileBrowser
{
    readonly bool _foldersOnly;
    readonly string[] _extensions;

    public CartridgeFileBrowser(string? root, bool foldersOnly, string[] extensions)
    {
        // The root is made absolute and stripped of any trailing separator, so the plain string
        // comparisons in Validate and Parent match it.
        Root = root is null ? null : Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        _foldersOnly = foldersOnly;
        _extensions = extensions;
    }

    public string? Root { get; }

    public void Validate(string path)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // The root itself passes without checks. Any other path is handed to
        // GameFilePaths.RelativePath, and its result is discarded, so only whether that call
        // throws matters.
        if (Root is not null && !full.Equals(Root, StringComparison.OrdinalIgnoreCase))
            GameFilePaths.RelativePath(Root, Path.GetRelativePath(Root, full));
        GameFilePaths.EnsureNoLinks(full);
    }

    public BrowserEntry[] Read(string? directory)
    {
        if (directory is null)
        {
            if (Root is not null) return [new(Path.GetFileName(Root), Root, true)];
            return [.. DriveInfo.GetDrives().Where(drive => drive.IsReady &&
                drive.DriveType is DriveType.Fixed or DriveType.Removable)
                .Select(drive => new BrowserEntry(drive.Name, drive.RootDirectory.FullName, true))];
        }
        Validate(directory);
        // System and reparse-point entries are skipped, and IgnoreInaccessible is false, so an
        // access error ends the listing.
        return [.. Directory.EnumerateFileSystemEntries(directory, "*", new EnumerationOptions
            {
                AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint,
                IgnoreInaccessible = false,
            }).Select(path => new BrowserEntry(Path.GetFileName(path), path, Directory.Exists(path)))
            .Where(entry => entry.Directory ||
                !_foldersOnly && _extensions.Contains(Path.GetExtension(entry.Path),
                    StringComparer.OrdinalIgnoreCase))
            .OrderByDescending(entry => entry.Directory).ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)];
    }

    public string? Parent(string directory)
    {
        Validate(directory);
        // At the root the result is null, so navigation cannot climb above it. Without a root, a
        // drive root also returns null.
        return Root is not null &&
            Path.TrimEndingDirectorySeparator(directory).Equals(Root, StringComparison.OrdinalIgnoreCase)
            ? null : Directory.GetParent(directory)?.FullName;
    }
}
