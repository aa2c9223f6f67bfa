/*
 * Keeps an on-disk journal of data transfers, one subdirectory per lowercase hex GUID under a
 * data-transfers folder in the Cartridge device root, each holding an intent.json record. Plan
 * creates a record in the planned state, Begin moves it to running, and Finish ends it as complete
 * or review. Every record is checked by Validate before it is written or returned. Begin and
 * Finish hold a directory lease and an exclusive .lock file while they read and rewrite the
 * record.
 */
namespace LorroVel;

using System.Text.Json.Serialization;

/// <summary>Stores the interruption-safe journal for a user-selected data export or import.</summary>
public sealed class CartridgeDataTransfers
{
    /// <summary>
    /// Full path of the data-transfers folder, taken from the DeviceRoot of CartridgeSetup.
    /// </summary>
    readonly string _root;

    /// <summary>Creates the journal below the owned Cartridge root.</summary>
    public CartridgeDataTransfers(string deviceRoot)
        => _root = Path.Combine(new CartridgeSetup(deviceRoot).DeviceRoot, "data-transfers");

    string DirectoryFor(string id)
    {
        // Format N accepts only 32 hex digits with no hyphens, and the lowercase check rejects
        // uppercase spellings, so each transfer has one directory name.
        if (!Guid.TryParseExact(id, "N", out _) || id != id.ToLowerInvariant())
            throw new ArgumentException("Ukendt overførsel.");
        return PlaythroughLibrary.SafeChild(_root, id);
    }

    string FileFor(string id) => Path.Combine(DirectoryFor(id), "intent.json");

    /// <summary>Reads a strict transfer record.</summary>
    public CartridgeDataTransfer Read(string id)
    {
        // The 65536 figure matches the one passed to every Durable write of this record.
        var value = PlayerDataFormat.Deserialize<CartridgeDataTransfer>(
            CartridgeSetup.Read(FileFor(id), 65536));
        Validate(value);
        // A record whose stored Id differs from its directory name is rejected even if it is
        // otherwise valid.
        if (value.Id != id) throw new InvalidDataException("Overførselsjournalen kræver gennemgang.");
        return value;
    }

    /// <summary>Lists a small, bounded set of recent transfer records.</summary>
    public IReadOnlyList<CartridgeDataTransfer> Recent()
    {
        if (!Directory.Exists(_root)) return [];
        using var root = new PlayerDataDirectoryLease(_root);
        // Sorts newest first by directory write time, breaks ties by ordinal name, and keeps 32
        // entries. Each entry goes through Read, so a directory name that is not a valid id, or a
        // record that fails validation, makes the whole call throw.
        return new DirectoryInfo(_root)
            .EnumerateDirectories()
            .OrderByDescending(static p => p.LastWriteTimeUtc)
            .ThenBy(static p => p.Name, StringComparer.Ordinal)
            .Take(32)
            .Select(p => Read(p.Name))
            .ToArray();
    }

    /// <summary>Creates a new idempotent transfer record.</summary>
    public CartridgeDataTransfer Plan(string id, string kind, string? source = null, string? destination = null,
        bool alphaIncludePlayers = false)
    {
        // A new record always starts at version 1, with zero files, bytes and missing entries.
        // Validate then requires an export to have a destination and no source, and an import to
        // have a source.
        var value = new CartridgeDataTransfer(1, id, kind, "planned", source, destination,
            0, 0, 0, false, alphaIncludePlayers);
        Validate(value);
        var directory = DirectoryFor(id);
        using var root = new PlayerDataDirectoryLease(_root, true);
        // Both a directory and a plain file at that path count as taken, so planning the same id
        // twice throws instead of overwriting.
        if (Directory.Exists(directory) || File.Exists(directory))
            throw new IOException("Overførslen findes allerede. Læs dens gemte status først.");
        CartridgeSetup.CreateOwnedDirectory(directory);
        CartridgeSetup.Durable(FileFor(id), value, false, 65536);
        return value;
    }

    /// <summary>Moves a planned transfer into its side-effecting phase.</summary>
    public CartridgeDataTransfer Begin(string id, bool resume = false)
    {
        using var root = new PlayerDataDirectoryLease(DirectoryFor(id));
        using var guard = new FileStream(Path.Combine(DirectoryFor(id), ".lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var value = Read(id);
        // With resume set, a planned, running or review record can restart. Without it, only
        // planned can. A complete record can never re-enter running.
        bool allowed = resume
            ? value.State is "running" or "review" or "planned"
            : value.State == "planned";
        if (!allowed)
            throw new InvalidOperationException("Vælg bevidst Genoptag for den afbrudte overførsel.");
        var running = value with { State = "running" };
        CartridgeSetup.Durable(FileFor(id), running, true, 65536);
        return running;
    }

    /// <summary>Stores the final outcome for the transfer journal.</summary>
    public CartridgeDataTransfer Finish(string id, bool success,
        CartridgeBackupManifest? manifest = null, string? destination = null)
    {
        using var root = new PlayerDataDirectoryLease(DirectoryFor(id));
        using var guard = new FileStream(Path.Combine(DirectoryFor(id), ".lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var value = Read(id);
        // Finish accepts only a record that Begin has moved to running.
        if (value.State != "running") throw new IOException("Overførslens fase er ændret.");
        // Without a manifest, the earlier counts are kept. A manifest listing files of 10, 20 and
        // 30 bytes gives Files 3 and Bytes 60.
        var finished = value with
        {
            State = success ? "complete" : "review", Destination = destination ?? value.Destination,
            Files = manifest?.Files.Length ?? value.Files,
            Bytes = manifest?.Files.Sum(static p => p.Bytes) ?? value.Bytes,
            Missing = manifest?.Missing.Length ?? value.Missing,
            CompleteCurrentData = manifest?.CompleteCurrentData ?? value.CompleteCurrentData
        };
        Validate(finished);
        CartridgeSetup.Durable(FileFor(id), finished, true, 65536);
        return finished;
    }

    static void Validate(CartridgeDataTransfer value)
    {
        // CompleteCurrentData is allowed only when Missing is 0, and both counts are capped at
        // 100000.
        bool invalid = value.FormatVersion != 1 || !Guid.TryParseExact(value.Id, "N", out _) ||
            value.Id != value.Id.ToLowerInvariant() ||
            value.Kind is not ("export" or "import") ||
            value.State is not ("planned" or "running" or "complete" or "review") ||
            value.Files is < 0 or > 100000 || value.Bytes < 0 ||
            value.Missing is < 0 or > 100000 || value.CompleteCurrentData && value.Missing != 0 ||
            value.Kind == "export" && (value.Source is not null || value.Destination is null) ||
            value.Kind == "import" && value.Source is null;
        if (invalid)
            throw new InvalidDataException("Overførselsjournalen kræver gennemgang.");
        foreach (string? folder in new string?[] { value.Source, value.Destination }
            .Where(static p => p is not null))
        {
            // The result of Normalize is discarded, so the call only applies whatever checks it
            // makes to the path.
            if (folder!.Length > 4096) throw new InvalidDataException("Mappestien er for lang.");
            CartridgeFolderValidation.Normalize(folder);
        }
    }
}
