/*
 * Resolves which remote catalog endpoint to use and checks endpoint and cover URLs against it.
 * Load prefers shared-catalog.json under the root, then the remote checkpoint stored in
 * store.sqlite, and otherwise yields an empty endpoint. Artwork loads and validates that endpoint
 * on every call before comparing an image URL with it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace LorroVel;

/// <summary>
/// Shared catalog settings. The endpoint may refer to a remote catalog service.
/// </summary>
public sealed record SharedCatalogSettings(string Endpoint = "")
{
    public const string DefaultEvrevexEndpoint = "http://192.168.10.102:5188/";

    public static SharedCatalogSettings Load(string root)
    {
        var shared = PackagePaths.Read<SharedCatalogSettings>(
            Path.Combine(root, "shared-catalog.json"));
        if (shared is not null) return shared;
        // The store is consulted only when store.sqlite exists, and a null checkpoint also ends in
        // an empty endpoint.
        var checkpoint = File.Exists(Path.Combine(root, "store.sqlite"))
            ? new StoreCatalog(root).RemoteCheckpoint()
            : null;
        return checkpoint is null ? new("") : new(checkpoint.Endpoint);
    }

    public static Uri? Validate(string endpoint)
    {
        // Returns the parsed Uri or throws: the address must be absolute, with path exactly "/"
        // and no user info, query or fragment.
        var bad = !Uri.TryCreate(endpoint, UriKind.Absolute, out var uri)
            || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0
            || uri.AbsolutePath != "/";
        // Plain http is allowed only for the hosts evrevex and localhost, loopback IPs, or IPs
        // whose bytes start with 10, with 100 then 64–127, or with 192 then 168; any other http
        // address is rejected.
        if (!bad && uri.Scheme != "https" && !(uri.Scheme == "http"
            && (uri.Host is "evrevex" or "localhost"
                || (IPAddress.TryParse(uri.Host, out var _ip)
                    && (IPAddress.IsLoopback(_ip) || _ip.GetAddressBytes()
                        is [10, ..] or [100, >= 64 and <= 127, ..] or [192, 168, ..])))))
            bad = true;
        if (bad) throw new ArgumentException(
            "Brug en HTTPS-adresse eller Evrevexs private netværksadresse.");
        return uri;
    }

    /// <summary>
    /// Checks whether an artwork URL points at the configured catalog's cover endpoint.
    /// </summary>
    public static bool Artwork(string value, string root)
    {
        // Returns false before loading the endpoint while a cartridge runtime is located or
        // restored; a stored endpoint that fails Validate throws rather than returning false.
        if (CartridgeRuntimeData.Location(root) is not null) return false;
        if (File.Exists(Path.Combine(root, ".cartridge-restored-runtime.json"))) return false;
        var endpoint = Load(root).Endpoint;
        if (string.IsNullOrWhiteSpace(endpoint)) return false;
        var source = Validate(endpoint);
        return Uri.TryCreate(value, UriKind.Absolute, out var image)
            && image.Scheme == source!.Scheme && image.Host == source.Host
            && image.Port == source.Port && image.UserInfo.Length == 0
            && image.AbsolutePath.StartsWith("/api/v1/covers/", StringComparison.Ordinal)
            && image.Query.Length == 0;
    }

}
