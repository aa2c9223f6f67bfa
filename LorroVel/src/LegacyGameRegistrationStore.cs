namespace LorroVel;

/// <summary>Finds preserved settings and receipts created before canonical shelf identities existed.</summary>
public sealed partial class LegacyGameRegistrationStore
{
    readonly string root;
    public LegacyGameRegistrationStore(string dataRoot) => root = dataRoot;

    string Root => Path.Combine(root, "installations");

    /// <summary>Returns options saved for an exact identity, or null when no record exists.</summary>
    public GameInstallationOptions? SavedOptions(string id)
        => Read<GameInstallationOptions>("options-" + GameSaveSettingsStore.Key(id));

    /// <summary>Makes an old identity point at the current shelf record without deleting the original file.</summary>
    public void LinkInstallation(string alias, string canonical)
    {
        // Canonical records win: the alias is copied only when the canonical identity has none, so
        // repeated links never overwrite and the alias file stays.
        if (SavedOptions(canonical) is null && SavedOptions(alias) is { } options)
            Write("options-" + GameSaveSettingsStore.Key(canonical), options);
        // The receipt is re-keyed by rewriting GameId, since SaveReceipt derives its file name
        // from that field.
        if (Receipt(canonical) is null && Receipt(alias) is { } receipt)
            SaveReceipt(receipt with { GameId = canonical });
    }

    /// <summary>Reads a previously saved handoff receipt for the identity, if one is available.</summary>
    public InstallationReceipt? Receipt(string id)
        => Read<InstallationReceipt>("receipt-" + GameSaveSettingsStore.Key(id));

    /// <summary>Saves a complete receipt under its setup handoff identity.</summary>
    public void SaveReceipt(InstallationReceipt receipt)
        => Write("receipt-" + GameSaveSettingsStore.Key(receipt.GameId), receipt);

    T? Read<T>(string name)
    {
        var path = Path.Combine(Root, name + ".json");
        // A missing file yields null rather than an exception, which is how callers detect "no
        // record".
        return File.Exists(path) ? ReadFile<T>(path) : default;
    }

    static T? ReadFile<T>(string path)
    {
        // Sharing ReadWrite and Delete lets another writer replace or remove the file while it is
        // open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return System.Text.Json.JsonSerializer.Deserialize<T>(stream);
    }
}
