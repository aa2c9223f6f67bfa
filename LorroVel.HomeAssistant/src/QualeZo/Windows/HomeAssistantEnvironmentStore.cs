/*
 * Holds the current Home Assistant environment catalog in memory and keeps it in a JSON file that
 * sits beside the agent database by default. The file is read at construction, and an empty
 * catalog is used when the file is missing or fails to load. UpdateAsync validates the new
 * catalog, writes it to disk, swaps it in under the lock and then raises Changed.
 */
using QualeZo.Contracts;

namespace QualeZo.Windows;

public sealed class HomeAssistantEnvironmentStore : IHomeAssistantEnvironment
{
    private readonly string _path;
    private readonly object _gate = new();
    private HomeAssistantEnvironmentCatalog _catalog;

    public HomeAssistantEnvironmentStore(Microsoft.Extensions.Configuration.IConfiguration configuration,
        TimeProvider time)
    {
        var database = configuration["Agent:Database"]
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".homelab", "QualeZo", "agent.sqlite");
        _path = Path.GetFullPath(configuration["Agent:EnvironmentFile"]
            ?? Path.Combine(Path.GetDirectoryName(database)!, "home-assistant-environment.json"));
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        _catalog = Load() ?? Empty(time.GetUtcNow());
    }

    public event Action? Changed;
    public HomeAssistantEnvironmentCatalog Snapshot()
    {
        lock (_gate) return _catalog;
    }

    public async Task UpdateAsync(HomeAssistantEnvironmentCatalog catalog,
        CancellationToken ct = default)
    {
        // The catalog goes through a serialize-and-parse round trip, so an invalid catalog throws
        // before any file is touched.
        MessageValidator.ParseEnvironmentCatalog(MessageValidator.Serialize(catalog));
        var temporary = _path + ".tmp";
        var data = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(catalog,
            new System.Text.Json.JsonSerializerOptions(ProtocolJson.Options)
            { WriteIndented = true });
        await File.WriteAllBytesAsync(temporary, data, ct);
        // Writing to a temporary file first means a failed write leaves the previous file in
        // place.
        File.Move(temporary, _path, overwrite: true);
        lock (_gate) _catalog = catalog;
        // Changed is raised after the lock is released, on the caller's thread.
        Changed?.Invoke();
    }


    private HomeAssistantEnvironmentCatalog? Load()
    {
        if (!File.Exists(_path)) return null;
        try
        {
            return MessageValidator.ParseEnvironmentCatalog(File.ReadAllBytes(_path));
        }
        catch (Exception ex) when (ex is IOException or ProtocolException)
        {
            return null;
        }
    }

    private static HomeAssistantEnvironmentCatalog Empty(DateTimeOffset now) =>
        new(ApplicationProtocol.Version, "empty", now,
            Array.Empty<HomeAssistantWakeTarget>(), Array.Empty<HomeAssistantMediaTarget>());

}
