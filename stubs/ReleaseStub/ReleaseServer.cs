// Stand-in for the release feed GitHubUpdateService reads (the setting Updates:ReleasesUrl): an
// HTTP server on a free loopback port, not GitHub. GET /releases answers with the published
// releases in GitHub's JSON shape (tag_name, draft, prerelease, assets with name,
// browser_download_url, size and "sha256:" digest); GET /download/<name> serves an installer.
// The listener itself is the shared stand-in server of StoreStubs (StubServer).
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using StoreStubs;

namespace ReleaseStub;

public sealed class ReleaseServer : StubServer
{
    private readonly ConcurrentDictionary<string, byte[]> _files = new(StringComparer.Ordinal);
    private readonly ConcurrentQueue<object> _releases = new();

    /// <summary>The value for Updates:ReleasesUrl.</summary>
    public Uri Releases => new(Address, "releases");

    /// <summary>Installer downloads served so far.</summary>
    public int Downloads => _downloads;
    private int _downloads;

    /// <summary>
    /// Publishes release <paramref name="version"/> with the installer QualeZo-&lt;version&gt;-Setup.exe.
    /// The published digest is the installer's own unless <paramref name="digest"/> names another.
    /// </summary>
    public void Publish(string version, byte[] installer, string? digest = null)
    {
        var name = $"QualeZo-{version}-Setup.exe";
        _files[name] = installer;
        _releases.Enqueue(new
        {
            tag_name = "v" + version,
            draft = false,
            prerelease = false,
            assets = new[]
            {
                new
                {
                    name,
                    browser_download_url = new Uri(Address, "download/" + name).AbsoluteUri,
                    size = installer.LongLength,
                    digest = "sha256:" + (digest ?? Convert.ToHexStringLower(SHA256.HashData(installer)))
                }
            }
        });
    }

    protected override async Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response, CancellationToken ct)
    {
        var path = request.Url!.AbsolutePath;
        byte[] body;
        if (path == "/releases")
        {
            body = JsonSerializer.SerializeToUtf8Bytes(_releases.ToArray());
            response.ContentType = "application/json";
        }
        else if (path.StartsWith("/download/", StringComparison.Ordinal) && _files.TryGetValue(path["/download/".Length..], out var file))
        {
            Interlocked.Increment(ref _downloads);
            body = file;
            response.ContentType = "application/octet-stream";
        }
        else
        {
            response.StatusCode = 404;
            return;
        }
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body, ct);
    }
}
