/*
 * Immutable records that hold a settings snapshot, the televisions with their input sources, the
 * profiles, and the selectable setting choices, which derive their own detail flag and accessible
 * name.
 */
using System.Collections.Generic;
using System.Text.Json;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace QualeZo.Desktop;

public sealed record DesktopCartridgeTelevision(
    string EntityId,
    string Name,
    IReadOnlyList<string> Sources);

public sealed record DesktopCartridgeProfile(string Id, string Name);

/// <summary>
/// The last four parameters are optional: when they are omitted, there is no archive or backup
/// folder, BackupStatus gets its default text, and OnOpenWithoutPcDisplay is "television".
/// </summary>
public sealed record DesktopCartridgeSettings(
    string? DisplayId,
    string WindowMode,
    string OnOpenDisplay,
    string OnCloseDisplay,
    string OnDesktopControlDisplay,
    bool TurnOnTelevision,
    bool TurnOffTelevision,
    string? TelevisionEntityId,
    string? TelevisionSource,
    IReadOnlyList<DesktopCartridgeDisplay> Displays,
    IReadOnlyList<DesktopCartridgeTelevision> Televisions,
    IReadOnlyList<DesktopCartridgeProfile> Profiles,
    string ActiveProfileId,
    bool MetadataConfigured,
    string? ArchiveFolder = null,
    string? BackupFolder = null,
    string BackupStatus = "Kun lokal backup",
    string OnOpenWithoutPcDisplay = "television");

public sealed record DesktopCartridgeSettingChoice(
    string Key,
    string? Value,
    string Name,
    bool Selected,
    string Detail = "")
{
    /// <summary>
    /// A Detail that is empty or only whitespace counts as absent, so the default "" gives false.
    /// </summary>
    public bool HasDetail => !string.IsNullOrWhiteSpace(Detail);
    /// <summary>
    /// When Selected is true, ", valgt" is added to Name, so "HDMI 1" becomes "HDMI 1, valgt";
    /// otherwise Name is returned as it is.
    /// </summary>
    public string AccessibleName => Selected ? $"{Name}, valgt" : Name;
}
