using System.Text.Json;

namespace LorroVel;

/// <summary>Read-only antivirus verification state proven by Windows Defender commands.</summary>
public sealed record AntivirusFolderStatus(string Folder, string State, DateTimeOffset CheckedUtc);

/// <summary>Stores safe antivirus verification states only; paths stay in the system helper.</summary>
public sealed class AntivirusFolderStatusStore
{
    private readonly string _dataRoot;
    public AntivirusFolderStatusStore(string dataRoot) => _dataRoot = dataRoot;
    private string Root => Path.Combine(_dataRoot, "antivirus-folders");
    /// <summary>Persists state for one known folder without log paths or command details.</summary>
    public void Record(string folder, string state)
    {
        Directory.CreateDirectory(Root);
        // The folder is upper-cased before keying, so paths differing only in case share one file
        // and a later record replaces the earlier one.
        var target = Path.Combine(Root, GameSaveSettingsStore.Key(folder.ToUpperInvariant()) + ".json");
        var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(new AntivirusFolderStatus(folder, state, DateTimeOffset.UtcNow)));
        // Writing to a unique temp file and then moving it with overwrite keeps readers from
        // seeing a half-written status file.
        File.Move(temp, target, true);
    }
    public IReadOnlyList<AntivirusFolderStatus> All() => Directory.Exists(Root) ? Directory.EnumerateFiles(Root, "*.json")
        .Select(path => JsonSerializer.Deserialize<AntivirusFolderStatus>(File.ReadAllText(path))).OrderBy(item => item!.Folder).ToArray() : Array.Empty<AntivirusFolderStatus>();
    public string Summary()
    {
        var all = All();
        // With no recorded folders the summary reports pending verification, not success.
        if (all.Count == 0) return "Antivirusundtagelser afventer kontrol i Windows.";
        // Any state other than exactly "confirmed" counts as needing attention, including unknown
        // or misspelled states.
        var problem = all.Count(item => item.State != "confirmed");
        return problem > 0 ? $"{problem} antivirusundtagelser kræver kontrol i Windows." : $"{all.Count} permanente mappeundtagelser bekræftet i Windows.";
    }
}
