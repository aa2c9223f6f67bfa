using System.Text;
using Microsoft.Data.Sqlite;

namespace LorroVel;

/// <summary>
/// The setup of one device, kept in &lt;deviceRoot&gt;/cartridge-setup.json: the three folders, the
/// player profile and the optional features, answered step by step, then activated once in a
/// controlled restart while nothing else writes. Every change raises the revision, and every
/// answer must name the revision it was based on, so two windows cannot overwrite each other's
/// choices unseen.
/// </summary>
public sealed class CartridgeSetup
{
    public const string FileName = "cartridge-setup.json";
    private const int MaximumStateBytes = 1024 * 1024;
    private const int MaximumProfiles = 25_000;
    private static readonly string[] FeatureIds = ["sofa", "store", "sharing", "home-assistant"];
    private readonly string? _suggestedPlayerRoot;

    /// <param name="deviceRoot">This device's Cartridge data root.</param>
    /// <param name="suggestedPlayerRoot">Where a new player-data folder is proposed; null proposes a
    /// "Spillerdata" folder beside the device root, outside Cartridge's own files.</param>
    public CartridgeSetup(string deviceRoot, string? suggestedPlayerRoot = null)
    {
        DeviceRoot = CartridgeFolderValidation.Normalize(deviceRoot);
        PlaythroughLibrary.CheckPath(DeviceRoot);
        _suggestedPlayerRoot = suggestedPlayerRoot is null ? null : CartridgeFolderValidation.Normalize(suggestedPlayerRoot);
    }

    public string DeviceRoot { get; }

    /// <summary>
    /// The proposed player-data folder. Beside the device root this is the channel's own
    /// Spillerdata folder: for Alpha exactly its local test root.
    /// </summary>
    public string SuggestedPlayerRoot => _suggestedPlayerRoot
        ?? Path.Combine(Path.GetDirectoryName(DeviceRoot) ?? DeviceRoot, "Spillerdata");

    private string StatePath => Path.Combine(DeviceRoot, FileName);

    /// <summary>The saved setup, or null on a device that has never started one.</summary>
    public CartridgeSetupState? Status()
    {
        PlaythroughLibrary.CheckPath(StatePath);
        if (!File.Exists(StatePath)) return null;
        var state = PlayerDataFormat.Deserialize<CartridgeSetupState>(Read(StatePath, MaximumStateBytes));
        Validate(state);
        return state;
    }

    /// <summary>Starts the setup with every step unanswered; an existing setup is returned unchanged.</summary>
    public CartridgeSetupState Start()
    {
        using var _ = Lock();
        return Status() ?? Save(Initial(), false);
    }

    /// <summary>
    /// Pins the module choice the first time the program runs, so a later start does not read the
    /// databases it has created since as signs of an older installation. An older installation
    /// (catalog or profiles present, no choice file) keeps every module it always had. A fresh
    /// device starts with Basis only and gets its setup started.
    /// </summary>
    public void EnsureInitialModuleChoice()
    {
        var selection = Path.Combine(DeviceRoot, CartridgeModuleSelection.FileName);
        PlaythroughLibrary.CheckPath(selection);
        if (File.Exists(selection)) return;
        Directory.CreateDirectory(DeviceRoot);
        using var _ = Lock();
        if (File.Exists(selection)) return;
        var legacy = File.Exists(Path.Combine(DeviceRoot, "catalog.sqlite"))
            || File.Exists(Path.Combine(DeviceRoot, "profiles.sqlite"));
        if (!legacy && Status() is null) Save(Initial(), false);
        Durable(selection, new CartridgeModuleSelection(1, legacy ? FeatureIds : []), false, 16 * 1024);
    }

    /// <summary>
    /// Applies one answer. Folder steps check the chosen folder (a player folder that cannot be
    /// reached right now is kept as pending and offered again), the profile step selects a listed
    /// profile or creates one by name, and the features step stores the optional modules. After
    /// activation the choices may still change, which asks for a new activation, but the player
    /// data then stays where it is bound.
    /// </summary>
    public CartridgeSetupState Answer(CartridgeSetupAnswer answer)
    {
        ArgumentNullException.ThrowIfNull(answer);
        using var _ = Lock();
        var state = Status() ?? throw new InvalidOperationException("Opsætningen er ikke startet.");
        if (answer.Revision != state.Revision) throw Changed();
        if (state.Activation == "requested")
            throw new InvalidOperationException("Genstarten er allerede godkendt. Valgene kan ændres, når den er gennemført.");
        var completed = state.Completed.Append(answer.Step).Distinct(StringComparer.Ordinal).ToArray();
        CartridgeSetupState next;
        if (CartridgeSetupSteps.IsFolder(answer.Step))
        {
            var folder = AnswerFolder(state, answer);
            var reused = folder.Mode == "existing"
                ? state.Reused.Append(folder.Id).Distinct(StringComparer.Ordinal).ToArray()
                : state.Reused.Where(id => id != folder.Id).ToArray();
            next = state with
            {
                Folders = [.. state.Folders.Select(p => p.Id == folder.Id ? folder : p)],
                Completed = completed, Reused = reused
            };
            // A folder that changes to a library with other players makes an earlier profile
            // choice meaningless; it is asked again.
            if (folder.Id == CartridgeSetupSteps.Players && !SameFolder(state.Folder(folder.Id), folder))
                next = next with { Completed = [.. completed.Where(id => id != CartridgeSetupSteps.Profile)], Profile = new("", "") };
        }
        else if (answer.Step == CartridgeSetupSteps.Profile)
            next = state with { Profile = AnswerProfile(state, answer), Completed = completed };
        else if (answer.Step == CartridgeSetupSteps.Features)
            next = state with { Features = AnswerFeatures(answer.Features), Completed = completed };
        else
            throw new ArgumentException("Ukendt opsætningstrin.");
        return Save(next with { Revision = checked(state.Revision + 1), Activation = "none" }, true);
    }

    /// <summary>
    /// The profiles the setup can offer: those of the chosen existing player library, otherwise
    /// the device's preserved legacy profiles, plus a profile created in this setup. With
    /// <paramref name="clearPending"/>, a pending player folder that can be reached again takes
    /// back the mode it was chosen with.
    /// </summary>
    public IReadOnlyList<CartridgeProfile> ProfilesFor(CartridgeSetupState state, bool clearPending = true)
    {
        ArgumentNullException.ThrowIfNull(state);
        var players = state.Folder(CartridgeSetupSteps.Players);
        if (clearPending && players.Mode == "pending" && players.Root is not null && Reachable(players.Root))
        {
            try
            {
                var settled = Settle(players);
                using var _ = Lock();
                var current = Status();
                // Settling is no user choice, so the revision the user holds stays valid.
                if (current is not null && current.Revision == state.Revision && current.Folder(players.Id).Mode == "pending")
                    Save(current with { Folders = [.. current.Folders.Select(p => p.Id == players.Id ? settled : p)] }, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
            {
                // The folder is back but cannot be used as chosen; it stays pending for a new answer.
            }
        }
        var library = players.Root is null ? null : Path.Combine(players.Root, "cartridge.json");
        var profiles = players.Mode is "existing" or "pending" && library is not null && Reachable(players.Root!) && File.Exists(library)
            ? LibraryProfiles(players.Root!)
            : LegacyProfiles();
        if (state.Profile is { Create: true } created && profiles.All(p => p.Id != created.Id))
            profiles.Insert(0, new CartridgeProfile(created.Id, created.Name));
        return profiles;
    }

    /// <summary>Marks a complete, unchanged setup for activation in the next controlled restart.</summary>
    public CartridgeSetupState RequestActivation(long revision)
    {
        using var _ = Lock();
        var state = Status() ?? throw new InvalidOperationException("Opsætningen er ikke startet.");
        if (state.Revision != revision) throw Changed();
        if (state.NextStep is not null) throw new InvalidOperationException("Besvar først alle trin i opsætningen.");
        if (state.Activation != "none") throw new InvalidOperationException("Opsætningen er allerede sendt til aktivering.");
        // A new library gets its identity now, so an activation that is repeated after a crash
        // recognises the library it already built.
        var folders = state.Folders.Select(p => p is { Id: CartridgeSetupSteps.Players, Mode: "new", LibraryId: null }
            ? p with { LibraryId = Guid.NewGuid().ToString("N") } : p).ToArray();
        return Save(state with { Folders = folders, Revision = checked(revision + 1), Activation = "requested" }, true);
    }

    /// <summary>
    /// Carries out a requested activation in the restarted process: builds or joins the player
    /// library, binds this device to it, stores the module choice and the download folder, and
    /// marks the setup active. Each part recognises its own finished work, so a repeat after an
    /// interruption continues instead of building twice.
    /// </summary>
    public CartridgeSetupState ActivateAfterWritersStopped(bool writersStopped)
    {
        if (!writersStopped) throw new InvalidOperationException("Luk spil og skrivende jobs, før opsætningen aktiveres.");
        using var _ = Lock();
        var state = Status() ?? throw new InvalidOperationException("Opsætningen er ikke startet.");
        if (state.Activation == "active") return state;
        if (state.Activation != "requested" || state.NextStep is not null)
            throw new InvalidOperationException("Opsætningen er ikke godkendt til aktivering.");
        if (RestartPendingOutside(state)) throw new InvalidOperationException("En anden genstart kræver gennemgang.");
        CartridgeFolderValidation.Separate(state.Folders, DeviceRoot);
        CartridgeFolderValidation.SeparatePhysical(state.Folders, DeviceRoot);
        BindPlayers(state);
        Durable(Path.Combine(DeviceRoot, CartridgeModuleSelection.FileName), new CartridgeModuleSelection(1, state.Features), true, 16 * 1024);
        var packages = state.Folder(CartridgeSetupSteps.Packages);
        if (packages.Root is not null && packages.Mode is not ("later" or "unselected"))
        {
            // The chosen folder becomes the archive folder only where none was chosen before.
            // Settings and Configure touch only the settings file, never the game catalog.
            var archives = new ArchiveLibrary(DeviceRoot, null!);
            if (archives.Settings().SourceFolder is null) archives.Configure(packages.Root);
        }
        return Save(state with { Revision = checked(state.Revision + 1), Activation = "active" }, true);
    }

    /// <summary>
    /// Publishes the setup planned for a restored backup. The current setup must still be the one
    /// the plan was made from; the restored choice itself is accepted again unchanged.
    /// </summary>
    public void PublishRestoredChoice(string beforeSetupHash, CartridgeSetupState choice)
    {
        ArgumentNullException.ThrowIfNull(choice);
        Validate(choice);
        using var _ = Lock();
        var current = Status() ?? throw new IOException("Opsætningen er forsvundet under gendannelsen.");
        var hash = PlayerDataFormat.Hash(PlayerDataFormat.Serialize(current));
        if (hash == PlayerDataFormat.Hash(PlayerDataFormat.Serialize(choice))) return;
        if (hash != beforeSetupHash)
            throw new IOException("Opsætningen er ændret siden gendannelsen blev planlagt. Begge valg er bevaret.");
        Save(choice, true);
    }

    /// <summary>
    /// The setup after a restore: the restored library becomes the chosen, existing player folder,
    /// its active players become the profile, and the setup counts as active.
    /// </summary>
    public static CartridgeSetupState RestoredChoice(CartridgeSetupState before, PlayerDataLocation location, PlayerDataIndex prepared)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(location);
        ArgumentNullException.ThrowIfNull(prepared);
        PlayerDataFormat.Identifier(location.LibraryId);
        var root = CartridgeFolderValidation.Normalize(location.Root);
        var players = prepared.Players();
        if (players.Length == 0) players = prepared.Profiles().Take(1).ToArray();
        if (players.Length == 0) throw new InvalidDataException("Den gendannede spillerdata har ingen profil.");
        var owner = players.Length == 1 ? players[0] : PlayerGroups.Identity(players);
        var profile = new CartridgeSetupProfile(owner.Id, owner.Name, false, players.Length == 1 ? null : [.. players.Select(p => p.Id)]);
        var folder = new CartridgeFolderChoice(CartridgeSetupSteps.Players, LocationOf(CartridgeSetupSteps.Players, root), root, "existing", "write", location.LibraryId);
        var choice = before with
        {
            Revision = checked(before.Revision + 1),
            Folders = [.. before.Folders.Select(p => p.Id == CartridgeSetupSteps.Players ? folder : p)],
            Completed = [.. before.Completed.Concat([CartridgeSetupSteps.Players, CartridgeSetupSteps.Profile]).Distinct(StringComparer.Ordinal)],
            Profile = profile,
            Reused = [.. before.Reused.Append(CartridgeSetupSteps.Players).Distinct(StringComparer.Ordinal)],
            Activation = "active"
        };
        Validate(choice);
        return choice;
    }

    /// <summary>
    /// True while a controlled restart is under way or left for review: the setup asked for
    /// activation, or the restart journal holds an intent that has not reached "activated". A
    /// journal that cannot be read counts as pending, so player-affecting work stays refused.
    /// </summary>
    public static bool RestartPending(string deviceRoot)
    {
        try
        {
            var setup = new CartridgeSetup(deviceRoot);
            if (setup.Status() is { Activation: "requested" }) return true;
            return new CartridgeSetupRestart(setup).Read() is { State: not "activated" };
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
            or System.Text.Json.JsonException or ArgumentException)
        {
            return true;
        }
    }

    /// <summary>Refuses legacy player writes on a device whose setup has started but has no player data bound yet.</summary>
    public static void RequirePlayerData(string dataRoot)
    {
        var path = Path.Combine(dataRoot, FileName);
        PlaythroughLibrary.CheckPath(path);
        if (!File.Exists(path)) return;
        if (RestartPending(dataRoot))
            throw new InvalidOperationException("Cartridge genstarter med dine gemte valg. Vent, til genstarten er gennemført.");
        if (PlayerDataBinding.Location(dataRoot) is null)
            throw new InvalidOperationException("Afslut opsætningen af spillerdata, før profiler og gemte spil bruges.");
    }

    /// <summary>Reads a UTF-8 text file of at most <paramref name="maximumBytes"/> bytes, refusing links.</summary>
    public static string Read(string path, int maximumBytes)
    {
        PlaythroughLibrary.CheckPath(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > maximumBytes) throw new InvalidDataException("Filen er for stor.");
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        var text = new UTF8Encoding(false, true).GetString(bytes);
        return text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;
    }

    /// <summary>
    /// Writes a player-data-format JSON file atomically: a uniquely named temporary file is
    /// flushed to disk and then moved into place, so readers see the old or the new file, never
    /// a part. Without <paramref name="replace"/> an existing file is kept and the write fails.
    /// </summary>
    public static void Durable<T>(string path, T value, bool replace, int maximumBytes = 65536)
    {
        var bytes = Encoding.UTF8.GetBytes(PlayerDataFormat.Serialize(value));
        if (bytes.Length > maximumBytes) throw new InvalidDataException("Filen er for stor.");
        PlaythroughLibrary.CheckPath(path);
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        PlaythroughLibrary.CheckPath(directory);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(true);
            }
            File.Move(temporary, path, replace);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Creates exactly one new directory in an existing parent. An existing directory or file,
    /// a missing parent or a link on the way fails, so the caller owns what it creates.
    /// </summary>
    public static void CreateOwnedDirectory(string path)
    {
        path = Path.GetFullPath(path);
        PlaythroughLibrary.CheckPath(path);
        if (Directory.Exists(path) || File.Exists(path))
            throw new IOException("Mappen findes allerede. Den er bevaret til gennemgang.");
        var parent = Path.GetDirectoryName(path);
        if (parent is null || !Directory.Exists(parent))
            throw new DirectoryNotFoundException("Den overordnede mappe mangler.");
        Directory.CreateDirectory(path);
        PlaythroughLibrary.CheckPath(path);
    }

    private CartridgeSetupState Initial() => new(1, Guid.NewGuid().ToString("N"), 1,
        [.. new[] { CartridgeSetupSteps.Packages, CartridgeSetupSteps.Games, CartridgeSetupSteps.Players }
            .Select(id => new CartridgeFolderChoice(id, id))],
        [], new CartridgeSetupProfile("", ""), [], []);

    private CartridgeSetupState Save(CartridgeSetupState state, bool replace)
    {
        Validate(state);
        Durable(StatePath, state, replace, MaximumStateBytes);
        return state;
    }

    private CartridgeFolderChoice AnswerFolder(CartridgeSetupState state, CartridgeSetupAnswer answer)
    {
        var id = answer.Step;
        var mode = answer.Mode;
        if (mode == "later")
        {
            if (id == CartridgeSetupSteps.Players) throw new ArgumentException("Spillerdata skal have en mappe.");
            return new CartridgeFolderChoice(id, id, null, "later");
        }
        if (id == CartridgeSetupSteps.Players && PlayerDataBinding.Location(DeviceRoot) is not null)
            throw new InvalidOperationException("Spillerdata er allerede aktive på denne pc og flyttes ikke gennem opsætningen.");
        if (string.IsNullOrWhiteSpace(answer.Root)) throw new ArgumentException("Vælg en mappe.");
        var root = CartridgeFolderValidation.Normalize(answer.Root);
        PlaythroughLibrary.CheckPath(root);
        var candidate = new CartridgeFolderChoice(id, LocationOf(id, root), root, mode ?? "selected");
        var folders = state.Folders.Select(p => p.Id == id ? candidate : p).ToArray();
        CartridgeFolderValidation.Separate(folders, DeviceRoot);
        if (id == CartridgeSetupSteps.Players)
        {
            AlphaDataIsolation.PlayerRoot(root);
            var wanted = mode ?? answer.PendingMode;
            if (wanted is not (null or "new" or "existing"))
                throw new ArgumentException("Vælg en ny eller en eksisterende spillerdatamappe.");
            // A folder that cannot be reached now (a sleeping network drive, a USB disk that is
            // out) keeps the choice and waits for the user to connect it.
            if (!Reachable(root)) return candidate with { Mode = "pending", PendingMode = wanted };
            return Settle(candidate with { PendingMode = wanted });
        }
        if (mode is not (null or "selected"))
            throw new ArgumentException("Vælg en mappe eller Senere.");
        if (id == CartridgeSetupSteps.Games)
        {
            if (!Directory.Exists(root)) throw new DirectoryNotFoundException("Spilmappen findes ikke. Vælg en eksisterende mappe.");
            using (new PlayerDataDirectoryLease(root)) _ = Directory.EnumerateFileSystemEntries(root).Take(1).ToArray();
            return candidate with { Mode = "selected", Access = "read" };
        }
        Probe(root);
        return candidate with { Mode = "selected", Access = "write" };
    }

    /// <summary>
    /// Decides how a reachable player folder is used: a folder holding a player library is
    /// joined, an empty or new folder gets a new library. A folder with other content is refused,
    /// so the library never mixes with unrelated files.
    /// </summary>
    private static CartridgeFolderChoice Settle(CartridgeFolderChoice choice)
    {
        var root = choice.Root!;
        var library = Path.Combine(root, "cartridge.json");
        PlaythroughLibrary.CheckPath(library);
        var wanted = choice.PendingMode;
        if (File.Exists(library))
        {
            if (wanted == "new") throw new InvalidOperationException("Mappen indeholder allerede spillerdata. Vælg den som eksisterende.");
            var document = PlayerDataFormat.Parse("cartridge.json", Read(library, PlayerDataFormat.MaximumDocumentBytes));
            Probe(root);
            return choice with { Mode = "existing", Access = "write", LibraryId = document.Id, PendingMode = null };
        }
        if (wanted == "existing") throw new InvalidOperationException("Mappen indeholder ingen Cartridge-spillerdata.");
        if (Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any())
            throw new InvalidOperationException("Vælg en tom mappe til nye spillerdata.");
        Probe(root);
        return choice with { Mode = "new", Access = "write", LibraryId = null, PendingMode = null };
    }

    /// <summary>A folder counts as reachable when it, or the parent it would be created in, exists.</summary>
    private static bool Reachable(string root)
    {
        try { return Directory.Exists(root) || Path.GetDirectoryName(root) is { } parent && Directory.Exists(parent); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Proves write access by creating and removing a uniquely named file; the folder is created when missing.</summary>
    private static void Probe(string root)
    {
        Directory.CreateDirectory(root);
        PlaythroughLibrary.CheckPath(root);
        var probe = Path.Combine(root, ".cartridge-write-probe-" + Guid.NewGuid().ToString("N"));
        using (var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
        {
            stream.WriteByte(0);
            stream.Flush(true);
        }
        if (File.Exists(probe)) File.Delete(probe);
    }

    private CartridgeSetupProfile AnswerProfile(CartridgeSetupState state, CartridgeSetupAnswer answer)
    {
        if (answer.ProfileId is { } id)
        {
            var profile = ProfilesFor(state, false).FirstOrDefault(p => p.Id == id)
                ?? throw new ArgumentException("Profilen findes ikke.");
            return new CartridgeSetupProfile(profile.Id, profile.Name);
        }
        // The same rule as creating a profile elsewhere: 1-24 characters after trimming.
        var name = answer.Name?.Trim() ?? "";
        if (name.Length is < 1 or > 24 || name.Any(char.IsControl)) throw new ArgumentException("Skriv et navn på 1-24 tegn.");
        return new CartridgeSetupProfile(Guid.NewGuid().ToString("N"), name, true);
    }

    private static string[] AnswerFeatures(string[]? features)
    {
        features ??= [];
        // The module selection applies its own rules: known ids only, none twice.
        new CartridgeModuleSelection(1, features).Features();
        return [.. FeatureIds.Where(features.Contains)];
    }

    private static bool SameFolder(CartridgeFolderChoice before, CartridgeFolderChoice after) =>
        before.Root is not null && after.Root is not null && RalnodorInstallation.Same(before.Root, after.Root)
        && before.LibraryId == after.LibraryId;

    /// <summary>
    /// "device" for a folder on this pc's own disks; a folder on a network or removable drive is
    /// its own place and carries the folder's id.
    /// </summary>
    private static string LocationOf(string id, string root)
    {
        if (new Uri(root).IsUnc) return id;
        try
        {
            if (OperatingSystem.IsWindows() && new DriveInfo(Path.GetPathRoot(root)!).DriveType is DriveType.Network or DriveType.Removable)
                return id;
        }
        catch (ArgumentException) { return id; }
        return "device";
    }

    private List<CartridgeProfile> LibraryProfiles(string root)
    {
        var folder = Path.Combine(root, "Profiler");
        PlaythroughLibrary.CheckPath(folder);
        if (!Directory.Exists(folder)) return [];
        using var lease = new PlayerDataDirectoryLease(folder);
        var documents = new List<PlayerProfileDocument>();
        foreach (var directory in Directory.EnumerateDirectories(folder).Take(MaximumProfiles))
        {
            var path = Path.Combine(directory, "profil.json");
            PlaythroughLibrary.CheckPath(path);
            if (!File.Exists(path)) continue;
            var document = PlayerDataFormat.Parse("Profiler/" + Path.GetFileName(directory) + "/profil.json",
                Read(path, PlayerDataFormat.MaximumDocumentBytes));
            documents.Add(PlayerDataFormat.Deserialize<PlayerProfileDocument>(document.Json));
        }
        return [.. documents.OrderByDescending(p => p.LastActive).ThenBy(p => p.Name, StringComparer.CurrentCulture)
            .ThenBy(p => p.Id, StringComparer.Ordinal).Select(p => new CartridgeProfile(p.Id, p.Name))];
    }

    /// <summary>Reads the device's old profiles.sqlite read-only; a missing file or table means no profiles.</summary>
    private List<CartridgeProfile> LegacyProfiles()
    {
        var path = Path.Combine(DeviceRoot, "profiles.sqlite");
        PlaythroughLibrary.CheckPath(path);
        if (!File.Exists(path)) return [];
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false, DefaultTimeout = 1
        }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM pragma_table_info('profiles')";
        var columns = new HashSet<string>(StringComparer.Ordinal);
        using (var reader = command.ExecuteReader()) while (reader.Read()) columns.Add(reader.GetString(0));
        if (!columns.Contains("id") || !columns.Contains("name")) return [];
        command.CommandText = columns.Contains("last_active")
            ? "SELECT id,name FROM profiles ORDER BY last_active DESC,rowid LIMIT $limit"
            : "SELECT id,name FROM profiles ORDER BY rowid LIMIT $limit";
        command.Parameters.AddWithValue("$limit", MaximumProfiles);
        var profiles = new List<CartridgeProfile>();
        using (var reader = command.ExecuteReader())
            while (reader.Read()) profiles.Add(new CartridgeProfile(reader.GetString(0), reader.GetString(1)));
        return profiles;
    }

    /// <summary>
    /// Builds a new library from the device's legacy data, or joins the chosen existing one
    /// (adding a profile created in this setup), and then binds the device to it.
    /// </summary>
    private void BindPlayers(CartridgeSetupState state)
    {
        var folder = state.Folder(CartridgeSetupSteps.Players);
        var root = folder.Root ?? throw new InvalidOperationException("Spillerdata mangler en mappe.");
        var libraryId = folder.LibraryId ?? throw new InvalidDataException("Spillerdatamappen kræver gennemgang.");
        var libraryPath = Path.Combine(root, "cartridge.json");
        PlaythroughLibrary.CheckPath(libraryPath);
        var existing = File.Exists(libraryPath)
            ? PlayerDataFormat.Parse("cartridge.json", Read(libraryPath, PlayerDataFormat.MaximumDocumentBytes)).Id
            : null;
        if (folder.Mode == "new" && existing is null)
        {
            var recovery = Path.Combine(DeviceRoot, "setup-migrations", state.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture));
            LegacyPlayerDataExport.Build(DeviceRoot, root, recovery, libraryId, state.Profile);
        }
        else if (existing != libraryId)
            throw new InvalidDataException("Spillerdatamappen indeholder et andet bibliotek end det valgte.");
        else if (folder.Mode == "existing" && state.Profile.Create)
            AddProfile(root, state.Profile);
        var location = new PlayerDataLocation(PlayerDataFormat.Version, libraryId, root, PlayerDataBinding.IndexName(libraryId));
        var pointer = PlayerDataBinding.LocationPath(DeviceRoot);
        PlaythroughLibrary.CheckPath(pointer);
        if (PlayerDataBinding.Location(DeviceRoot) is { } bound)
        {
            if (bound != location) throw new IOException("Denne pc er bundet til andre spillerdata. Begge valg er bevaret.");
            return;
        }
        Durable(pointer, location, false, 16 * 1024);
    }

    /// <summary>Writes the profile and settings documents of a profile created during setup.</summary>
    private static void AddProfile(string root, CartridgeSetupProfile profile)
    {
        var folder = "Profiler/" + PlayerDataFormat.Named(profile.Name, profile.Id);
        foreach (var (relative, json) in new[]
        {
            (folder + "/profil.json", PlayerDataFormat.Serialize(new PlayerProfileDocument(PlayerDataFormat.Version, profile.Id, profile.Name, 0))),
            (folder + "/indstillinger.json", PlayerDataFormat.Serialize(new PlayerSettingsDocument(PlayerDataFormat.Version, profile.Id, [])))
        })
        {
            PlayerDataFormat.Parse(relative, json);
            var path = PlaythroughLibrary.SafeChild(root, relative);
            // A repeat after an interruption finds its own document and leaves it.
            if (File.Exists(path) && Read(path, PlayerDataFormat.MaximumDocumentBytes) == json) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            stream.Write(Encoding.UTF8.GetBytes(json));
            stream.Flush(true);
        }
    }

    /// <summary>A restart journal entry that is not this setup's own activation.</summary>
    private bool RestartPendingOutside(CartridgeSetupState state) =>
        new CartridgeSetupRestart(this).Read() is { State: not "activated" } intent
        && (intent.DataTask is not null || intent.ProgramOnly || intent.SetupRevision != state.Revision);

    private static void Validate(CartridgeSetupState state)
    {
        bool invalid = state is null || state.FormatVersion != 1 || state.DeviceId is null
            || !Guid.TryParseExact(state.DeviceId, "N", out _) || state.Revision < 1
            || state.Folders is null || state.Completed is null || state.Features is null || state.Reused is null
            || state.Profile is null || state.Folders.Any(p => p is null)
            || state.Folders.Length != 3 || !CartridgeSetupSteps.All.Where(CartridgeSetupSteps.IsFolder)
                .All(id => state.Folders.Count(p => p.Id == id) == 1)
            || state.Completed.Any(p => !CartridgeSetupSteps.All.Contains(p)) || state.Completed.Distinct().Count() != state.Completed.Length
            || state.Features.Any(p => !FeatureIds.Contains(p)) || state.Features.Distinct().Count() != state.Features.Length
            || state.Reused.Any(p => !CartridgeSetupSteps.IsFolder(p))
            || state.Activation is not ("none" or "requested" or "active")
            || state.Folders.Any(p => p.Mode is not ("unselected" or "later" or "selected" or "new" or "existing" or "pending")
                || p.Access is not ("unchecked" or "read" or "write")
                || p.Root is not null && (p.Root.Length > 4096 || !Path.IsPathFullyQualified(p.Root))
                || p.Mode is "selected" or "new" or "existing" or "pending" && p.Root is null
                || p.LibraryId is not null && (p.LibraryId.Length > 128 || p.LibraryId.Any(char.IsControl)));
        if (invalid) throw new InvalidDataException("Opsætningsfilen kræver gennemgang. Den er bevaret.");
        if (state!.Completed.Contains(CartridgeSetupSteps.Profile))
        {
            PlayerDataFormat.Identifier(state.Profile.Id);
            PlayerDataFormat.Name(state.Profile.Name);
        }
    }

    private static InvalidOperationException Changed() =>
        new("Opsætningen er ændret et andet sted. Åbn den igen for at læse de gemte valg.");

    /// <summary>
    /// One writer at a time across processes: an exclusive handle on a lock file next to the
    /// setup, waited for briefly before giving up.
    /// </summary>
    private FileStream Lock()
    {
        Directory.CreateDirectory(DeviceRoot);
        var path = Path.Combine(DeviceRoot, "cartridge-setup.lock");
        PlaythroughLibrary.CheckPath(path);
        for (var attempt = 0; ; attempt++)
        {
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (attempt < 50) { Thread.Sleep(100); }
        }
    }
}
