using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace LorroVel;

public sealed partial class CartridgeBackup
{
    private sealed partial record Intent
    {
        /// <summary>
        /// Equality compares the runtime record type first, then all seven stored fields, so two
        /// intents match only when every field agrees and neither is a derived record type.
        /// </summary>
        public bool Equals(Intent? other) =>
            ReferenceEquals(this, other) || other is not null && EqualityContract == other.EqualityContract && EqualityComparer<int>.Default.Equals(bwg, other.bwg) && EqualityComparer<string>.Default.Equals(bwh, other.bwh) && EqualityComparer<string>.Default.Equals(bwi, other.bwi) && EqualityComparer<string>.Default.Equals(bwj, other.bwj) && EqualityComparer<string>.Default.Equals(bwk, other.bwk) && EqualityComparer<string>.Default.Equals(bwl, other.bwl) && EqualityComparer<string>.Default.Equals(bwm, other.bwm);

        /// <summary>
        /// Copy constructor used by with-expressions; each stored field is copied one by one, so a
        /// field added later must also be added here and in Equals.
        /// </summary>
        private Intent(Intent original)
        {
            bwg = original.bwg;
            bwh = original.bwh;
            bwi = original.bwi;
            bwj = original.bwj;
            bwk = original.bwk;
            bwl = original.bwl;
            bwm = original.bwm;
        }

        /// <summary>
        /// Output order is fixed: FormatVersion, BackupId, LibraryId, State, ManifestHash,
        /// Destination, DestinationIdentity; positional deconstruction depends on it.
        /// </summary>
        public void Deconstruct(out int FormatVersion, out string BackupId, out string LibraryId, out string State, out string ManifestHash, out string Destination, out string DestinationIdentity)
        {
            FormatVersion = this.FormatVersion;
            BackupId = this.BackupId;
            LibraryId = this.LibraryId;
            State = this.State;
            ManifestHash = this.ManifestHash;
            Destination = this.Destination;
            DestinationIdentity = this.DestinationIdentity;
        }
    }

    private sealed record TableSpec(string Name, string Columns, string? JsonType = null, string? Filter = null);

    /// <summary>
    /// VideoId and Videos may both be null when no trailer is chosen.
    /// </summary>
    private sealed record TrailerChoice(string GameId, string? VideoId = null, GameVideo[]? Videos = null);

    private sealed record MusicBookmark(string GameId, string TrackPath, double Position, double Duration);

    private sealed record PrepareRestoreIntent(
        int FormatVersion,
        string ImportId,
        string BackupId,
        string LibraryId,
        string ManifestHash,
        string State,
        int PendingOperations,
        int LocalHeads,
        BackupMissing[] Missing,
        string? InventoryHash = null);

    /// <summary>
    /// A restored runtime defaults to unpaired sharing and an isolated review purpose unless a
    /// caller passes other values.
    /// </summary>
    private sealed record RestoredRuntimeOwner(
        int FormatVersion,
        string ImportId,
        string BackupId,
        string LibraryId,
        string SharingActivation = "unpaired",
        string Purpose = "isolated_restore_review");

    private sealed partial record Owner(int FormatVersion, string OperationId, string BackupId, string ManifestHash);
}
