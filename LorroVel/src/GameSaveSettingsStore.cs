/*
 * Stores each game's save-folder settings as one JSON file under "save-settings" in a data root,
 * named by a hash of the game id. Save validates the folder, rejects a manifest match already held
 * by another game, then writes through a .tmp file moved over the target. Load returns null when
 * no file exists but throws when the stored GameId differs from the requested id.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LorroVel;

public sealed record GameSaveSettings(string GameId, string Folder, string ManifestGame, bool Enabled = true);

public sealed class GameSaveSettingsStore
{
    string root;
    public GameSaveSettingsStore(string dataRoot) => root = dataRoot;
    string SettingsPath(string id) => Path.Combine(root, "save-settings", Key(id) + ".json");
    /// <summary>
    /// Same scheme as GameMetadataStore: 24 hex characters of the SHA-256 of the UTF-8 id.
    /// </summary>
    public static string Key(string id) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)))[..24];

    public GameSaveSettings? Load(string id)
    {
        var path = SettingsPath(id);
        if (!File.Exists(path)) return null;
        return JsonSerializer.Deserialize<GameSaveSettings>(File.ReadAllText(path)) is { GameId: var saved } settings && saved == id
            ? settings : throw new InvalidDataException("Saveindstillinger kunne ikke læses.");
    }

    public void Save(GameSaveSettings settings)
    {
        AlphaDataIsolation.SaveRoot(settings.Folder);
        ValidateFolder(settings.Folder);
        var path = SettingsPath(settings.GameId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Every stored file is scanned so two games can't share one ManifestGame; re-saving the
        // same game with its own manifest passes.
        foreach (var old in Directory.EnumerateFiles(Path.GetDirectoryName(path)!, "*.json"))
            if (JsonSerializer.Deserialize<GameSaveSettings>(File.ReadAllText(old)) is { } current &&
                current.GameId != settings.GameId && current.ManifestGame == settings.ManifestGame)
                throw new ArgumentException("Dette save-match bruges allerede af et andet spil i biblioteket.");
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(settings));
        File.Move(path + ".tmp", path, true);
    }

    public void Reset(string id)
    {
        var current = Load(id); if (current is null) return;
        var path = SettingsPath(id);
        // Reset keeps the folder and manifest, so a later Load still returns them, only with
        // Enabled false.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(current with { Enabled = false }));
        File.Move(path + ".tmp", path, true);
    }

    public string ValidateFolder(string folder)
    {
        // Returns the full path without a trailing separator, after refusing relative paths and
        // wildcard characters.
        if (!Path.IsPathFullyQualified(folder) || folder.IndexOfAny(new[] { '*', '?', '[', ']', '<', '>' }) >= 0)
            throw new ArgumentException("Vælg en konkret save-mappe uden jokertegn.");
        var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        if (!Directory.Exists(normalized)) throw new ArgumentException("Save-mappen findes ikke.");
        // Only exact matches are refused: the user profile folder itself fails, while a game's
        // folder below it passes.
        foreach (var broad in new[] { Path.GetPathRoot(normalized), root, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.Windows) }.Where(root => !string.IsNullOrWhiteSpace(root)))
            if (string.Equals(normalized, Path.TrimEndingDirectorySeparator(Path.GetFullPath(broad!)), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Vælg spillets egen undermappe, ikke en fælles rodmappe.");
        var isolated = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // Both directions are checked, and appending the separator keeps "D:\Data2" from counting
        // as inside "D:\Data".
        if (normalized.StartsWith(isolated + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            isolated.StartsWith(normalized + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Save-mappen må ikke indeholde eller ligge i Cartridges backupområde.");
        return normalized;
    }
}
