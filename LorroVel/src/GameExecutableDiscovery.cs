using System.Text.Json;
using System.Text.RegularExpressions;

namespace LorroVel;

/// <summary>Finds and ranks the start file of an installed game.</summary>
public static class GameExecutableDiscovery
{
    const int MaximumDepth = 4, MaximumCandidates = 200;
    /// <summary>Installers, uninstallers, redistributables and crash or anti-cheat helpers.</summary>
    static readonly Regex Utility = new(@"(?i)^(?:unins\d*|setup|install(?:er)?|.*redist.*|dxsetup|dxwebsetup|dotnetfx.*|oalinst|physx.*|ue[345]prereqsetup.*|.*crash(?:handler|reporter|report).*|easyanticheat.*|beservice.*|quicksfv|vc_?redist.*)$",
        RegexOptions.None, TimeSpan.FromSeconds(1));
    static readonly string[] UtilityFolders = ["_CommonRedist", "CommonRedist", "_Redist", "Redist", "DirectX", "vcredist", "Support", "_Support", "__Installer", "EasyAntiCheat", "BattlEye", "MD5"];
    /// <summary>Engine build suffixes that are not part of the game's name.</summary>
    static readonly Regex BuildSuffix = new(@"(?i)(?:[-_](?:win(?:64|32)|x64|x86)(?:[-_]shipping)?|[-_]?(?:dx1[12]|vulkan|x64|64bit|_64))+$", RegexOptions.None, TimeSpan.FromSeconds(1));

    /// <summary>
    /// Full paths of the .exe files under the installation root that could start the game,
    /// searched at most four folders deep, without links, utilities or redistributable folders.
    /// </summary>
    public static IReadOnlyList<string> Candidates(string installRoot)
    {
        var root = Path.GetFullPath(installRoot);
        if (!Directory.Exists(root)) return [];
        GameFilePaths.EnsureNoLinks(root);
        return [.. Directory.EnumerateFiles(root, "*.exe", new EnumerationOptions
            { RecurseSubdirectories = true, MaxRecursionDepth = MaximumDepth, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive })
            .Where(path => !Utility.IsMatch(Path.GetFileNameWithoutExtension(path)) &&
                !Path.GetRelativePath(root, path).Replace('\\', '/').Split('/').SkipLast(1).Any(part => UtilityFolders.Contains(part, StringComparer.OrdinalIgnoreCase)))
            .Order(StringComparer.OrdinalIgnoreCase).Take(MaximumCandidates)];
    }

    /// <summary>
    /// How well an executable fits the title: 120 for the same title key, 80 when one key contains
    /// the other, 70 for the title's initials, then bonuses for size and a binaries folder and
    /// penalties for depth and launchers. 100 or more is a strong match.
    /// </summary>
    public static int Score(string installRoot, string title, string exePath)
    {
        var name = BuildSuffix.Replace(Path.GetFileNameWithoutExtension(exePath), "");
        var key = GameIdentification.TitleKey(name);
        var titleKey = GameIdentification.TitleKey(title);
        var initials = string.Concat(Regex.Split(ArchiveLibrary.Title(title + ".zip").ToLowerInvariant(), @"[^\p{L}\p{N}]+", RegexOptions.None, TimeSpan.FromSeconds(1))
            .Where(word => word.Length > 0).Select(word => char.IsDigit(word[0]) ? word : word[..1]));
        var score = key.Length == 0 || titleKey.Length == 0 ? 0
            : key == titleKey ? 120
            : key.Length >= 3 && (titleKey.Contains(key, StringComparison.Ordinal) || key.Contains(titleKey, StringComparison.Ordinal)) ? 80
            : initials.Length >= 2 && key == initials ? 70 : 0;
        var relative = Path.GetRelativePath(Path.GetFullPath(installRoot), Path.GetFullPath(exePath)).Replace('\\', '/');
        var folders = relative.Split('/').SkipLast(1).ToArray();
        if (folders.Any(part => Regex.IsMatch(part, @"(?i)^(?:bin|binaries|win64|x64|game)$", RegexOptions.None, TimeSpan.FromSeconds(1)))) score += 5;
        if (File.Exists(exePath) && new FileInfo(exePath).Length > 20 * 1024 * 1024) score += 10;
        if (Regex.IsMatch(name, @"(?i)launcher|config|settings|editor|server|benchmark", RegexOptions.None, TimeSpan.FromSeconds(1))) score -= 40;
        return score - 5 * Math.Min(folders.Length, 4);
    }

    /// <summary>
    /// The single best candidate: the only one, or the one that scores highest with at least 60
    /// and no tie. Null when nothing fits clearly enough.
    /// </summary>
    public static string? Choose(string installRoot, string title, IReadOnlyList<string> candidates)
    {
        if (candidates.Count == 0) return null;
        if (candidates.Count == 1) return candidates[0];
        var ranked = candidates.Select(path => (Path: path, Score: Score(installRoot, title, path))).OrderByDescending(c => c.Score).ToArray();
        return ranked[0].Score >= 60 && ranked[0].Score > ranked[1].Score ? ranked[0].Path : null;
    }

    /// <summary>
    /// Arguments the executable needs, as a JSON string array. A Source engine hl2.exe runs the
    /// one mod folder beside it that holds gameinfo.txt ("-game &lt;folder&gt;"); anything else
    /// needs none ("[]").
    /// </summary>
    public static string LaunchArguments(string exePath)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(exePath))!;
        if (Path.GetFileName(exePath).Equals("hl2.exe", StringComparison.OrdinalIgnoreCase) && Directory.Exists(folder))
        {
            var mods = Directory.EnumerateDirectories(folder)
                .Where(directory => (File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0 && File.Exists(Path.Combine(directory, "gameinfo.txt")))
                .Select(Path.GetFileName).Where(name => !name!.Equals("hl2", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (mods.Length == 1) return JsonSerializer.Serialize(new[] { "-game", mods[0] });
        }
        return "[]";
    }
}
