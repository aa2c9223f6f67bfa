/*
 * Keeps each source's availability record, the remote catalog checkpoint and the excluded URL list
 * as JSON rows in the catalog's state table.
 */
namespace LorroVel;

public sealed partial class StoreCatalog
{
    public CatalogSourceStatus[] SourceStatuses() =>
        Read<CatalogSourceStatus[]>("state", "source-statuses") ?? [];
    public CatalogSourceStatus[] ActiveSourceStatuses() =>
        SourceStatuses().Where(s => s.Source != "RAWG").ToArray();

    /// <summary>
    /// Drops any earlier record for the same source and appends one stamped now, so each source
    /// keeps one status.
    /// </summary>
    public void SourceStatus(string source, bool available, string message)
    {
        var statuses = SourceStatuses()
            .Where(s => s.Source != source)
            .Append(new(source, DateTimeOffset.UtcNow, available, message))
            .ToArray();
        Write("state", "source-statuses", statuses);
    }
    public RemoteCatalogCheckpoint? RemoteCheckpoint() => Read<RemoteCatalogCheckpoint>("state", "remote-catalog");
    public string[] ExcludedUrls() => Read<string[]>("state", "hypervisor-urls") ?? [];
}
