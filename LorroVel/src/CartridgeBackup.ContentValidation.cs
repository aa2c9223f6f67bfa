using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
#pragma warning disable
namespace LorroVel;

public sealed partial class CartridgeBackup
{
        private static readonly JsonSerializerOptions LegacyJson =
            new() { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 16 };
        private sealed record Intent(int FormatVersion, string BackupId, string LibraryId, string State,
            string? ManifestHash = null, string? Destination = null, string? DestinationIdentity = null);

        private static void ValidatePortableContent(string root, CartridgeBackupManifest manifest)
        {
            var present = manifest.Files.ToDictionary(file => file.Path, StringComparer.Ordinal);
            var expected = new HashSet<string>(StringComparer.Ordinal);
            var missing = manifest.Missing.Select(entry => (entry.RelativePath, entry.Kind)).ToHashSet();
            var claimed = new HashSet<string>(StringComparer.Ordinal);
            void Claim(string path, string type, CurrentSaveFile file)
            {
                // The same path claimed twice throws here. A path the manifest lists as missing
                // under this kind must be absent from the files; any other path must not already
                // be expected and must match a manifest file entry's hash and size. Absolute, backslashed,
                // empty-segment, dot, colon and "corrupt" segments are rejected before any lookup.
                if (type.Length > 128 || path.Length is <= 0 or > 4096 || path.StartsWith('/') || path.StartsWith('\\') || path.Contains("//") || path.Contains('\\') || path.Split('/').Any(part => part is "" or "." or ".." or "corrupt" || part.IndexOf(':') >= 0) || !claimed.Add(path)) throw new InvalidDataException("Backupindholdet er ugyldigt.");
                PlayerDataFormat.RelativePath(path);
                if (missing.Contains((path, type)) ? present.ContainsKey(path) : !expected.Add(path) || !present.TryGetValue(path, out var expectedFile) || expectedFile.Bytes != file.Bytes || !expectedFile.Sha256.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Backupindholdet er ugyldigt.");
            }

            // Only files placed as player documents are parsed; control files under .cartridge and
            // the save files below a playthrough are not documents. Each document read is capped at 1 MiB.
            var playerDocuments = manifest.Files.Where(file => PlayerDocument(file.Path) && !file.Path.EndsWith("/.cartridge/control.json", StringComparison.Ordinal))
                .Select(file => PlayerDataFormat.Parse(file.Path["Spillerdata/".Length..], ReadHeld(Child(root, file.Path), PlayerDataFormat.MaximumDocumentBytes))).ToArray();
            // Duplicate (Kind, Id) pairs or more than 25000 player documents leave library null,
            // so both cases fail with the same error as a missing or foreign library document.
            var library = playerDocuments.Length > PlayerDataFormat.MaximumDocuments || playerDocuments.Select(document => (document.Kind, document.Id)).Distinct().Count() != playerDocuments.Length
                ? null : playerDocuments.SingleOrDefault(document => document.Kind == "library");
            if (library is null || PlayerDataFormat.Deserialize<PlayerLibraryDocument>(library.Json).LibraryId != manifest.LibraryId) throw new InvalidDataException("Backupfilerne har ukendte eller gentagne spilleridentiteter.");
            foreach (var document in playerDocuments)
            {
                expected.Add("Spillerdata/" + document.RelativePath);
                if (document.Kind != "playthrough") continue;
                foreach (var progress in PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(document.Json).Progress)
                    foreach (var file in progress.Files)
                        Claim("Spillerdata/" + document.RelativePath[..document.RelativePath.LastIndexOf('/')] + "/" + progress.SavePath + "/" + file.Path, "remote_save", file);
            }
            const string tombstonePath = "Spillerdata/.cartridge/tombstones.json";
            expected.Add(tombstonePath);
            var tombstones = PlayerDataFormat.Deserialize<PlayerTombstonesDocument>(ReadHeld(Child(root, tombstonePath), PlayerDataFormat.MaximumDocumentBytes));
            if (tombstones.FormatVersion != PlayerDataFormat.Version || tombstones.LibraryId != manifest.LibraryId || tombstones.Entries is null || tombstones.Entries.Length > PlayerDataFormat.MaximumDocuments) throw new InvalidDataException("Backuppens sletningsmarkeringer kræver gennemgang.");
            // Only the listed tombstone kinds are accepted, and a (Kind, Id) pair may appear once.
            if (tombstones.Entries.Any(entry => entry.Kind != "settings" && entry.Kind != "profile" && entry.Kind != "profile-deletion" && entry.Kind != "profile-deletion-origin" && entry.Kind != "group" && entry.Kind != "group-deletion" && entry.Kind != "playthrough" && entry.Kind != "playthrough-deletion" && entry.Kind != "franchise-view") || tombstones.Entries.Select(entry => (entry.Kind, entry.Id)).Distinct().Count() != tombstones.Entries.Length) throw new InvalidDataException("Backuppens sletningsmarkeringer er ukendte eller gentagne.");
            foreach (var value in tombstones.Entries) { PlayerDataFormat.Identifier(value.Id, 128); PlayerDataFormat.Identifier(value.OperationId, 128); }
            var deleted = tombstones.Entries.Select(entry => (entry.Kind, entry.Id)).ToHashSet();
            var owners = playerDocuments.Where(document => document.Kind is "profile" or "group").ToDictionary(document => document.Id, StringComparer.Ordinal);
            // Every player id in the library index needs a profile or group document, or a
            // tombstone of either kind.
            if (PlayerDataFormat.Deserialize<PlayerLibraryDocument>(library.Json).PlayerIds
                .Any(id => !owners.ContainsKey(id) && !deleted.Contains(("profile", id)) && !deleted.Contains(("group", id)))) throw new InvalidDataException("Backup kræver en profil, som endnu kun findes i det gamle indeks. Afstem kilden først.");
            // Group members may only be covered by a profile tombstone, not a group tombstone.
            foreach (var document in playerDocuments)
                if (document.Kind == "group" && PlayerDataFormat.Deserialize<PlayerGroupDocument>(document.Json).PlayerIds.Any(id => !owners.ContainsKey(id) && !deleted.Contains(("profile", id))))
                    throw new InvalidDataException("En spillergruppe mangler en nødvendig profilfil.");
            foreach (var document in playerDocuments.Where(document => document.Kind is "settings" or "playthrough"))
            {
                var ownerId = document.Kind == "settings"
                    ? PlayerDataFormat.Deserialize<PlayerSettingsDocument>(document.Json).OwnerId
                    : PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(document.Json).OwnerId;
                if (owners.TryGetValue(ownerId, out var owner))
                {
                    // A settings or playthrough document must sit under its owner's directory; the
                    // trailing slash keeps "a/b" from matching "a/bc".
                    if (!document.RelativePath.StartsWith(owner.RelativePath[..owner.RelativePath.LastIndexOf('/')] + "/", StringComparison.Ordinal))
                        throw new InvalidDataException("En spillerfils ejer og placering er uenige.");
                }
                else if (!deleted.Contains(("profile", ownerId)) && !deleted.Contains(("group", ownerId)))
                    throw new InvalidDataException("Backup mangler en nødvendig ejerfil. Den gamle kilde er bevaret.");
            }

            var locals = new List<(PendingCurrentSave Intent, string PlaythroughId)>();
            foreach (var head in manifest.LocalSaves)
            {
                var directory = "Lokale fremskridt/" + head.OperationId;
                expected.Add(directory + "/intent.json");
                var backedUpIntent = PlayerDataFormat.Deserialize<PendingCurrentSave>(ReadHeld(Child(root, directory + "/intent.json"), 2 * 1024 * 1024));
                PlayerSaveOutbox.Validate(backedUpIntent);
                // Journal-only entries must be acknowledged or superseded, and a head must not be
                // capturing or superseded. The intent must also name this operation, library and
                // playthrough.
                if (backedUpIntent.OperationId != head.OperationId || backedUpIntent.LibraryId != manifest.LibraryId || PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(backedUpIntent.Payload).Id != head.PlaythroughId || (head.JournalOnly && backedUpIntent.State is not ("acknowledged" or "superseded")) || (head.IsHead && backedUpIntent.State is "capturing" or "superseded")) throw new InvalidDataException("Backuppens lokale fremskridt tilhører andre spillerdata.");
                locals.Add((backedUpIntent, head.PlaythroughId));
                // Journal-only entries keep only intent.json; their save files are not claimed and
                // so must not appear in the manifest.
                if (head.JournalOnly) continue;
                foreach (var file in backedUpIntent.Files) Claim(directory + "/Saves/" + file.Path, "local_save", file);
            }
            // Chains are checked only after every local intent is collected, because a link may
            // point to an operation listed later.
            ValidateLocalRelations(locals.ToArray());
            // Any player or journal file not claimed or registered above, apart from manifest.json and
            // validation.json, rejects the backup. Bibliotek and Assets are checked by ValidateMetadataContent.
            if (manifest.Files.Any(file => file.Path.Split('/')[0] is "Spillerdata" or "Lokale fremskridt" && file.Path is not ("manifest.json" or "validation.json") && !expected.Contains(file.Path))) throw new InvalidDataException("Backupfilerne indeholder ukendte spiller- eller journalfiler.");
            ValidateMetadataContent(root, manifest);
        }

        private static void ValidateMetadataContent(string root, CartridgeBackupManifest manifest) =>
            ValidateRestoration(manifest, ReadRestorationMetadata(root, manifest));

        /// <summary>
        /// Each intent's chain is followed through PreviousLocalOperationId until it ends or
        /// reaches an operation already verified, so every operation is walked at most once across
        /// all chains. A link must resolve to an intent in the same library and playthrough; a
        /// repeat within one chain is a cycle.
        /// </summary>
        private static void ValidateLocalRelations((PendingCurrentSave Intent, string PlaythroughId)[] values)
        {
            // ToDictionary throws on a repeated OperationId, so duplicate intents fail before any
            // walk.
            var byOperation = values.ToDictionary(value => value.Intent.OperationId, StringComparer.Ordinal);
            var verified = new HashSet<string>(StringComparer.Ordinal);
            foreach (var value in values)
            {
                var chain = new HashSet<string>(StringComparer.Ordinal);
                // Stopping at a verified id bounds the total walk to the number of intents.
                for (var current = value; !verified.Contains(current.Intent.OperationId);)
                {
                    if (!chain.Add(current.Intent.OperationId)) throw new InvalidDataException("Savejournalen har en cirkulær relation.");
                    var previousId = current.Intent.PreviousLocalOperationId;
                    if (previousId is null) break;
                    if (!byOperation.TryGetValue(previousId, out var previous) || previous.Intent.LibraryId != value.Intent.LibraryId || previous.PlaythroughId != value.PlaythroughId)
                        throw new InvalidDataException("Savejournalen mangler en nødvendig relation. Ingen fremskridt er valgt automatisk.");
                    current = previous;
                }
                // Every id on a completed chain is marked verified, so later chains through it
                // stop there.
                verified.UnionWith(chain);
            }
        }
        private sealed record LocalSave(PendingCurrentSave Intent, string PlaythroughId, bool IsHead, bool JournalOnly = false);

        private sealed record AlphaFork(int FormatVersion, string ImportId, string LibraryId, string ManifestHash, bool IncludePlayers);

        /// <summary>
        /// An absent column or a JSON null in a nullable column yields the empty string. Otherwise
        /// the value must be a string.
        /// </summary>
        private static string Value(JsonElement[] row, string name, string[] columns, bool nullable = false)
        {
            var index = Array.IndexOf(columns, name);
            if (index < 0 || (row[index].ValueKind == JsonValueKind.Null && nullable)) { if (nullable) return ""; throw InvalidRestore(); }
            if (row[index].ValueKind != JsonValueKind.String) throw InvalidRestore();
            return row[index].GetString()!;
        }

        private static long Integer(JsonElement[] row, string name, string[] columns)
        {
            var index = Array.IndexOf(columns, name);
            // The value must be a JSON number that fits in a long; fractions and overflow are
            // rejected.
            if (index < 0 || row[index].ValueKind != JsonValueKind.Number || !row[index].TryGetInt64(out var value)) throw InvalidRestore();
            return value;
        }

        private static readonly TableSpec[] CatalogTables =
        [
            new("games", "id,name,provider,provider_id,last_played_utc,save_status,owned,ownership_source,ownership_checked_utc"),
            new("profile_history", "profile_id,game_id,last_played_utc"),
            new("game_aliases", "alias_id,game_id"),
            new("game_titles", "game_id,user_title,source_title,sort_name")
        ];
        private static readonly TableSpec[] StoreTables =
        [
            new("posts", "id,title,data", "post"),
            new("sources", "id,data", "source"),
            new("state", "id,data", "state",
                "id='hypervisor-urls' OR id LIKE 'game-release-%' OR id LIKE 'library-version-%' OR id LIKE 'ranking-%'")
        ];
        private static readonly TableSpec[] InformationTables =
        [
            new("games", "id,data", "information"),
            new("references_map", "provider,external_id,game_id"),
            new("post_map", "post_id,game_id,checked"),
            new("contributions", "game_id,provider,data", "contribution")
        ];
        private static readonly TableSpec[] LibraryTables =
        [
            new("items", "id,scope,key,data", "library"),
            new("artwork", "scope,game_key,key,kind,hash")
        ];
}
