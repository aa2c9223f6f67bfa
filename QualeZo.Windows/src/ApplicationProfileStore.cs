/*
 * Keeps user-defined application profiles in a JSON file that is read once in the constructor and
 * then held in memory as a name-sorted array. Saves and removes are serialized by a semaphore.
 * Each writes a temporary file and moves it over the real one, swaps in the new array only after
 * that succeeds, and raises Changed after the lock is released. The built-in cartridge profile is
 * never written: Find and Catalog supply it, while List does not. If a file does not parse in the
 * current shape, it is re-read in an older shape and migrated. Executables recognized as kit or
 * cartridge are rewritten into their own target types.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QualeZo.Contracts;
using Microsoft.Extensions.Configuration;
using ProtocolJson = QualeZo.Contracts.ProtocolJson;

namespace QualeZo.Windows;

public sealed class ApplicationProfileStore : IApplicationProfiles
{
    /// <summary>
    /// Reserved id. SaveAsync and RemoveAsync reject it, a file containing it fails to load, and
    /// Find answers it with CartridgeProfile.
    /// </summary>
    public const string CartridgeId = "cartridge";
    private readonly string _path;
    /// <summary>
    /// One-slot semaphore so two concurrent writers cannot both start from the same snapshot and
    /// lose a change. Readers do not take it.
    /// </summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);
    /// <summary>
    /// Always replaced with a new array and never mutated, so List can return it directly and
    /// readers see either the old set or the new one.
    /// </summary>
    private IReadOnlyList<ApplicationProfile> _profiles;

    /// <summary>
    /// Builds a new instance on every access, so each Find of the cartridge id returns a fresh
    /// object.
    /// </summary>
    public static ApplicationProfile CartridgeProfile => new(CartridgeId, "Åbn Cartridge",
    [
        new ApplicationProfileAction(ApplicationTargetType.Cartridge, CartridgeId, ApplicationTargetAction.Open)
    ]);

    public ApplicationProfileStore(IConfiguration configuration)
    {
        // The database path is only used to find a directory. applications.json sits beside it
        // unless Agent:ApplicationsFile names another path.
        string database = configuration["Agent:Database"] ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".homelab", "QualeZo", "agent.sqlite");
        _path = Path.GetFullPath(configuration["Agent:ApplicationsFile"]
            ?? Path.Combine(Path.GetDirectoryName(database)!, "applications.json"));
        // Ensures the directory exists before the first temporary file is written. An unreadable
        // file makes the constructor throw from Load.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        _profiles = Load();
    }

    public event Action? Changed;

    public IReadOnlyList<ApplicationProfile> List() => _profiles;
    /// <summary>
    /// SingleOrDefault would throw on duplicate ids, but Load and SaveAsync keep ids unique.
    /// </summary>
    public ApplicationProfile? Find(string id) => id == CartridgeId ? CartridgeProfile : _profiles.SingleOrDefault(profile => profile.Id.Equals(id, StringComparison.Ordinal));

    public async Task SaveAsync(ApplicationProfile profile, CancellationToken ct = default)
    {
        if (profile.Id == CartridgeId) throw new ArgumentException("reserved_application_id");
        // Runs before the lock and, unlike Load, requires each executable to exist on disk.
        Validate(profile);
        await _mutex.WaitAsync(ct);
        try
        {
            // Acts as an upsert: any profile with the same id is dropped, the new one is appended,
            // and the list is re-sorted. Saving "Zeta" beside "alpha" yields alpha, Zeta, because
            // the comparison ignores case.
            var profiles = _profiles.Where(item => item.Id != profile.Id).Append(profile).OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
            // Writing before assigning means a failed write leaves both the file and the in-memory
            // snapshot unchanged.
            await WriteAsync(profiles, ct);
            _profiles = profiles;
        }
        finally { _mutex.Release(); }
        // Raised after the release because SemaphoreSlim is not reentrant, so a handler that saved
        // again inside the lock would wait forever.
        Changed?.Invoke();
    }
    public async Task RemoveAsync(string id, CancellationToken ct = default)
    {
        if (id == CartridgeId) throw new ArgumentException("reserved_application_id");
        MessageValidator.ValidateApplicationId(id);
        await _mutex.WaitAsync(ct);
        try
        {
            var profiles = _profiles.Where(item => item.Id != id).ToArray();
            // An unknown id writes nothing and raises no event. The finally block still releases
            // the lock on this early return.
            if (profiles.Length == _profiles.Count) return;
            await WriteAsync(profiles, ct);
            _profiles = profiles;
        }
        finally { _mutex.Release(); }
        Changed?.Invoke();
    }

    public ApplicationCatalog Catalog(DateTimeOffset now, IReadOnlyList<DashboardLayoutEntry>? layout = null,
        bool? cartridgeOpensOnTelevision = null, bool? cartridgeAutomaticTelevisionPowerOn = null)
    {
        // The cartridge entry always comes last, after the sorted profiles. Only each action's
        // PublicAction projection is published.
        var entries = _profiles.Append(CartridgeProfile).Select(profile => new ApplicationCatalogEntry(profile.Id, profile.Name,
            profile.Actions.Select(action => action.PublicAction()).ToArray())).ToArray();
        // The revision is the first 16 of the 64 lowercase hex characters of a SHA-256 over the
        // serialized entries, layout and both flags. Any change to these gives a different
        // revision.
        string revision = Convert.ToHexString(SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(new { entries, layout, cartridgeOpensOnTelevision, cartridgeAutomaticTelevisionPowerOn }, ProtocolJson.Options)))
            .ToLowerInvariant()[..16];
        return new ApplicationCatalog(ApplicationProtocol.Version, revision, now, entries, layout,
            cartridgeOpensOnTelevision, cartridgeAutomaticTelevisionPowerOn);
    }
    /// <summary>
    /// "app_" plus 32 hex digits cut to 20 characters leaves 16 random hex digits.
    /// </summary>
    public static string CreateId() => $"app_{Guid.NewGuid():N}"[..20];
    /// <summary>
    /// "local_" plus 16 hex digits makes 22 characters, the same length that LegacyActionId
    /// produces.
    /// </summary>
    public static string CreateActionId() => $"local_{Guid.NewGuid():N}"[..22];

    private IReadOnlyList<ApplicationProfile> Load()
    {
        // A missing file means no profiles. Nothing is written until the first save.
        if (!File.Exists(_path)) return Array.Empty<ApplicationProfile>();
        try
        {
            // A JSON null literal deserializes to null and is treated as an empty list.
            var profiles = (JsonSerializer.Deserialize<ApplicationProfile[]>(File.ReadAllBytes(_path), ProtocolJson.Options)
                ?? Array.Empty<ApplicationProfile>()).Select(NormalizeOwnTargets).ToArray();
            // Executables are not required to exist here, so profiles for uninstalled programs
            // still load.
            foreach (var profile in profiles) Validate(profile, requireExistingFile: false);
            EnsureUniqueIds(profiles);
            return Sort(profiles);
        }
        catch (Exception ex) when (ex is JsonException or ProtocolException or InvalidDataException or ArgumentException)
        {
            try
            {
                // Unknown members are skipped so files with fields from other shapes still
                // deserialize.
                var legacyOptions = new JsonSerializerOptions(ProtocolJson.Options)
                {
                    UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Skip
                };
                var legacy = (JsonSerializer.Deserialize<LegacyApplicationProfile[]>(File.ReadAllBytes(_path), legacyOptions)
                    ?? Array.Empty<LegacyApplicationProfile>()).Select(Migrate).Select(NormalizeOwnTargets).ToArray();
                foreach (var profile in legacy) Validate(profile, requireExistingFile: false);
                EnsureUniqueIds(legacy);
                return Sort(legacy);
            }
            catch (Exception fallback) { throw new InvalidDataException("applications_file_invalid", new AggregateException(ex, fallback)); }
        }
    }

    private async Task WriteAsync(IReadOnlyList<ApplicationProfile> profiles, CancellationToken ct)
    {
        // The move replaces the target in one step, so a failure partway through writing leaves
        // the previous file intact.
        string temporary = _path + ".tmp";
        await File.WriteAllBytesAsync(temporary,
            JsonSerializer.SerializeToUtf8Bytes(profiles, new JsonSerializerOptions(ProtocolJson.Options) { WriteIndented = true }), ct);
        File.Move(temporary, _path, overwrite: true);
    }

    private static void Validate(ApplicationProfile profile, bool requireExistingFile = true)
    {
        MessageValidator.ValidateApplicationId(profile.Id);
        // A name must be non-blank and at most 80 characters.
        if (string.IsNullOrWhiteSpace(profile.Name) || profile.Name.Length > 80) throw new ArgumentException("invalid_application_name", nameof(profile));
        if (profile.Actions is not { Count: > 0 }) throw new ArgumentException("empty_application_workflow", nameof(profile));
        foreach (var action in profile.Actions)
        {
            if (action.TargetType == ApplicationTargetType.Application)
            {
                if (action.Action is not (ApplicationTargetAction.Open or ApplicationTargetAction.Close))
                    throw new ArgumentException("invalid_local_application_action", nameof(profile));
                if (action.Source is not null) throw new ArgumentException("application_source_not_allowed", nameof(profile));
                // A local application must be a fully qualified path ending in .exe, in any case.
                if (action.ExecutablePath is null || !Path.IsPathFullyQualified(action.ExecutablePath) || !Path.GetExtension(action.ExecutablePath).Equals(".exe", StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("invalid_executable_path", nameof(profile));
                if (requireExistingFile && !File.Exists(action.ExecutablePath))
                    throw new FileNotFoundException("application_executable_missing");
                // Open needs a target display, while Close must not have one.
                if (action.Action == ApplicationTargetAction.Open && action.LocalDisplayId is null)
                    throw new ArgumentException("display_required_for_open", nameof(profile));
                if (action.Action == ApplicationTargetAction.Close && action.LocalDisplayId is not null)
                    throw new ArgumentException("display_only_for_open", nameof(profile));
                MessageValidator.ValidateOptionalTargetId(action.LocalDisplayId);
                // The optional user model id must be at most 255 characters, contain '!', and have
                // no control characters.
                if (action.ApplicationUserModelId is { } userModelId &&
                    (userModelId.Length > 255 || !userModelId.Contains('!') || userModelId.Any(char.IsControl)))
                    throw new ArgumentException("invalid_application_user_model_id", nameof(profile));
            }
            else if (action.TargetType == ApplicationTargetType.Cartridge)
            {
                // A cartridge action carries only the reserved id and Open or Close. A display is
                // optional and allowed only for Open.
                if (action.TargetId != CartridgeId || action.Action is not (ApplicationTargetAction.Open or ApplicationTargetAction.Close) ||
                    action.Source is not null || action.ExecutablePath is not null || action.ApplicationUserModelId is not null ||
                    (action.Action == ApplicationTargetAction.Close && action.LocalDisplayId is not null))
                    throw new ArgumentException("invalid_cartridge_action", nameof(profile));
                MessageValidator.ValidateOptionalTargetId(action.LocalDisplayId);
            }
            else if (action.TargetType == ApplicationTargetType.Kit)
            {
                // A kit action carries no local fields at all.
                if (action.TargetId != "kit" || action.Action is not (ApplicationTargetAction.Open or ApplicationTargetAction.Close) ||
                    action.Source is not null || action.ExecutablePath is not null || action.LocalDisplayId is not null ||
                    action.ApplicationUserModelId is not null)
                    throw new ArgumentException("invalid_kit_action", nameof(profile));
            }
            else if (action.ExecutablePath is not null || action.LocalDisplayId is not null || action.ApplicationUserModelId is not null)
                throw new ArgumentException("local_fields_require_application", nameof(profile));
        }
        // A final check runs on the public projection through the shared workflow validator.
        MessageValidator.ValidateApplicationWorkflow(new ApplicationCatalogEntry(profile.Id, profile.Name,
            profile.Actions.Select(action => action.PublicAction()).ToArray()));
    }
    private static ApplicationProfile Migrate(LegacyApplicationProfile legacy)
    {
        // Legacy action lists are carried over as they are. Only when a list is empty do the wake
        // and media-player fields produce PowerOn actions, in that order.
        var actions = (legacy.Actions ?? []).Select(action => new ApplicationProfileAction(action.TargetType, action.TargetId, action.Action, action.Source)).ToList();
        if (actions.Count == 0)
        {
            if (legacy.WakeTargetId is not null)
                actions.Add(new ApplicationProfileAction(ApplicationTargetType.Computer, legacy.WakeTargetId, ApplicationTargetAction.PowerOn));
            if (legacy.MediaPlayerEntityId is not null)
                actions.Add(new ApplicationProfileAction(ApplicationTargetType.MediaPlayer, legacy.MediaPlayerEntityId, ApplicationTargetAction.PowerOn, legacy.MediaPlayerSource));
        }
        // A legacy executable always becomes an Open action appended last, with an id derived from
        // the profile and path.
        if (legacy.ExecutablePath is not null)
            actions.Add(new ApplicationProfileAction(ApplicationTargetType.Application, LegacyActionId(legacy.Id, legacy.ExecutablePath), ApplicationTargetAction.Open,
                ExecutablePath: legacy.ExecutablePath, LocalDisplayId: legacy.LocalDisplayId));
        return new ApplicationProfile(legacy.Id, legacy.Name, actions);
    }

    private static ApplicationProfile NormalizeOwnTargets(ApplicationProfile profile)
    {
        // A profile with null actions passes through unchanged, and Validate then rejects it.
        if (profile.Actions is null) return profile;
        return profile with
        {
            Actions = profile.Actions.Select(action =>
            {
                // Only application actions with a path are candidates. Those whose path
                // OwnApplicationPath.IsKit or IsCartridge recognizes become kit or cartridge
                // actions, with their local fields cleared.
                if (action.TargetType != ApplicationTargetType.Application || action.ExecutablePath is null)
                    return action;
                if (OwnApplicationPath.IsKit(action.ExecutablePath))
                    return action with { TargetType = ApplicationTargetType.Kit, TargetId = "kit",
                        ExecutablePath = null, LocalDisplayId = null, ApplicationUserModelId = null };
                if (OwnApplicationPath.IsCartridge(action.ExecutablePath))
                    return action with { TargetType = ApplicationTargetType.Cartridge, TargetId = CartridgeId,
                        ExecutablePath = null,
                        LocalDisplayId = action.Action == ApplicationTargetAction.Open ? action.LocalDisplayId : null,
                        ApplicationUserModelId = null };
                return action;
            }).ToArray()
        };
    }

    private static string LegacyActionId(string profileId, string executablePath)
    {
        // The result is deterministic, so loading the same legacy file twice gives the same action
        // id. The newline separator keeps ("ab", "c") distinct from ("a", "bc").
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(profileId + '\n' + executablePath));
        return "local_" + Convert.ToHexString(bytes).ToLowerInvariant()[..16];
    }

    private static void EnsureUniqueIds(IReadOnlyList<ApplicationProfile> profiles)
    {
        // Besides duplicates, a stored profile with the reserved cartridge id also fails the load.
        if (profiles.Any(profile => profile.Id == CartridgeId) || profiles.Select(profile => profile.Id).Distinct(StringComparer.Ordinal).Count() != profiles.Count)
            throw new InvalidDataException("duplicate_application_id");
    }
    /// <summary>
    /// Uses the same culture-sensitive, case-insensitive order as SaveAsync, so loaded and saved
    /// lists sort alike.
    /// </summary>
    private static IReadOnlyList<ApplicationProfile> Sort(IEnumerable<ApplicationProfile> profiles) => profiles.OrderBy(profile => profile.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();

    /// <summary>
    /// Older file shape, used only for reading. Its fields are mapped into actions by Migrate.
    /// </summary>
    private sealed record LegacyApplicationProfile(string Id, string Name, string? ExecutablePath, string? LocalDisplayId,
        IReadOnlyList<LegacyDeviceAction>? Actions, string? WakeTargetId, string? MediaPlayerEntityId,
        string? MediaPlayerSource, bool ExposeToHomeAssistant);
    private sealed record LegacyDeviceAction(ApplicationTargetType TargetType, string TargetId, ApplicationTargetAction Action, string? Source);
}
