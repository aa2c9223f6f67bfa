namespace LorroVel;

/// <summary>
/// Chooses the data root the program runs on. A device normally runs on its own root. Once a
/// restored backup has been activated, the device carries a small location file that binds it
/// to that import's isolated runtime under backup-imports/&lt;import&gt;/runtime, and catalogues,
/// metadata and the save outbox are read from there instead.
/// </summary>
public static class CartridgeRuntimeData
{
    private const int MaximumLocationBytes = 16 * 1024;
    private const int MaximumActivationBytes = 64 * 1024 + 1024 * 1024;

    /// <summary>The binding file written when a restore is activated.</summary>
    public static string LocationPath(string deviceRoot) =>
        Path.Combine(deviceRoot, "cartridge-runtime.json");

    /// <summary>The activation journal of one import.</summary>
    public static string ActivationPath(string deviceRoot, string importId)
    {
        RequireId(importId);
        return Path.Combine(deviceRoot, "backup-imports", importId, "restore-activation.json");
    }

    /// <summary>Reads the binding, or null when the device runs on its own root.</summary>
    public static CartridgeRuntimeLocation? Location(string deviceRoot)
    {
        var path = LocationPath(deviceRoot);
        PlaythroughLibrary.CheckPath(path);
        if (!File.Exists(path)) return null;
        var location = PlayerDataFormat.Deserialize<CartridgeRuntimeLocation>(
            CartridgeSetup.Read(path, MaximumLocationBytes));
        if (location.FormatVersion != 1 || !IsId(location.ImportId) || !IsId(location.ActivationId))
            throw Review();
        PlayerDataFormat.Identifier(location.LibraryId, 128);
        return location;
    }

    /// <summary>
    /// Returns the device root when nothing is bound, otherwise the runtime of the bound import.
    /// A binding whose activation journal is missing, unfinished or names another activation
    /// throws, so callers can use this as a check. The runtime root itself carries no binding,
    /// so applying Root to its own result returns that result unchanged.
    /// </summary>
    public static string Root(string deviceRoot)
    {
        var location = Location(deviceRoot);
        if (location is null) return deviceRoot;
        var activation = ActivationPath(deviceRoot, location.ImportId);
        PlaythroughLibrary.CheckPath(activation);
        if (!File.Exists(activation)) throw Review();
        var intent = PlayerDataFormat.Deserialize<RestoreActivationIntent>(
            CartridgeSetup.Read(activation, MaximumActivationBytes));
        ValidateActivation(intent);
        if (intent.Id != location.ActivationId || intent.ImportId != location.ImportId
            || intent.LibraryId != location.LibraryId || intent.State != "completed")
            throw Review();
        var runtime = Path.Combine(deviceRoot, "backup-imports", location.ImportId, "runtime");
        PlaythroughLibrary.CheckPath(runtime);
        if (!Directory.Exists(runtime)) throw Review();
        return runtime;
    }

    /// <summary>Checks the shape of an activation journal before anything acts on it.</summary>
    internal static void ValidateActivation(RestoreActivationIntent intent)
    {
        if (intent is null || intent.FormatVersion != 1 || !IsId(intent.Id) || !IsId(intent.ImportId)
            || string.IsNullOrWhiteSpace(intent.Root) || intent.Root.Length > 4096 || !Path.IsPathFullyQualified(intent.Root)
            || string.IsNullOrWhiteSpace(intent.ParentIdentity) || intent.ParentIdentity.Length > 4096
            || !IsHash(intent.InventoryHash) || !IsHash(intent.BeforeSetupHash)
            || intent.State is not ("planned" or "copying" or "copied" or "completed")
            || intent.Setup is null || intent.Setup.Folders is null)
            throw Review();
        PlayerDataFormat.Identifier(intent.LibraryId, 128);
    }

    private static bool IsId(string? value) =>
        value is not null && Guid.TryParseExact(value, "N", out _) && value == value.ToLowerInvariant();

    private static bool IsHash(string? value) => value is { Length: 64 } && value.All(char.IsAsciiHexDigit);

    private static void RequireId(string id)
    {
        if (!IsId(id)) throw new InvalidDataException("Vælg en kendt backupidentitet.");
    }

    private static InvalidDataException Review() =>
        new("Den gendannede databinding kræver gennemgang. Alle kopier er bevaret.");
}
