// Stand-in for the direct file hosts (pixeldrain.com and, for links that need a browser check,
// any other host such as fuckingfast.co). It is NOT a file host: it serves only the files the test
// registers under an id, with the answers DirectDownloadClient and the transfer engine expect:
//   /api/file/<id>/info   pixeldrain's file info (name, size, hash_sha256, availability "")
//   /api/file/<id>        the file itself (GET/HEAD, byte ranges, strong ETag)
//   /dl/<id>              the same file, as a captured browser download would name it
//   /<id>                 a file registered with Browser = true answers a web page (the host's
//                         check page); otherwise the file
// A file registered with RateLimited = n answers its first n requests on /api/file/<id> and
// /dl/<id> with 429 and "Retry-After: 1", then serves normally.
using System.Collections.Concurrent;
using System.Net;

namespace StoreStubs;

public sealed class FileHostStub : StubServer
{
    private sealed class Entry(StubFile file, bool browser, int rateLimited, int bytesPerSecond)
    {
        public StubFile File { get; } = file;
        public bool Browser { get; } = browser;
        public int RateLimited = rateLimited;
        public int BytesPerSecond { get; } = bytesPerSecond;
    }

    private readonly ConcurrentDictionary<string, Entry> _files = new(StringComparer.Ordinal);

    /// <summary>How many 429 answers were given.</summary>
    public int RateLimitAnswers => _rateLimitAnswers;
    private int _rateLimitAnswers;

    public void Add(string id, StubFile file, bool browser = false, int rateLimited = 0, int bytesPerSecond = 0) =>
        _files[id] = new(file, browser, rateLimited, bytesPerSecond);

    protected override async Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response, CancellationToken ct)
    {
        var parts = request.Url!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts is ["api", "file", var infoId, "info"] && _files.TryGetValue(infoId, out var described))
        {
            await JsonAsync(response, new { success = true, id = infoId, name = described.File.Name, size = described.File.Content.Length, hash_sha256 = described.File.Sha256, availability = "" });
            return;
        }
        if (parts is ["api", "file", var apiId] && _files.TryGetValue(apiId, out var api)) { await ServeAsync(request, response, api, ct); return; }
        if (parts is ["dl", var dlId] && _files.TryGetValue(dlId, out var captured)) { await ServeAsync(request, response, captured, ct); return; }
        if (parts is [var pageId] && _files.TryGetValue(pageId, out var page))
        {
            if (page.Browser) await TextAsync(response, "<html><body><p>Verify that you are human.</p><div class=\"captcha\"></div></body></html>");
            else await ServeAsync(request, response, page, ct);
            return;
        }
        await StatusAsync(response, 404);
    }

    private async Task ServeAsync(HttpListenerRequest request, HttpListenerResponse response, Entry entry, CancellationToken ct)
    {
        if (Interlocked.Decrement(ref entry.RateLimited) >= 0)
        {
            Interlocked.Increment(ref _rateLimitAnswers);
            response.AddHeader("Retry-After", "1");
            await StatusAsync(response, 429);
            return;
        }
        await FileAsync(request, response, entry.File, entry.BytesPerSecond, ct);
    }
}
