/*
 * Display and television behaviour for opening and closing, stored as JSON under the data root.
 * Load reads and validates the file, Save validates before writing, and the selector methods pick
 * modes or a source from the stored values. Small records describe module dependencies, navigation
 * entries and guide steps.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace LorroVel;

// Persisted lifecycle settings
public sealed record CartridgeLifecycleSettings(
    string OnOpenDisplay = "extend",
    string OnCloseDisplay = "internal",
    bool TurnOnTelevision = false,
    bool TurnOffTelevision = false,
    string? TelevisionEntityId = null,
    string OnDesktopControlDisplay = "keep",
    string? TelevisionSource = null,
    string OnOpenWithoutPcDisplay = "television")
{
    public static CartridgeLifecycleSettings Load()
    {
        try
        {
            // A missing file yields CartridgeDefaults.Lifecycle, while null, invalid, unreadable
            // or unparsable content falls back to the record's own parameter defaults; other
            // exception types propagate.
            if (!File.Exists(CartridgePaths.LifecycleSettings)) return CartridgeDefaults.Lifecycle;
            var settings = JsonSerializer.Deserialize<CartridgeLifecycleSettings>(File.ReadAllText(CartridgePaths.LifecycleSettings));
            return settings is null || !settings.IsValid() ? new CartridgeLifecycleSettings() : settings;
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or JsonException) { return new CartridgeLifecycleSettings(); }
    }
    public void Save()
    {
        if (!IsValid()) throw new ArgumentException("invalid_lifecycle_settings");
        Directory.CreateDirectory(CartridgePaths.DataRoot);
        var destination = CartridgePaths.LifecycleSettings;
        // Writing to a temporary file and then moving it over the destination keeps a half-written
        // file from replacing the old settings.
        var temp = destination + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this));
        File.Move(temp, destination, true);
    }
    /// <summary>
    /// An empty TelevisionSource is allowed without an entity, but a non-empty one requires
    /// TelevisionEntityId.
    /// </summary>
    public bool IsValid() =>
        OnOpenDisplay is "extend" or "duplicate" or "keep" or "television" &&
        OnOpenWithoutPcDisplay is "extend" or "duplicate" or "keep" or "television" &&
        OnCloseDisplay is "duplicate" or "internal" or "extend" or "keep" &&
        OnDesktopControlDisplay is "extend" or "duplicate" or "internal" or "keep" &&
        (TelevisionEntityId is null || TelevisionEntityId.StartsWith("media_player.", StringComparison.Ordinal) && TelevisionEntityId.Length <= 120 && TelevisionEntityId.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_')) &&
        (TelevisionSource is null or "" || TelevisionEntityId is not null && !string.IsNullOrWhiteSpace(TelevisionSource) && TelevisionSource.Length <= 120 && !TelevisionSource.Any(char.IsControl));
    /// <summary>
    /// An empty source means none; null picks the first available source named PC ignoring case, so
    /// ["HDMI1","pc"] gives "pc".
    /// </summary>
    public string? SourceFor(IReadOnlyList<string> availableSources) => TelevisionSource == "" ? null : TelevisionSource ?? availableSources.FirstOrDefault(source => source.Equals("PC", StringComparison.OrdinalIgnoreCase));
    public string DesktopModeFor(bool televisionSession) => televisionSession ? OnDesktopControlDisplay : "keep";
    /// <summary>
    /// Chooses OnOpenDisplay when a PC display is available, otherwise OnOpenWithoutPcDisplay.
    /// </summary>
    public string OpeningModeFor(bool pcDisplayAvailable) => pcDisplayAvailable ? OnOpenDisplay : OnOpenWithoutPcDisplay;
}

public sealed record ModuleDependency(string Id, string MinimumVersion, string MaximumVersionExclusive);
public sealed record ModuleNavigation(string Id, string Label);
public sealed record ModuleGuideStep(string Id, string Question, bool Optional);
