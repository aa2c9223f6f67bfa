/*
 * Records describing one cartridge data transfer, tagged with a format version and source and
 * destination, plus file and byte counts for a copy in progress.
 */
namespace LorroVel;

public sealed record CartridgeDataTransfer(
    int FormatVersion,
    string Id,
    string Kind,
    string State,
    string Source,
    string Destination,
    int Files = 0,
    long Bytes = 0,
    int Missing = 0,
    bool CompleteCurrentData = false,
    bool AlphaIncludePlayers = false);

public sealed record BackupCopyProgress(
    int FilesCopied,
    int TotalFiles,
    long BytesCopied,
    long TotalBytes);
