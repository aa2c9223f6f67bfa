using System.Security.Cryptography;

namespace LorroVel;

/// <summary>
/// Removes exactly the listed files of a local save set, and only while they still hold the listed
/// bytes. The constructor opens every file, checks size and SHA-256 and keeps it open with read and
/// delete sharing only, so the set is frozen: nobody can write to a file between the check and its
/// removal. Remove then deletes those files and the folders left empty under the root (the root
/// included), except folders named in keepFolders.
/// </summary>
public sealed class VerifiedLocalSaveRemoval : IDisposable
{
    private readonly string _root;
    private readonly List<(string Path, FileStream Stream)> _held = [];
    private readonly HashSet<string> _keep;
    private bool _removed;

    public VerifiedLocalSaveRemoval(string root, IReadOnlyList<CurrentSaveFile> files, IReadOnlyCollection<string>? keepFolders = null)
    {
        _root = Path.TrimEndingDirectorySeparator(ProfileSaveWorkspace.Validate(root));
        _keep = (keepFolders ?? []).Select(folder => PlaythroughLibrary.SafeChild(_root, folder))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (files.Select(file => file.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Count)
            throw new InvalidDataException("Savesættet nævner den samme fil to gange.");
        try
        {
            foreach (var file in files)
            {
                PlayerDataFormat.RelativePath(file.Path);
                var path = PlaythroughLibrary.SafeChild(_root, file.Path);
                var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                _held.Add((path, stream));
                if (stream.Length != file.Bytes ||
                    Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() != file.Sha256.ToLowerInvariant())
                    throw new IOException("Den lokale savekopi er ændret og bevares til kontrol.");
            }
        }
        catch { Dispose(); throw; }
    }

    public void Remove(Action? afterEachFile = null)
    {
        if (_removed) throw new InvalidOperationException("Savesættet er allerede fjernet.");
        _removed = true;
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { _root };
        foreach (var (path, stream) in _held)
        {
            PlaythroughLibrary.CheckPath(path);
            // The held handle allows delete sharing, so the frozen file itself is what goes; it
            // disappears for good once the handle closes right after.
            File.Delete(path);
            stream.Dispose();
            // Only folders strictly below the root; nothing above it is ever looked at.
            for (var folder = Path.GetDirectoryName(path);
                 folder is not null && folder.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                 folder = Path.GetDirectoryName(folder))
                folders.Add(folder);
            afterEachFile?.Invoke();
        }
        _held.Clear();
        // Deepest folders first, so a parent is only looked at once its children are gone. A folder
        // that still holds anything else stays.
        foreach (var folder in folders.OrderByDescending(folder => folder.Length))
        {
            if (_keep.Contains(folder) || !Directory.Exists(folder)) continue;
            PlaythroughLibrary.CheckPath(folder);
            if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
        }
    }

    public void Dispose()
    {
        foreach (var (_, stream) in _held) stream.Dispose();
        _held.Clear();
    }
}
