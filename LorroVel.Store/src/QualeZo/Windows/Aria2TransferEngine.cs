/*
 * Runs a local aria2 process and drives it over JSON-RPC to fetch HTTP sources into destination
 * files, with limits on connections and per-host waits. StartAsync launches the executable on
 * demand with a fresh loopback port and secret, and RpcAsync sends every call with that token,
 * starting the process first unless told not to. A new download goes through partial-file checks,
 * a source probe, a connection reservation and a stored identity record before aria2.addUri
 * submits it through a shared gateway. Status, pause and remove calls poll the engine and free
 * reservations. The _active and _destinations maps, gateway creation and the cooldown file are all
 * guarded by the _budget lock.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LorroVel;

namespace QualeZo.Windows;

/// <summary>
/// bandwidthLimit of 0 or less adds no overall download limit, and connectionsPerFile is clamped to
/// 1..8 when a download is added.
/// </summary>
public sealed class Aria2TransferEngine(string executable, string dataRoot, long bandwidthLimit = 0, int connectionsPerFile = 4, bool allowLoopbackHttp = false, Func<HttpMessageHandler, HttpMessageHandler>? sourceHandler = null) : ITransferEngine, IAsyncDisposable
{
    string _executable = executable;
    string _dataRoot = dataRoot;
    long _bandwidthLimit = bandwidthLimit;
    int _connectionsPerFile = connectionsPerFile;
    bool _allowLoopbackHttp = allowLoopbackHttp;
    /// <summary>
    /// Used only for RPC calls to the local engine, so a stalled engine fails a call after ten
    /// seconds.
    /// </summary>
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    // sourceHandler may wrap the connection handler (the module's endpoint settings); by default the
    // sources are contacted directly.
    readonly HttpClient _sourceHttp = new((sourceHandler ?? (static handler => handler))(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.None, MaxConnectionsPerServer = 8 })) { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Created on the first verified add under the _budget lock and shared by all later downloads,
    /// then disposed with the engine.
    /// </summary>
    TransferSourceGateway? _gateway;
    readonly object _budget = new();
    /// <summary>
    /// Keyed by gid or by a "probe:" id; Count is the connections held and Destination is empty for
    /// probes.
    /// </summary>
    readonly Dictionary<string, (string Host, int Count, string Destination)> _active = [];
    /// <summary>
    /// Outlives Release, so PauseAsync can still find the control file after the connection budget
    /// is freed; entries are removed only by RemoveAsync.
    /// </summary>
    readonly Dictionary<string, string> _destinations = [];
    Process? _process;
    string _secret = "";
    Uri? _endpoint;
    string CooldownPath => Path.Combine(_dataRoot, "transfer-host-cooldowns.json");
    /// <summary>
    /// Serialises starts so concurrent callers cannot launch two engine processes.
    /// </summary>
    readonly SemaphoreSlim _start = new(1, 1);

    async Task StartAsync(CancellationToken ct)
    {
        await _start.WaitAsync(ct);
        try
        {
            // A running process is reused; an exited one is disposed and replaced below.
            if (_process is { HasExited: false }) return;
            _process?.Dispose();
            _process = null;
            if (!File.Exists(_executable)) throw new IOException("Downloadmotoren mangler. Opdater Kit.");
            // Binding to port 0 lets the OS pick a free port, and the listener is stopped so the
            // engine can bind it.
            using var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
            // 32 random bytes give a 64-character hex secret, renewed on every start.
            _secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _endpoint = new($"http://127.0.0.1:{port}/jsonrpc");
            var dir = Path.Combine(_dataRoot, "transfer-engine"); Directory.CreateDirectory(dir);
            var config = Path.Combine(dir, "aria2.conf");
            // RPC stays on loopback and stop-with-process ties the engine to this process id;
            // split=1 and one connection per server are only defaults that AddVerifiedAsync
            // overrides per download.
            await File.WriteAllTextAsync(config, $"enable-rpc=true\nrpc-listen-all=false\nrpc-listen-port={port}\nrpc-secret={_secret}\nstop-with-process={Environment.ProcessId}\nmax-concurrent-downloads=4\nsplit=1\nmax-connection-per-server=1\ncontinue=true\nalways-resume=true\nauto-save-interval=1\nauto-file-renaming=false\nallow-overwrite=false\nfile-allocation=none\ncheck-certificate=true\nhttp-accept-gzip=false\nconsole-log-level=error\nquiet=true\nmax-tries=2\nretry-wait=3\nconnect-timeout=20\ntimeout=30\nno-netrc=true\n", ct);
            var start = new ProcessStartInfo(_executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add("--conf-path=" + config);
            if (_bandwidthLimit > 0) start.ArgumentList.Add("--max-overall-download-limit=" + _bandwidthLimit.ToString(CultureInfo.InvariantCulture));
            _process = Process.Start(start) ?? throw new IOException("Downloadmotoren kunne ikke startes.");
            // Output and error are read by empty handlers so the redirected pipes keep draining.
            _process.OutputDataReceived += static (_, _) => { }; _process.ErrorDataReceived += static (_, _) => { }; _process.BeginOutputReadLine(); _process.BeginErrorReadLine();
            // Up to 40 tries 100 ms apart, about four seconds; start is false because StartAsync
            // still holds _start and the semaphore is not reentrant. Once the process exits, the
            // filter no longer matches and the HTTP error propagates.
            for (var i = 0; i < 40; i++) try { await RpcAsync("aria2.getVersion", [], ct, false); return; } catch (HttpRequestException) when (!_process.HasExited) { await Task.Delay(100, ct); }
            // Reached only after all 40 tries failed while the process kept running.
            throw new IOException("Downloadmotoren svarer ikke.");
        }
        finally { _start.Release(); }
    }

    /// <summary>
    /// The "token:" secret is always the first parameter. The error member is checked before the
    /// status code, so an error body is mapped even on a non-success response, and any "not found"
    /// message becomes TransferNotFoundException.
    /// </summary>
    async Task<JsonElement> RpcAsync(string method, object[] args, CancellationToken ct, bool start = true)
    {
        if (start) await StartAsync(ct);
        using var content = new StringContent(JsonSerializer.Serialize(new { jsonrpc = "2.0", id = Guid.NewGuid().ToString("N"), method, @params = new object[] { $"token:{_secret}" }.Concat(args).ToArray() }), Encoding.UTF8, "application/json");
        using var response = await _http.PostAsync(_endpoint, content, ct);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        if (document.RootElement.TryGetProperty("error", out var error))
        {
            if (error.TryGetProperty("message", out var message)
                && message.GetString()?.Contains("not found", StringComparison.OrdinalIgnoreCase) == true)
                throw new TransferNotFoundException();
            throw new InvalidOperationException("Downloadmotoren kunne ikke udføre handlingen.");
        }
        response.EnsureSuccessStatusCode();
        // Cloned because the parsed document is disposed when the method returns.
        return document.RootElement.GetProperty("result").Clone();
    }

    /// <summary>
    /// Derives from InvalidOperationException, so a catch for that base also catches it unless a
    /// more specific catch comes first.
    /// </summary>
    private sealed class TransferNotFoundException() : InvalidOperationException;

    /// <summary>
    /// A bare URL becomes a file entry named after the destination, with size 0.
    /// </summary>
    public Task AddAsync(string gid, string url, string destination, string? sha256, CancellationToken ct) =>
        AddDirectAsync(gid, new(Path.GetFileName(destination), 0, url, sha256), destination, sha256, ct);

    public async Task AddDirectAsync(string gid, DirectDownloadFile file, string destination, string? sha256, CancellationToken ct)
    {
        // These checks run before any network probe, so an unprovable partial file is kept and no
        // source is contacted.
        CheckPartial(destination);
        if (File.Exists(destination) && new FileInfo(destination).Length > 0 && ReadIdentity(destination) is null)
            throw new DownloadSourceException("resume_identity_missing", "Delvise filer mangler et filidentitetsbevis og bevares til gennemgang.", true);
        // An explicit sha256 argument replaces the file's own checksum for both the probe and the
        // add.
        await AddVerifiedAsync(gid, file with { Sha256 = sha256 ?? file.Sha256 }, destination, await InspectSourceAsync(file with { Sha256 = sha256 ?? file.Sha256 }, ct), ct);
    }

    /// <summary>
    /// The probe holds one connection under a throwaway id, so probes count toward the 16 total and
    /// 8 per host limits. The first probe only validates the URL; the second moves the reservation
    /// on each redirect.
    /// </summary>
    public async Task<TransferSource> InspectSourceAsync(DirectDownloadFile file, CancellationToken ct)
    {
        var probe = new TransferSourceProbe(_sourceHttp, _allowLoopbackHttp); probe.ValidateUri(file.Url);
        var reservation = "probe:" + Guid.NewGuid().ToString("N");
        var host = new Uri(file.Url).IdnHost;
        // Throws before any request if the host is cooling down or its budget is full.
        Reserve(reservation, host, 1, "");
        // Redirect destinations must not borrow another host's 8-connection budget.
        probe = new(_sourceHttp, _allowLoopbackHttp, redirect => {
            // Tracks the final host so a rate-limit wait is saved against the host that actually
            // answered.
            host = redirect.IdnHost;
            // The lock is reentrant, so Reserve's own lock nests here; if Reserve throws, the old
            // reservation is already gone and the finally Release does nothing.
            lock (_budget) { Release(reservation); Reserve(reservation, redirect.IdnHost, 1, ""); }
        });
        probe.ValidateUri(file.Url);
        // A 30-second limit; a cancellation not requested by the caller is reported as a source
        // timeout, and a rate limit without Retry-After waits one minute.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(30));
        try { return await probe.InspectAsync(file, timeout.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new DownloadSourceException("source_timeout", "Filkilden svarede ikke inden tidsgrænsen."); }
        catch (DownloadSourceException failure) when (failure.Code == "source_rate_limit") { SaveCooldown(host, failure.RetryAfter ?? TimeSpan.FromMinutes(1)); throw; }
        finally { Release(reservation); }
    }

    /// <summary>
    /// The full path is upper-cased before hashing, so paths that differ only in case share one
    /// identity file.
    /// </summary>
    string IdentityPath(string destination) =>
        Path.Combine(_dataRoot, "transfer-identities", TransferSourceProbe.Hash(Path.GetFullPath(destination).ToUpperInvariant()) + ".json");

    static void CheckPartial(string destination)
    {
        GameFilePaths.EnsureNoLinks(destination);
        // A non-empty file without its .aria2 control file cannot be resumed by the engine, so it
        // is kept rather than overwritten.
        if (File.Exists(destination) && new FileInfo(destination).Length > 0
            && !File.Exists(destination + ".aria2"))
            throw new DownloadSourceException("resume_control_missing", "Genoptagelsesfilen mangler. Delvise data bevares til gennemgang.", true);
    }

    TransferIdentity? ReadIdentity(string destination)
    {
        // Corrupt JSON is treated like a missing identity, which keeps the partial data.
        try { return PackagePaths.Read<TransferIdentity>(IdentityPath(destination)); }
        catch (JsonException) { throw new DownloadSourceException("resume_identity_missing", "Filidentitetsbeviset er beskadiget. Delvise data bevares til gennemgang.", true); }
    }

    public async Task AddVerifiedAsync(string gid, DirectDownloadFile file, string destination, TransferSource source, CancellationToken ct)
    {
        new TransferSourceProbe(_sourceHttp, _allowLoopbackHttp).ValidateUri(source.Url ?? file.Url);
        var url = new Uri(source.Url ?? file.Url);
        // A source checksum must be exactly 64 hex digits before it is passed to the engine.
        if (source.Identity.SourceSha256 is { } checksum && (checksum.Length != 64 || !checksum.All(Uri.IsHexDigit))) throw new InvalidDataException("Filkildens SHA-256 er ugyldig.");
        CheckPartial(destination);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var identityPath = IdentityPath(destination);
        if (File.Exists(destination) && new FileInfo(destination).Length > 0)
        {
            var existing = ReadIdentity(destination);
            // Existing partial data is resumed only if the stored identity accepts the new source
            // identity.
            if (existing is null || !existing.CanResume(source.Identity))
                throw new DownloadSourceException("resume_identity_missing", "Kilden kan ikke genoptages med bekræftet filidentitet. Delvise data bevares; vælg et nyt job efter gennemgang.", true);
        }
        // Extra connections need range support, a validator or checksum, and at least 32 MiB. For
        // example, connectionsPerFile 4 on a 100 MiB file gives 4, on a 10 MiB file gives 1, and
        // 12 on the 100 MiB file gives 8.
        var connections = source.Identity.RangeSupported && (source.Identity.ValidatorHash is not null || source.Identity.SourceSha256 is not null) && source.Identity.Bytes >= 32L * 1024 * 1024 ? Math.Clamp(_connectionsPerFile, 1, 8) : 1;
        Reserve(gid, url.IdnHost, connections, destination);
        try
        {
            // Written before submission so a later add can compare the source against this
            // identity.
            PackagePaths.Write(identityPath, source.Identity);
            TransferSourceGateway gateway;
            lock (_budget) gateway = _gateway ??= new(_sourceHttp, CheckCooldown, SaveCooldown);
            // The engine receives the URI returned by the gateway, not the source URL.
            string[] uris = [gateway.Add(gid, file, source)];
            var options = new Dictionary<string, string>
            {
                ["gid"] = gid, ["dir"] = Path.GetDirectoryName(destination)!, ["out"] = Path.GetFileName(destination), ["continue"] = "true", ["always-resume"] = "true", ["auto-file-renaming"] = "false",
                ["split"] = connections.ToString(), ["max-connection-per-server"] = connections.ToString(), ["min-split-size"] = "4M", ["user-agent"] = "Carl's Cartridge", ["check-integrity"] = "false", ["use-head"] = source.Identity.Bytes > 0 ? "true" : "false"
            };
            if (source.Identity.SourceSha256 is { } sum) options["checksum"] = "sha-256=" + sum;
            await RpcAsync("aria2.addUri", [uris, options], ct);
        }
        catch
        {
            // On any failure the reservation and gateway entry are undone so the gid can be added
            // again.
            Release(gid);
            _gateway?.Remove(gid);
            throw;
        }
    }

    /// <summary>
    /// Checks run in this order: duplicate id, host cooldown, destination ownership, then
    /// connection budget.
    /// </summary>
    void Reserve(string gid, string host, int count, string destination)
    {
        lock (_budget)
        {
            if (_active.ContainsKey(gid)) throw new InvalidOperationException("Downloaden er allerede aktiv.");
            CheckCooldown(host);
            // Destinations are compared as case-insensitive full paths; probes have no destination
            // and are skipped.
            if (destination.Length > 0 && _active.Values.Any(value => value.Destination.Length > 0 && Path.GetFullPath(value.Destination).Equals(Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("En anden aktiv filoverførsel ejer allerede destinationen.");
            // With 6 connections already on a host, asking for 4 gives 10, over 8, so the caller
            // is told to retry in five seconds.
            if (_active.Values.Sum(value => value.Count) + count > 16 || _active.Values.Where(value => value.Host == host).Sum(value => value.Count) + count > 8)
                throw new DownloadSourceException("transfer_budget", "I kø til ledige forbindelser hos filhosten.", false, TimeSpan.FromSeconds(5));
            _active.Add(gid, (host, count, destination));
            if (destination.Length > 0) _destinations[gid] = destination;
        }
    }

    /// <summary>
    /// Removing an unknown id does nothing, so repeated releases are harmless; _destinations is
    /// untouched.
    /// </summary>
    void Release(string gid) { lock (_budget) _active.Remove(gid); }

    void CheckCooldown(string host)
    {
        // The cooldown file is read on every check, and hosts are stored only as hashes.
        lock (_budget)
            if ((PackagePaths.Read<Dictionary<string, DateTimeOffset>>(CooldownPath) ?? [])
                .TryGetValue(TransferSourceProbe.Hash(host), out var until) && until > DateTimeOffset.UtcNow)
                throw new DownloadSourceException("source_rate_limit", "Filhostens ventetid er endnu ikke udløbet.", false, until - DateTimeOffset.UtcNow);
    }

    void SaveCooldown(string host, TimeSpan delay)
    {
        lock (_budget)
        {
            var now = DateTimeOffset.UtcNow;
            var cooldowns = PackagePaths.Read<Dictionary<string, DateTimeOffset>>(CooldownPath) ?? [];
            // The delay is held between one second and what DateTimeOffset can still represent, so
            // zero becomes one second and huge values cannot overflow.
            var requested = now + TimeSpan.FromTicks(Math.Clamp(delay.Ticks, TimeSpan.TicksPerSecond, (DateTimeOffset.MaxValue - now).Ticks));
            var hostHash = TransferSourceProbe.Hash(host);
            // An existing, later wait is never shortened.
            if (!cooldowns.TryGetValue(hostHash, out var existing) || requested > existing)
                cooldowns[hostHash] = requested;
            // Expired entries are dropped on every save.
            PackagePaths.Write(CooldownPath, cooldowns.Where(pair => pair.Value > now).ToDictionary());
        }
    }

    async Task<TransferStatus?> NativeStatusAsync(string gid, CancellationToken ct)
    {
        // A missing process means the gid can no longer be running, so its reservation is freed.
        if (_process is null || _process.HasExited) { Release(gid); return null; }
        try
        {
            var status = await RpcAsync("aria2.tellStatus", [gid, new[] { "status", "completedLength", "totalLength", "downloadSpeed", "errorCode" }], ct);
            var state = status.GetProperty("status").GetString();
            // The engine reports numbers as strings, so they are parsed here; a totalLength of 0
            // is reported as unknown.
            var bytes = long.Parse(status.GetProperty("completedLength").GetString()!);
            var speed = long.Parse(status.GetProperty("downloadSpeed").GetString()!);
            var code = status.TryGetProperty("errorCode", out var raw) ? raw.GetString() : null;
            return new TransferStatus(state, bytes, speed, code, status.TryGetProperty("totalLength", out var total) && long.TryParse(total.GetString(), out var length) && length > 0 ? length : null);
        }
        catch (TransferNotFoundException) { Release(gid); return null; }
    }

    /// <summary>
    /// Terminal and paused states free the connection budget, and a failure recorded by the gateway
    /// overrides the state with error and the source details.
    /// </summary>
    public async Task<TransferStatus?> StatusAsync(string gid, CancellationToken ct)
    {
        if (await NativeStatusAsync(gid, ct) is not { } status) return null;
        if (status.State is "complete" or "error" or "removed" or "paused") Release(gid);
        return _gateway?.Failure(gid) is { } failure ? status with { State = "error", SourceError = failure.Code, SourcePermanent = failure.Permanent, RetryAfter = failure.RetryAfter } : status;
    }

    public async Task PauseAsync(string gid, CancellationToken ct)
    {
        if (_process is null || _process.HasExited) return;
        var status = await NativeStatusAsync(gid, ct);
        // Finished or unknown downloads only have their reservation freed.
        if (status is null or { State: "complete" or "removed" or "error" }) { Release(gid); return; }
        if (status.State != "paused") try { await RpcAsync("aria2.forcePause", [gid], ct); } catch (TransferNotFoundException) { }
        // Polls up to 100 times at 50 ms, about five seconds, for a settled state.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            status = await NativeStatusAsync(gid, ct);
            if (status is null or { State: "paused" or "complete" or "removed" or "error" }) break;
            await Task.Delay(50, ct);
        }
        if (status is not null and not { State: "paused" or "complete" or "removed" or "error" }) throw new IOException("Downloadmotoren har ikke bekræftet et checkpoint.");
        string? destination; lock (_budget) destination = _destinations.GetValueOrDefault(gid);
        // A paused download with data gets its .aria2 control file flushed to disk, so the
        // checkpoint survives a crash.
        if (status is { State: "paused", Bytes: > 0 } && destination is not null)
        {
            using var stream = new FileStream(destination + ".aria2", FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            stream.Flush(true);
        }
        Release(gid);
    }

    public async Task RemoveAsync(string gid, CancellationToken ct)
    {
        // Pausing first lets the engine save its checkpoint before anything is removed.
        await PauseAsync(gid, ct);
        Release(gid);
        _gateway?.Remove(gid); lock (_budget) _destinations.Remove(gid);
        if (_process is null || _process.HasExited) return;
        var status = await NativeStatusAsync(gid, ct);
        if (status is null) return;
        // The specific not-found catch comes before the base catch; on any other failure the
        // status is read again and the error rethrown only if the download is still active.
        if (status.State is not ("complete" or "error" or "removed"))
        {
            try { await RpcAsync("aria2.forceRemove", [gid], ct); }
            catch (TransferNotFoundException) { return; }
            catch (InvalidOperationException) { status = await StatusAsync(gid, ct); if (status is null) return; if (status.State is not ("complete" or "error" or "removed")) throw; }
        }
        // Clears the finished entry from the engine's result list; an entry already gone is
        // ignored.
        try { await RpcAsync("aria2.removeDownloadResult", [gid], ct); }
        catch (TransferNotFoundException) { }
    }

    public async ValueTask DisposeAsync()
    {
        if (_process is { HasExited: false })
        {
            // The process is running, so the implicit start returns at once; pausing all downloads
            // first keeps their checkpoints.
            try { await RpcAsync("aria2.forcePauseAll", [], CancellationToken.None); } catch (InvalidOperationException) { }
            // The engine then saves its control files and exits; one that does not answer within
            // five seconds is ended.
            try { await RpcAsync("aria2.shutdown", [], CancellationToken.None, false); } catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException) { }
            using var exit = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try { await _process.WaitForExitAsync(exit.Token); } catch (OperationCanceledException) { _process.Kill(); }
        }
        // The gateway is disposed after the engine has stopped, and the HTTP clients last.
        if (_gateway is not null) await _gateway.DisposeAsync();
        _process?.Dispose();
        _http.Dispose();
        _sourceHttp.Dispose();
    }
}
