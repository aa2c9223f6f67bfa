/*
 * Keeps a JSON file of every display seen so far, so unplugged displays can still be listed. The
 * constructor reads the file once and keeps it in memory. Each RememberAndList call merges the
 * connected displays in, rewrites the whole file, and returns connected displays first and
 * remembered ones as disconnected.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace QualeZo.Windows;

public sealed class DisplayCatalogStore
{
    private readonly string _path;
    /// <summary>
    /// Serializes merge-and-write calls, so concurrent callers cannot interleave updates to _known
    /// or to the file.
    /// </summary>
    private readonly object _gate = new();
    private IReadOnlyList<StoredDisplay> _known;

    public DisplayCatalogStore(IConfiguration configuration)
    {
        // With no settings, the database defaults to <profile>/.homelab/QualeZo/agent.sqlite and
        // the catalog becomes known-displays.json in that folder; setting Agent:DisplaysFile
        // overrides only the catalog path.
        var database = configuration["Agent:Database"] ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".homelab", "QualeZo", "agent.sqlite");
        _path = Path.GetFullPath(configuration["Agent:DisplaysFile"] ??
            Path.Combine(Path.GetDirectoryName(database)!, "known-displays.json"));
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        _known = Load();
    }

    public IReadOnlyList<LocalDisplay> RememberAndList(
        IReadOnlyList<LocalDisplay> connectedDisplays, LocalDisplay? configuredTelevision)
    {
        lock (_gate)
        {
            // Connected displays overwrite stored entries with the same Id (ordinal,
            // case-sensitive). The configured television is added only when no entry with its Id
            // exists yet.
            var merged = _known.ToDictionary(display => display.Id, StringComparer.Ordinal);
            foreach (var display in connectedDisplays)
                merged[display.Id] = StoredDisplay.From(display);
            if (configuredTelevision is not null && !merged.ContainsKey(configuredTelevision.Id))
                merged[configuredTelevision.Id] = StoredDisplay.From(configuredTelevision);
            _known = merged.Values.OrderBy(display => display.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
            Write(_known);

            // Connected displays are returned exactly as passed in. Every other entry comes back
            // with IsConnected and Primary false, including a configured television that is not
            // connected. Ids in connectedDisplays must be unique, or ToDictionary throws.
            var connected = connectedDisplays.ToDictionary(display => display.Id, StringComparer.Ordinal);
            return _known
                .Select(display => connected.TryGetValue(display.Id, out var current) ? current : display.ToDisconnected())
                .OrderByDescending(display => display.IsConnected)
                .ThenByDescending(display => display.Primary)
                .ThenBy(display => display.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }
    }

    private IReadOnlyList<StoredDisplay> Load()
    {
        // A missing file, an I/O or JSON error, or a file holding JSON null all yield an empty
        // list; other exceptions propagate.
        if (!File.Exists(_path)) return Array.Empty<StoredDisplay>();
        try { return JsonSerializer.Deserialize<StoredDisplay[]>(File.ReadAllBytes(_path)) ?? Array.Empty<StoredDisplay>(); }
        catch (Exception exception) when (exception is IOException or JsonException)
        { return Array.Empty<StoredDisplay>(); }
    }

    private void Write(IReadOnlyList<StoredDisplay> displays)
    {
        // Writing the full JSON to a .tmp sibling and then moving it over the target means the
        // file is replaced only after serialization has succeeded.
        var temporary = _path + ".tmp";
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(displays, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, _path, overwrite: true);
    }

    private sealed record StoredDisplay(string Id, string Name, int Width, int Height, bool IsTelevision)
    {
        public static StoredDisplay From(LocalDisplay display) => new(display.Id, display.Name, display.Width, display.Height, display.IsTelevision);
        /// <summary>
        /// Only these five fields persist; the third LocalDisplay argument is left empty and
        /// Primary and IsConnected are false.
        /// </summary>
        public LocalDisplay ToDisconnected() => new(Id, Name, string.Empty, Primary: false, Width, Height, IsConnected: false, IsTelevision);
    }
}
