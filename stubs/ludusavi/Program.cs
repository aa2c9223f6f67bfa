// Stand-in for Ludusavi, the save backup program the Kit runs as ludusavi.exe. It is NOT Ludusavi: it
// understands only the commands and options LorroVel.LudusaviClient sends and answers with the same
// JSON shapes (--api), doing real file copies. Differences from the real program:
// - config.yaml and manifest.yaml are read as JSON (JSON is valid YAML, and LudusaviClient writes
//   its configurations as JSON); a manifest that is not JSON counts as empty;
// - no registry, cloud, Steam or store lookups; "<storeUserId>" and similar store placeholders match nothing;
// - backups are kept as <path>/<game>/mapping.yaml (JSON) with one folder (simple) or one .zip per
//   full backup named backup-<UTC time>, files stored under drive-C/..., drive-0/... like the real layout.
// Commands: find, backup [--preview], backups, restore [--preview], manifest show.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var options = new Dictionary<string, string>(StringComparer.Ordinal);
var flags = new HashSet<string>(StringComparer.Ordinal);
var words = new List<string>();
string[] valued = ["--config", "--path", "--backup", "--format", "--full-limit", "--differential-limit"];
for (var i = 0; i < args.Length; i++)
{
    // "find --backup" is a flag; "restore --backup <id>" names a backup.
    if (valued.Contains(args[i]) && i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)) options[args[i]] = args[++i];
    else if (args[i].StartsWith("--", StringComparison.Ordinal)) flags.Add(args[i]);
    else words.Add(args[i]);
}
// Without a command, this prints an error and exits with 2, whereas Ludusavi run with no arguments
// opens its window.
if (words.Count == 0) return Fail("Ingen kommando.");
var configDir = options.GetValueOrDefault("--config") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ludusavi");
var config = ReadJson(Path.Combine(configDir, "config.yaml"));
var manifest = config?["manifest"]?["enable"]?.GetValue<bool>() == false ? new JsonObject() : ReadJson(Path.Combine(configDir, "manifest.yaml")) ?? new JsonObject();
var customs = (config?["customGames"] as JsonArray ?? []).OfType<JsonObject>().ToArray();

try
{
    // Each of backup, backups and restore handles only the first game named after it. Ludusavi
    // accepts several names, and for backup and restore, none at all, meaning every game.
    return words[0] switch
    {
        "find" => Find(words.Skip(1).ToArray()),
        "backup" => Backup(words[1]),
        "backups" => Backups(words[1]),
        "restore" => Restore(words[1]),
        "manifest" when words.ElementAtOrDefault(1) == "show" => Print(manifest),
        _ => Fail("Ukendt kommando: " + words[0])
    };
}
catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
{
    Console.Error.WriteLine(error.Message);
    Print(new JsonObject { ["errors"] = new JsonObject { ["someGamesFailed"] = true }, ["games"] = new JsonObject() });
    return 1;
}

int Find(string[] names)
{
    static string Normal(string value) => new(value.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    var known = customs.Select(p => (string)p["name"]!).Concat(manifest.Select(p => p.Key)).Distinct().ToArray();
    var games = new JsonObject();
    foreach (var name in names)
        foreach (var match in known.Where(p => p == name || flags.Contains("--normalized") && Normal(p) == Normal(name)))
            games[match] = new JsonObject();
    if (games.Count == 0)
    {
        Print(new JsonObject { ["errors"] = new JsonObject { ["unknownGames"] = new JsonArray([.. names.Select(p => JsonValue.Create(p))]) }, ["games"] = games });
        return 1;
    }
    return Print(new JsonObject { ["games"] = games });
}

int Backup(string game)
{
    if (!Known(game)) return Unknown(game);
    var files = SaveFiles(game);
    var games = new JsonObject();
    if (files.Length != 0)
        games[game] = new JsonObject
        {
            ["decision"] = "Processed",
            ["change"] = "New",
            ["files"] = new JsonObject(files.Select(p => KeyValuePair.Create(Slashes(p), (JsonNode?)new JsonObject { ["change"] = "New", ["bytes"] = new FileInfo(p).Length }))),
            ["registry"] = new JsonObject()
        };
    if (!flags.Contains("--preview") && files.Length != 0)
    {
        var folder = GameFolder(game);
        Directory.CreateDirectory(folder);
        var mapping = Mapping(game);
        var backups = mapping["backups"]!.AsArray();
        var when = DateTimeOffset.UtcNow;
        var name = "backup-" + when.ToString("yyyyMMdd'T'HHmmss'Z'");
        while (backups.Any(p => (string)p!["name"]! == name)) name = "backup-" + (when = when.AddSeconds(1)).ToString("yyyyMMdd'T'HHmmss'Z'");
        var zip = options.GetValueOrDefault("--format") == "zip";
        var listed = new JsonObject();
        using (var archive = zip ? ZipFile.Open(Path.Combine(folder, name + ".zip"), ZipArchiveMode.Create) : null)
            foreach (var file in files)
            {
                var stored = Stored(file);
                if (archive is not null) archive.CreateEntryFromFile(file, stored);
                else
                {
                    var target = Path.Combine(folder, name, stored);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(file, target);
                }
                listed[Slashes(file)] = new JsonObject { ["hash"] = Hash(file), ["size"] = new FileInfo(file).Length };
            }
        backups.Add(new JsonObject { ["name"] = name, ["when"] = when.ToString("O"), ["format"] = zip ? "zip" : "simple", ["files"] = listed });
        // Only full backups are made (differential limit 0); the oldest go beyond the full limit.
        var limit = int.Parse(options.GetValueOrDefault("--full-limit") ?? "1");
        while (backups.Count > Math.Max(1, limit))
        {
            var old = backups[0]!;
            var oldPath = Path.Combine(folder, (string)old["name"]!);
            if ((string?)old["format"] == "zip") File.Delete(oldPath + ".zip"); else Directory.Delete(oldPath, true);
            backups.RemoveAt(0);
        }
        File.WriteAllText(Path.Combine(folder, "mapping.yaml"), mapping.ToJsonString());
    }
    // The overall block holds only totalGames and processedGames, both equal to the number of
    // games with files; Ludusavi also reports byte totals and the count of changed games.
    return Print(new JsonObject { ["overall"] = new JsonObject { ["totalGames"] = games.Count, ["processedGames"] = games.Count }, ["games"] = games });
}

int Backups(string game)
{
    // Every backup is reported as unlocked and no lock is ever kept, unlike Ludusavi, which can
    // lock backups.
    var list = File.Exists(Path.Combine(GameFolder(game), "mapping.yaml"))
        ? Mapping(game)["backups"]!.AsArray().Select(p => (JsonNode?)new JsonObject { ["name"] = (string)p!["name"]!, ["when"] = (string)p["when"]!, ["locked"] = false })
        : [];
    return Print(new JsonObject { ["games"] = new JsonObject { [game] = new JsonObject { ["backups"] = new JsonArray([.. list]) } } });
}

int Restore(string game)
{
    var id = options.GetValueOrDefault("--backup");
    // Without --backup this picks the first entry, which is the oldest kept backup because new
    // ones are appended and the oldest are removed from the front; Ludusavi restores the latest by
    // default. Example: with --full-limit 3 and backups A, B, C made in that order, A is restored.
    var backup = File.Exists(Path.Combine(GameFolder(game), "mapping.yaml"))
        ? Mapping(game)["backups"]!.AsArray().FirstOrDefault(p => id is null || (string)p!["name"]! == id) : null;
    if (backup is null) return Unknown(game);
    var redirects = (config?["redirects"] as JsonArray ?? []).OfType<JsonObject>()
        .Where(p => (string?)p["kind"] is "restore" or "bidirectional")
        .Select(p => ((string)p["source"]!, (string)p["target"]!)).ToArray();
    var folder = Path.Combine(GameFolder(game), (string)backup["name"]!);
    using var archive = (string?)backup["format"] == "zip" ? ZipFile.OpenRead(folder + ".zip") : null;
    var output = new JsonObject();
    foreach (var (original, info) in backup["files"]!.AsObject())
    {
        var (source, target) = redirects.FirstOrDefault(p => original == p.Item1 || original.StartsWith(p.Item1.TrimEnd('/') + "/", StringComparison.Ordinal));
        var destination = source is null ? original : target.TrimEnd('/') + original[source.TrimEnd('/').Length..];
        var change = !File.Exists(destination) ? "New" : Hash(destination) == (string)info!["hash"]! ? "Same" : "Different";
        var entry = new JsonObject { ["change"] = change, ["bytes"] = (long)info!["size"]! };
        if (source is not null) entry["redirectedPath"] = destination;
        output[original] = entry;
        if (flags.Contains("--preview") || change == "Same") continue;
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        if (archive is not null) archive.GetEntry(Stored(original))!.ExtractToFile(destination, true);
        else File.Copy(Path.Combine(folder, Stored(original)), destination, true);
        if (Hash(destination) != (string)info["hash"]!) throw new IOException("Gendannet fil stemmer ikke: " + destination);
    }
    return Print(new JsonObject { ["games"] = new JsonObject { [game] = new JsonObject { ["decision"] = "Processed", ["files"] = output, ["registry"] = new JsonObject() } } });
}

bool Known(string game) => customs.Any(p => (string?)p["name"] == game) || manifest.ContainsKey(game);

int Unknown(string game)
{
    Print(new JsonObject { ["errors"] = new JsonObject { ["unknownGames"] = new JsonArray(JsonValue.Create(game)) }, ["games"] = new JsonObject() });
    return 1;
}

// The save files of a game: its custom entry's files (alone when it overrides, else with the
// manifest's), each a file, a folder (all files below it) or a glob, after placeholders are filled.
string[] SaveFiles(string game)
{
    var custom = customs.FirstOrDefault(p => (string?)p["name"] == game);
    var patterns = (custom?["files"] as JsonArray ?? []).Select(p => (string)p!).ToList();
    var installDirs = (custom?["installDir"] as JsonArray ?? []).Select(p => (string)p!).ToList();
    if ((string?)custom?["integration"] != "override" && manifest[game] is JsonObject entry)
    {
        var os = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "mac" : "linux";
        foreach (var (pattern, rule) in entry["files"] as JsonObject ?? [])
            if (rule?["when"] is not JsonArray { Count: > 0 } when || when.Any(p => p?["os"] is null || (string?)p["os"] == os))
                patterns.Add(pattern);
        installDirs.AddRange((entry["installDir"] as JsonObject ?? []).Select(p => p.Key));
    }
    if (installDirs.Count == 0) installDirs.Add(game);
    var roots = (config?["roots"] as JsonArray ?? []).Select(p => (string)p!["path"]!).ToArray();
    var found = new SortedSet<string>(StringComparer.Ordinal);
    foreach (var pattern in patterns)
        foreach (var path in Expand(pattern, roots, installDirs))
            foreach (var file in Match(path)) found.Add(Path.GetFullPath(file));
    return [.. found];
}

IEnumerable<string> Expand(string pattern, string[] roots, List<string> installDirs)
{
    string Folder(Environment.SpecialFolder folder) => Environment.GetFolderPath(folder).Replace('\\', '/');
    var common = pattern.Replace("<home>", Folder(Environment.SpecialFolder.UserProfile))
        .Replace("<winDocuments>", Folder(Environment.SpecialFolder.MyDocuments))
        .Replace("<winAppData>", Folder(Environment.SpecialFolder.ApplicationData))
        .Replace("<winLocalAppData>", Folder(Environment.SpecialFolder.LocalApplicationData))
        .Replace("<winProgramData>", Folder(Environment.SpecialFolder.CommonApplicationData))
        .Replace("<winPublic>", Environment.GetEnvironmentVariable("PUBLIC")?.Replace('\\', '/') ?? "<winPublic>")
        .Replace("<osUserName>", Environment.UserName);
    if (!common.Contains("<base>") && !common.Contains("<root>") && !common.Contains("<game>")) { yield return common; yield break; }
    foreach (var root in roots)
        foreach (var dir in installDirs)
            yield return common.Replace("<base>", root.TrimEnd('/', '\\') + "/" + dir).Replace("<root>", root).Replace("<game>", dir);
}

IEnumerable<string> Match(string pattern)
{
    if (pattern.Contains('<')) return [];
    if (File.Exists(pattern)) return [pattern];
    if (Directory.Exists(pattern)) return Directory.EnumerateFiles(pattern, "*", SearchOption.AllDirectories);
    var parts = pattern.Replace('\\', '/').Split('/');
    var literal = parts.TakeWhile(p => p.IndexOfAny(['*', '?', '[']) < 0).ToArray();
    if (literal.Length == parts.Length) return [];
    var start = string.Join('/', literal);
    if (start.Length == 0) start = "/";
    if (!Directory.Exists(start)) return [];
    // A "[" only marks where the literal start folder ends; since Regex.Escape turns it into a
    // literal bracket, a class such as [ab] matches only the text "[ab]", not the one-character
    // classes of Ludusavi's globs.
    var regex = new Regex("^" + Regex.Escape(pattern.Replace('\\', '/')).Replace(@"\*\*", ".*").Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]") + "(/.*)?$",
        OperatingSystem.IsWindows() ? RegexOptions.IgnoreCase : RegexOptions.None);
    return Directory.EnumerateFiles(start, "*", SearchOption.AllDirectories).Where(p => regex.IsMatch(p.Replace('\\', '/')));
}

string GameFolder(string game)
{
    var path = options.GetValueOrDefault("--path") ?? throw new InvalidDataException("--path mangler.");
    var name = new string(game.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is '/' or '\\' or ':' ? '_' : c).ToArray()).Trim().TrimEnd('.');
    return Path.Combine(path, name.Length == 0 ? "_" : name);
}

JsonObject Mapping(string game)
{
    var mapping = ReadJson(Path.Combine(GameFolder(game), "mapping.yaml")) ?? new JsonObject { ["name"] = game, ["backups"] = new JsonArray() };
    if ((string?)mapping["name"] != game) throw new InvalidDataException("Backupmappen tilhører et andet spil.");
    return mapping;
}

// "C:/Games/x.sav" is stored as drive-C/Games/x.sav and "/home/a/x.sav" as drive-0/home/a/x.sav.
static string Stored(string path)
{
    var slashed = Slashes(path);
    return slashed.Length > 1 && slashed[1] == ':' ? "drive-" + char.ToUpperInvariant(slashed[0]) + slashed[2..] : "drive-0" + slashed;
}

static string Slashes(string path) => path.Replace('\\', '/');

static string Hash(string path)
{
    using var stream = File.OpenRead(path);
    return Convert.ToHexString(SHA1.HashData(stream)).ToLowerInvariant();
}

static JsonObject? ReadJson(string path)
{
    if (!File.Exists(path)) return null;
    try { return JsonNode.Parse(File.ReadAllText(path)) as JsonObject; }
    catch (JsonException) { return null; }
}

static int Print(JsonNode value)
{
    Console.Out.Write(value.ToJsonString());
    return 0;
}

static int Fail(string message)
{
    Console.Error.WriteLine(message);
    return 2;
}
