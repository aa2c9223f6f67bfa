/*
 * These records carry packaging state: the active registry revision, the chosen combination with
 * its catalog hash, and a quiescence snapshot of stopped writers, data schema and hash,
 * observation time, and per-job checkpoints.
 */
using System.Security.Cryptography;

namespace LorroVel.Packaging;

public sealed record PackageActiveRegistry(int FormatVersion,long Revision,string OperationId,
    string SelectionSha256,int DataSchema);
public sealed record PackageSelection(int FormatVersion,string CombinationId,string CatalogSha256);
public sealed record PackageJobCheckpoint(string Kind,string Id,string State,bool ManuallyPaused,
    string ContentSha256);
public sealed record PackageQuiescence(bool WritersStopped,int DataSchema,string DataSha256,
    DateTimeOffset ObservedUtc,IReadOnlyList<PackageJobCheckpoint> Jobs);
