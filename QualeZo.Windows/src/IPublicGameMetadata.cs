using LorroVel;

namespace QualeZo.Windows;

// Read-only provider of public game metadata. Nothing orders or mutates; owner identity
// and the store connection never cross this seam.
public interface IPublicGameMetadata
{
    /// <summary>
    /// Check this before searching; search and details need a configured provider.
    /// </summary>
    bool IsConfigured { get; }
    Task<IReadOnlyList<MetadataCandidate>> SearchAsync(string query, int page, CancellationToken ct);
    /// <summary>
    /// Null when no details exist for this id.
    /// </summary>
    Task<SteamMetadataDetails?> DetailsAsync(int id, CancellationToken ct);
}
