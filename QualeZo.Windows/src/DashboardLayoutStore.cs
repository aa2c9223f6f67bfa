using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using QualeZo.Contracts;
using QualeZo.Desktop;

namespace QualeZo.Windows;

/// <summary>
/// The Kit dashboard: one button per workflow (plus the built-in Cartridge workflow), laid out in
/// named sections. The layout (section, width, icon, hidden) is kept in a JSON file next to
/// applications.json; the buttons themselves always follow the stored workflows, so a button exists
/// as soon as its workflow is saved. The same layout is published to Home Assistant.
/// </summary>
public sealed class DashboardLayoutStore : IDashboardPublication
{
    /// <summary>Every workflow button id is the workflow id behind this prefix.</summary>
    public const string ButtonPrefix = "steam_machine_application_";
    public const string DefaultSection = "Genveje";
    private const int MaximumIconPngLength = 44_000;

    private readonly ApplicationProfileStore _profiles;
    private readonly string _path;
    private readonly SemaphoreSlim _mutex = new(1, 1);
    private readonly ConcurrentDictionary<string, (DateTime Written, string? Png)> _icons = new(StringComparer.OrdinalIgnoreCase);
    private StoredLayout _layout;

    public DashboardLayoutStore(IConfiguration configuration, ApplicationProfileStore profiles)
    {
        _profiles = profiles;
        string database = configuration["Agent:Database"] ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".homelab", "QualeZo", "agent.sqlite");
        _path = Path.GetFullPath(configuration["Agent:DashboardFile"]
            ?? Path.Combine(Path.GetDirectoryName(database)!, "dashboard.json"));
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        _layout = Load();
    }

    public event Action? Changed;

    public IReadOnlyList<DesktopDashboardButton> Buttons()
    {
        var layout = _layout;
        var saved = layout.Buttons.GroupBy(entry => entry.Id, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        var order = layout.Buttons.Select((entry, index) => (entry.Id, index))
            .GroupBy(item => item.Id, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().index, StringComparer.Ordinal);
        var defaultSection = layout.Sections.FirstOrDefault()?.Name ?? DefaultSection;
        // Laid-out buttons keep their saved order; buttons of workflows saved since then follow,
        // in workflow order with the built-in Cartridge workflow first.
        return _profiles.List().Prepend(ApplicationProfileStore.CartridgeProfile)
            .Select((profile, index) => (Profile: profile, Index: index))
            .OrderBy(item => order.TryGetValue(ButtonPrefix + item.Profile.Id, out var position) ? position : int.MaxValue)
            .ThenBy(item => item.Index)
            .Select(item =>
            {
                var profile = item.Profile;
                var id = ButtonPrefix + profile.Id;
                var iconPng = ProgramOf(profile) is { } program ? IconForPath(program) : null;
                saved.TryGetValue(id, out var entry);
                return new DesktopDashboardButton(
                    id,
                    profile.Name,
                    profile.Actions.Count == 1 ? "1 handling" : $"{profile.Actions.Count} handlinger",
                    entry?.Group ?? defaultSection,
                    entry?.Width ?? "half",
                    entry?.Icon ?? DefaultIcon(profile, iconPng is not null),
                    entry?.Hidden ?? false,
                    profile.Id == ApplicationProfileStore.CartridgeId,
                    iconPng is not null,
                    iconPng);
            })
            .ToArray();
    }

    /// <summary>
    /// The saved sections, followed by any section a button names that is not among them (such
    /// sections are visible). Names compare without regard to case.
    /// </summary>
    public IReadOnlyList<DesktopDashboardSection> Sections()
    {
        var sections = _layout.Sections.ToList();
        foreach (var group in Buttons().Select(button => button.Group))
            if (!sections.Any(section => section.Name.Equals(group, StringComparison.CurrentCultureIgnoreCase)))
                sections.Add(new DesktopDashboardSection(group, false));
        return sections;
    }

    public IReadOnlyList<DashboardLayoutEntry> PublishedLayout()
    {
        var hidden = Sections().Where(section => section.Hidden).Select(section => section.Name)
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        // Home Assistant has no sections, so a hidden section hides its buttons there. The program
        // icon travels only with the "exe" icon choice and only within the catalog's size limit.
        return Buttons().Select(button => new DashboardLayoutEntry(
                button.Id,
                button.Group,
                button.Width,
                button.Icon,
                button.Hidden || hidden.Contains(button.Group),
                button.Icon == "exe" && button.IconPng is { Length: <= MaximumIconPngLength } png ? png : null))
            .ToArray();
    }

    public async Task SaveAsync(IReadOnlyList<DesktopDashboardLayoutEntry> layout, IReadOnlyList<DesktopDashboardSection> sections,
        CancellationToken ct = default)
    {
        var stored = Validate(layout, sections);
        await _mutex.WaitAsync(ct);
        try
        {
            // The file is written before the in-memory layout changes, so a failed write leaves both
            // as they were.
            var temporary = _path + ".tmp";
            await File.WriteAllBytesAsync(temporary,
                JsonSerializer.SerializeToUtf8Bytes(stored, new JsonSerializerOptions { WriteIndented = true }), ct);
            File.Move(temporary, _path, overwrite: true);
            _layout = stored;
        }
        finally { _mutex.Release(); }
        // Raised after the lock is released, so handlers can read the store again.
        Changed?.Invoke();
    }

    /// <summary>
    /// The Base64 PNG of a program's icon, for its dashboard button and its catalog entry; null when
    /// the program has no icon. Icons are cached until the file changes.
    /// </summary>
    public string? IconForPath(string exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath) || !Path.IsPathFullyQualified(exePath)) return null;
        DateTime written;
        try
        {
            if (!File.Exists(exePath)) return null;
            written = File.GetLastWriteTimeUtc(exePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
        if (_icons.TryGetValue(exePath, out var cached) && cached.Written == written) return cached.Png;
        string? png;
        try { png = ExecutableIcon.Png(exePath) is { } bytes ? Convert.ToBase64String(bytes) : null; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        { png = null; }
        _icons[exePath] = (written, png);
        return png;
    }

    /// <summary>The program the workflow opens, when it opens one.</summary>
    private static string? ProgramOf(ApplicationProfile profile) => profile.Actions
        .FirstOrDefault(action => action.TargetType == ApplicationTargetType.Application
            && action.Action == ApplicationTargetAction.Open && action.ExecutablePath is not null)?.ExecutablePath;

    /// <summary>An icon that fits the workflow's first step; a program's own icon when it has one.</summary>
    private static string DefaultIcon(ApplicationProfile profile, bool hasProgramIcon)
    {
        if (hasProgramIcon) return "exe";
        var first = profile.Actions.FirstOrDefault();
        return first switch
        {
            null => "mdi:play",
            { TargetType: ApplicationTargetType.Cartridge } => "mdi:gamepad-variant",
            { Action: ApplicationTargetAction.PowerOn } => "mdi:power",
            { Action: ApplicationTargetAction.PowerOff } => "mdi:power-off",
            { Action: ApplicationTargetAction.Sleep } => "mdi:power-sleep",
            { TargetType: ApplicationTargetType.MediaPlayer } => "mdi:television",
            { TargetType: ApplicationTargetType.Computer } => "mdi:desktop-classic",
            { TargetType: ApplicationTargetType.Application or ApplicationTargetType.Kit } => "mdi:application",
            _ => "mdi:play"
        };
    }

    /// <summary>
    /// The same limits the published catalog is checked against, so a saved layout can always be
    /// published: ids with the button prefix, sections of 1 to 60 characters with unique names, the
    /// three widths, and "exe" or an "mdi:" icon.
    /// </summary>
    private static StoredLayout Validate(IReadOnlyList<DesktopDashboardLayoutEntry> layout, IReadOnlyList<DesktopDashboardSection> sections)
    {
        if (layout.Count > 600) throw new ArgumentException("Der er for mange knapper i layoutet.");
        var cleanSections = sections.Select(section => new DesktopDashboardSection(section.Name?.Trim() ?? "", section.Hidden)).ToArray();
        if (cleanSections.Any(section => !ValidName(section.Name)))
            throw new ArgumentException("Overskrifter skal være mellem 1 og 60 tegn.");
        if (cleanSections.Select(section => section.Name).Distinct(StringComparer.CurrentCultureIgnoreCase).Count() != cleanSections.Length)
            throw new ArgumentException("Hver overskrift skal have sit eget navn.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var entries = new List<DesktopDashboardLayoutEntry>();
        foreach (var entry in layout)
        {
            if (string.IsNullOrWhiteSpace(entry.Id) || entry.Id.Length > 120 || !entry.Id.StartsWith("steam_machine_", StringComparison.Ordinal) || !ids.Add(entry.Id))
                throw new ArgumentException("Layoutet indeholder en ugyldig knap.");
            var group = entry.Group?.Trim() ?? "";
            if (!ValidName(group)) throw new ArgumentException("Overskrifter skal være mellem 1 og 60 tegn.");
            if (entry.Width is not ("small" or "half" or "full")) throw new ArgumentException("Ugyldig knapbredde.");
            if (entry.Icon is null || entry.Icon != "exe" && (entry.Icon.Length > 80 || !entry.Icon.StartsWith("mdi:", StringComparison.Ordinal) || entry.Icon.Any(char.IsControl)))
                throw new ArgumentException("Ikonet skal være et MDI-ikon som mdi:star.");
            entries.Add(entry with { Group = group });
        }
        return new StoredLayout(entries, cleanSections);
    }

    private static bool ValidName(string name) => name.Length is >= 1 and <= 60 && !name.Any(char.IsControl);

    private StoredLayout Load()
    {
        if (!File.Exists(_path)) return StoredLayout.Empty;
        // A broken layout file leaves the dashboard at its defaults instead of stopping the Kit;
        // the next save replaces it.
        try
        {
            var stored = JsonSerializer.Deserialize<StoredLayout>(File.ReadAllBytes(_path));
            return stored is null ? StoredLayout.Empty : Validate(stored.Buttons ?? [], stored.Sections ?? []);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return StoredLayout.Empty;
        }
    }

    private sealed record StoredLayout(IReadOnlyList<DesktopDashboardLayoutEntry> Buttons, IReadOnlyList<DesktopDashboardSection> Sections)
    {
        public static StoredLayout Empty { get; } = new([], []);
    }
}
