/*
 * Persists the backup destination as JSON under the data root and manages which player profiles
 * are active. SaveBackupSettingsStore validates a destination before writing it. Its WriteJson
 * replaces a file through a temp file and a move, and SaveProfile reuses it for its own files.
 * SaveProfile works through a bound player-data set when PlayerDataBinding.Open returns one.
 * Otherwise it uses profiles.sqlite with active-players.json and active-profile.json.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace LorroVel;

public sealed record SaveBackupSettings(string? Destination = null);
public sealed record SaveBackupStatus(string? Destination, int Pending, DateTimeOffset? LastCopiedUtc, string Message);

public sealed class SaveBackupSettingsStore {
    private string dataRoot;
    public SaveBackupSettingsStore(string dataRoot) => this.dataRoot = dataRoot;
    private string FilePath => Path.Combine(@dataRoot, "save-backup-settings.json");

    /// <summary>
    /// A missing file or a JSON null gives default settings with no destination. Malformed JSON
    /// throws a JsonException.
    /// </summary>
    public SaveBackupSettings Load()
        => File.Exists(FilePath) ? JsonSerializer.Deserialize<SaveBackupSettings>(File.ReadAllText(FilePath)) ?? new() : new();

    /// <summary>
    /// A blank destination clears the setting by writing null. The saveFolders argument adds paths
    /// that the destination must not overlap.
    /// </summary>
    public void Save(string? destination, IEnumerable<string>? saveFolders = null) {
        string? full = null;
        if (!string.IsNullOrWhiteSpace(destination)) {
            destination = destination.Trim();
            // Only fully qualified paths pass, such as C:\Backups or \\server\share\Backups. A
            // relative or drive-relative path like C:Backups is rejected.
            if (!Path.IsPathFullyQualified(destination) || destination.IndexOfAny(['*', '?', '<', '>', '|', '"']) >= 0
                // Disse navneområder kan omgå normal Windows-stiparsning.
                || destination.StartsWith(@"\\?\", StringComparison.Ordinal)
                || destination.StartsWith(@"\\.\", StringComparison.Ordinal))
                throw new ArgumentException("Angiv en fuld lokal sti, et netværksdrev eller en UNC-sti.");
            full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destination));
            var reserved = new[] { dataRoot, Environment.GetFolderPath(Environment.SpecialFolder.Windows) }
                .Concat(saveFolders ?? [])
                .Where(path => !string.IsNullOrWhiteSpace(path));
            // A bare volume or share root such as D:\ is rejected. So is any path that equals,
            // contains or lies inside the data root, the Windows folder or a given save folder.
            if (full.Equals(Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full)!), StringComparison.OrdinalIgnoreCase)
                || reserved.Any(path => Overlaps(full, path)))
                throw new ArgumentException("Vælg en separat backupmappe uden for spil, aktive saves og Cartridges lokale data.");
        }
        WriteJson(FilePath, new SaveBackupSettings(full));
    }

    /// <summary>
    /// The separator is appended before the prefix test, so C:\Games2 does not count as inside
    /// C:\Games. The comparison ignores case.
    /// </summary>
    public static bool Overlaps(string a, string b) {
        a = Path.TrimEndingDirectorySeparator(Path.GetFullPath(a));
        b = Path.TrimEndingDirectorySeparator(Path.GetFullPath(b));
        return a.Equals(b, StringComparison.OrdinalIgnoreCase)
            || a.StartsWith(b + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || b.StartsWith(a + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The random temp name with CreateNew never reuses an existing file. The flush before the move
    /// means the target is only replaced by fully written content. The finally block removes the
    /// temp file when serialization or the move fails.
    /// </summary>
    internal static void WriteJson<T>(string path, T value) {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                JsonSerializer.Serialize(stream, value);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, path, overwrite: true);
        } finally {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}

public static class SaveProfile {
    /// <summary>
    /// Index 0 of the returned list is the active profile. A group file that deserializes to null,
    /// or that names an unknown id, throws InvalidDataException rather than falling back.
    /// </summary>
    public static IReadOnlyList<CartridgeProfile> Players(string dataRoot) {
        CartridgeSetup.RequirePlayerData(dataRoot);
        // Når player-data er bundet, læses profil og gruppe derfra; ellers bruges
        // de lokale filer active-players.json og active-profile.json.
        PlayerDataFiles? playerData = PlayerDataBinding.Open(dataRoot);
        if (playerData is not null) return PlayerDataBinding.Players(playerData.Index);
        var profiles = new CartridgeProfileStore(Path.Combine(dataRoot, "profiles.sqlite")).All();
        string groupFile = Path.Combine(dataRoot, "active-players.json");
        if (File.Exists(groupFile)) {
            var group = (JsonSerializer.Deserialize<string[]>(File.ReadAllText(groupFile))
                ?? throw new InvalidDataException("Spillergruppen kunne ikke læses."))
                .Select(id => profiles.FirstOrDefault(profile => profile.Id == id)
                    ?? throw new InvalidDataException("En spillerprofil i gruppen findes ikke.")).ToArray();
            // Validerer identiteten, så en beskadiget fil ikke slipper videre.
            PlayerGroups.Identity(group);
            return group;
        }
        try {
            // A missing or unreadable file, bad JSON, a JSON null or an unknown id all fall back
            // to the first stored profile.
            string id = JsonSerializer.Deserialize<string>(File.ReadAllText(Path.Combine(dataRoot, "active-profile.json")))!;
            return [profiles.FirstOrDefault(profile => profile.Id == id) ?? profiles[0]];
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) {
            return [profiles[0]];
        }
    }

    public static void Select(string dataRoot, string profileId) => SelectPlayers(dataRoot, [profileId]);
    /// <summary>
    /// Every id must exist, or nothing is written. profileIds[0] becomes the active profile.
    /// </summary>
    public static void SelectPlayers(string dataRoot, IReadOnlyList<string> profileIds) {
        CartridgeSetup.RequirePlayerData(dataRoot);
        PlayerDataFiles? playerData = PlayerDataBinding.Open(dataRoot);
        if (playerData is not null) {
            new PlayerDataProfiles(playerData).SelectPlayers(profileIds);
            return;
        }
        var store = new CartridgeProfileStore(Path.Combine(dataRoot, "profiles.sqlite"));
        IReadOnlyList<CartridgeProfile> profiles = store.All();
        CartridgeProfile[] selected = profileIds
            .Select(id => profiles.FirstOrDefault(p => p.Id == id) ?? throw new ArgumentException("Profilen findes ikke."))
            .ToArray();
        new PlayerGroups(dataRoot).Register(selected);
        // Gruppen gemmes først, så en afbrydelse mellem skriverne efterlader en gyldig gruppe.
        SaveBackupSettingsStore.WriteJson(Path.Combine(dataRoot, "active-players.json"), profileIds);
        try {
            // Failures here are swallowed because the group file is already written, and Players
            // reads that file first.
            SaveBackupSettingsStore.WriteJson(Path.Combine(dataRoot, "active-profile.json"), profileIds[0]);
            // Marking runs in reverse, so the first requested profile is marked last.
            foreach (CartridgeProfile profile in selected.Reverse())
                store.MarkSelected(profile.Id);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException) { }
    }

    public static CartridgeProfile Active(string dataRoot) => Players(dataRoot)[0];
    /// <summary>
    /// The whole group is passed to PlayerGroups.Identity, and its result is the profile that saves
    /// belong to.
    /// </summary>
    public static CartridgeProfile ForSaves(string dataRoot) => PlayerGroups.Identity(Players(dataRoot));
}
