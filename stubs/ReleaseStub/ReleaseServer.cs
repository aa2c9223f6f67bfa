// Stand-in for the release feed GitHubUpdateService reads (the setting Updates:ReleasesUrl): an
// HTTP server on a free loopback port, not GitHub. GET /releases answers with the published
// releases in GitHub's JSON shape (tag_name, draft, prerelease, assets with name,
// browser_download_url, size and "sha256:" digest); GET /download/<name> serves an installer.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace ReleaseStub;

public sealed class ReleaseServer : IDisposable
{
    private readonly HttpListener _listener;
    private readonly ConcurrentDictionary<string, byte[]> _files = new(StringComparer.Ordinal);
    private readonly ConcurrentQueue<object> _releases = new();
    private readonly Task _loop;

    public ReleaseServer()
    {
        // A free port is found by binding port 0; another process may take it before the listener
        // starts, so a few ports are tried.
        for (var attempt = 0; ; attempt++)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try { listener.Start(); _listener = listener; Address = new Uri($"http://127.0.0.1:{port}/"); break; }
            catch (HttpListenerException) when (attempt < 5) { listener.Close(); }
        }
        _loop = Task.Run(LoopAsync);
    }

    public Uri Address { get; }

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

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            catch (HttpListenerException) { continue; }
            _ = Task.Run(() => Serve(context));
        }
    }

    private void Serve(HttpListenerContext context)
    {
        using var response = context.Response;
        var path = context.Request.Url!.AbsolutePath;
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
        response.OutputStream.Write(body);
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        try { _loop.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
    }
}
