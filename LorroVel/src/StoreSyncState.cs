/*
 * Records store sync progress; defaults start at page one, incomplete, with full import and detail
 * schema zero.
 */
namespace LorroVel;

using Microsoft.Data.Sqlite;

public sealed record StoreSyncState(int NextPage = 1, DateTimeOffset? Anchor = null, DateTimeOffset? CompletedUtc = null, bool Complete = false, DateTimeOffset? FullCompletedUtc = null, bool FullImport = true, int DetailSchema = 0);
