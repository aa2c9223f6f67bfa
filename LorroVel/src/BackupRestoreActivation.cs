/*
 * Immutable record of five strings that names a backup-restore activation, its state, its player
 * root and its library.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace LorroVel;

public sealed record BackupRestoreActivation(
    string ImportId,
    string ActivationId,
    string State,
    string PlayerRoot,
    string LibraryId);
