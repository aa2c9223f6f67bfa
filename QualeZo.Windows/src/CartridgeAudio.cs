/*
 * Switches the default audio output to a configured endpoint, chosen by whether the television is
 * in use, and records progress in a JSON state file. A signature made from mode, name and matching
 * endpoint ids decides whether a previous attempt still applies. States go waiting, intent,
 * already_selected or confirmed.
 */
using Microsoft.Extensions.Configuration;
using NAudio.CoreAudioApi;

namespace QualeZo.Windows;

public sealed record CartridgeAudioEndpoint(string Id, string Name);
public sealed record CartridgeAudioSnapshot(IReadOnlyList<CartridgeAudioEndpoint> Active, IReadOnlyList<string> Defaults);

public sealed class CartridgeAudioRouter
{
    private ICartridgeAudioDevices _devices; private IConfiguration _configuration;
    private readonly string _statePath = Path.Combine(LorroVel.CartridgePaths.DataRoot, "audio-routing-state.json");
    public CartridgeAudioRouter(ICartridgeAudioDevices devices, IConfiguration configuration) { _devices = devices; _configuration = configuration; }
    public void Reconcile(bool televisionInUse) => Reconcile(televisionInUse, _configuration["Agent:TelevisionAudioDeviceName"], _configuration["Agent:PcAudioDeviceName"], _statePath);
    internal void Reconcile(bool televisionInUse, string? televisionName, string? pcName, string statePath)
    {
        // A blank configured name returns early, leaving the state file untouched.
        var name = televisionInUse ? televisionName : pcName;
        if (string.IsNullOrWhiteSpace(name)) return;
        var before = _devices.Read();
        var matches = before.Active.Where(endpoint => endpoint.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
        var kind = televisionInUse ? "tv" : "pc";
        // Ids are sorted so the signature is stable; two matches "b" and "a" for name "TV" give
        // "tv:TV:a|b".
        var signature = kind + ":" + name + ":" + string.Join("|", matches.Select(endpoint => endpoint.Id).Order());
        RoutingState? previous = null;
        if (File.Exists(statePath)) previous = System.Text.Json.JsonSerializer.Deserialize<RoutingState>(File.ReadAllText(statePath));
        // Same signature in intent or waiting stops here; after confirmed or already_selected the
        // defaults are checked again.
        if (previous?.Signature == signature && previous.State is "intent" or "waiting") return;
        // Zero or several endpoints with that name cannot be picked, so the router waits until the
        // device set changes.
        if (matches.Length != 1) { Save(statePath, new(signature, "waiting")); return; }
        var target = matches[0];
        if (before.Defaults.Count == 3 && before.Defaults.All(id => id == target.Id)) { if (previous?.Signature != signature) Save(statePath, new(signature, "already_selected")); return; }
        // Intent is written before the switch, so a failure mid-switch leaves a record that blocks
        // repeating it for the same signature.
        Save(statePath, new(signature, "intent"));
        _devices.SetDefault(target.Id);
        var after = _devices.Read();
        // All three reported defaults must now equal the target; otherwise an IOException is
        // thrown and intent remains saved.
        if (after.Defaults.Count != 3 || after.Defaults.Any(id => id != target.Id)) throw new IOException("audio_output_not_confirmed");
        Save(statePath, new(signature, "confirmed"));
    }
    private static void Save(string path, RoutingState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp";
        // Writing to a temporary file, flushing to disk and then replacing the target means
        // readers see either the old or the new state, not a partial file.
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) { System.Text.Json.JsonSerializer.Serialize(stream, state); stream.Flush(true); }
        File.Move(temporary, path, true);
    }
    private sealed record RoutingState(string Signature, string State);
}
