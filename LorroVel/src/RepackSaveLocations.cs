/*
 * Finds where a game installed from a repack keeps its saves. It scans the install folder for a
 * fixed set of emulator config file names and collects the numeric app ids they contain. It goes
 * on only when exactly one distinct id is found. That id is joined onto a fixed list of per-user
 * save roots and their immediate subfolders, keeping only folders that exist. It is also joined
 * onto paths named by configs.user.ini files under a steam_settings folder. Every candidate goes
 * through AddFolder, which makes the path absolute, runs the link check and drops case-insensitive
 * duplicates, before the result is sorted.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace LorroVel;

public static class RepackSaveLocations {
    /// <summary>
    /// Returns a null id and no folders in three cases. The third argument is true when the scan
    /// hit the file limit or more than one id was found. It is false when the install folder is
    /// missing or no usable id was found.
    /// </summary>
    public static RepackSaveMatch Find(string installPath, SaveLocationRoots? locations = null) {
        if (!Directory.Exists(installPath))
            return new RepackSaveMatch(null, Array.Empty<string>(), false);
        locations ??= SaveLocationRoots.Current;

        var ids = new HashSet<string>(StringComparer.Ordinal);
        List<string> configs = [];
        // Reparse points are skipped, so junctions and symlinks cannot lead the scan outside the
        // install folder or into a loop.
        var options = new EnumerationOptions {
            RecurseSubdirectories = true, MaxRecursionDepth = 12, IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint
        };

        int entries = 0;
        foreach (string file in Directory.EnumerateFiles(installPath, "*", options)) {
            // Every enumerated file counts toward the limit, not only matching ones, so the
            // 30,001st file ends the scan.
            if (++entries > 30_000)
                return new RepackSaveMatch(null, Array.Empty<string>(), true);
            string name = Path.GetFileName(file).ToLowerInvariant();
            if (name is not ("steam_appid.txt" or "steam_api64.ini" or "steamclient.ini" or "steam_emu.ini"
                or "steam_api.ini" or "smartsteamemu.ini" or "configs.user.ini")
                || new FileInfo(file).Length > 1024 * 1024)
                continue;
            // These files are only read after the app id is settled, because their paths are
            // joined with it.
            if (name == "configs.user.ini") {
                configs.Add(file);
                continue;
            }
            if (name == "steam_appid.txt") {
                AddId(File.ReadAllText(file), ids);
                continue;
            }
            // ReadIni keeps only the last value per key in a file, so one ini contributes at most
            // one id per key spelling.
            foreach ((string key, string value) in ReadIni(file))
                if (key is "appid" or "app_id" or "steamappid")
                    AddId(value, ids);
        }
        // Two files naming different ids, such as 1234 and 5678, give ids.Count == 2 and are
        // reported as ambiguous.
        if (ids.Count != 1)
            return new RepackSaveMatch(null, Array.Empty<string>(), ids.Count > 1);

        string appId = ids.Single();
        HashSet<string> folders = new(StringComparer.OrdinalIgnoreCase);
        string[] roots = [
            Path.Combine(locations.Roaming, "GSE Saves"),
            Path.Combine(locations.Roaming, "Goldberg SteamEmu Saves"),
            Path.Combine(locations.PublicDocuments, "Steam", "CODEX"),
            Path.Combine(locations.PublicDocuments, "Steam", "RUNE"),
            Path.Combine(locations.Documents, "Steam", "TENOKE"),
            Path.Combine(locations.PublicDocuments, "EMPRESS"),
            Path.Combine(locations.PublicDocuments, "OnlineFix"),
            Path.Combine(locations.PublicDocuments, "CPY_SAVES"),
            Path.Combine(locations.Roaming, "SmartSteamEmu"),
            Path.Combine(locations.Roaming, "SKIDROW"),
            Path.Combine(locations.Local, "SKIDROW"),
            Path.Combine(locations.PublicDocuments, "3DMGAME"),
            Path.Combine(locations.Roaming, "FLT"),
            Path.Combine(locations.Roaming, "ALi"),
            Path.Combine(locations.ProgramData, "Steam", "RLD!"),
            Path.Combine(locations.PublicDocuments, "Steam")
        ];
        // Each root is probed as root\appId and one level deeper, as root\sub\appId, over at most
        // 256 subfolders. Both probes only keep folders that already exist.
        foreach (string root in roots) {
            AddFolder(Path.Combine(root, appId), true);
            if (Directory.Exists(root))
                foreach (string folder in Directory.EnumerateDirectories(root, "*",
                    new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }).Take(256))
                    AddFolder(Path.Combine(folder, appId), true);
        }

        foreach (string config in configs) {
            if (string.Equals(Path.GetFileName(Path.GetDirectoryName(config)), "steam_settings",
                    StringComparison.OrdinalIgnoreCase)) {
                var values = ReadIni(config).ToDictionary(pair => pair.Key, pair => pair.Value,
                    StringComparer.OrdinalIgnoreCase);
                // This is the folder that contains steam_settings. A relative local_save_path is
                // resolved against it.
                string appBase = Path.GetDirectoryName(Path.GetDirectoryName(config))!;
                // local_save_path takes precedence and skips the saves_folder_name fallback, even
                // when its value is rejected. For example, "saves" under C:\Games\X gives
                // C:\Games\X\saves\<appId>. That folder is added even if it does not exist yet.
                if (values.TryGetValue("local_save_path", out string? local)
                    && !string.IsNullOrWhiteSpace(local)) {
                    if (local.IndexOfAny(['%', '*', '?', '<', '>']) < 0)
                        AddFolder(Path.Combine(Path.GetFullPath(local, appBase), appId));
                    continue;
                }
                // The name must be a single path segment under Roaming. When the key is absent,
                // "GSE Saves" is used.
                string name = values.GetValueOrDefault("saves_folder_name", "GSE Saves");
                if (name.Length > 0 && name is not ("." or "..") && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                    && !name.Contains('/') && !name.Contains('\\'))
                    AddFolder(Path.Combine(locations.Roaming, name, appId));
            }
        }

        return new RepackSaveMatch(appId, folders.Order(StringComparer.OrdinalIgnoreCase).ToArray(), false);

        // NumberStyles.None accepts only plain digits after trimming and quote removal. The values
        // 0 and 1 are rejected. Reformatting makes "0042" and "42" the same id.
        static void AddId(string value, HashSet<string> ids) {
            if (uint.TryParse(value.Trim().Trim('"'), NumberStyles.None, CultureInfo.InvariantCulture, out uint id) && id > 1)
                ids.Add(id.ToString(CultureInfo.InvariantCulture));
        }
        // Any IO, argument or access error, including one thrown by GameFilePaths.EnsureNoLinks,
        // silently drops the folder instead of failing the whole search.
        void AddFolder(string folder, bool existingOnly = false) {
            try {
                string full = Path.GetFullPath(folder);
                if (existingOnly && !Directory.Exists(full)) return;
                GameFilePaths.EnsureNoLinks(full);
                folders.Add(full);
            } catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Comment and section lines are skipped, so keys from every section merge into one result.
    /// Lines without a key before '=' are ignored, keys are compared lowercased, and a later
    /// duplicate overwrites an earlier one.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, string>> ReadIni(string file) {
        Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);
        foreach (string line in File.ReadLines(file)) {
            string trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed[0] is '#' or ';' or '[')
                continue;
            int separator = trimmed.IndexOf('=');
            if (separator <= 0)
                continue;
            string key = trimmed[..separator].Trim().ToLowerInvariant();
            if (key is "appid" or "app_id" or "steamappid" or "local_save_path" or "saves_folder_name")
                result[key] = trimmed[(separator + 1)..].Trim().Trim('"');
        }
        return result;
    }
}
