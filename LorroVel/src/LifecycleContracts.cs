/*
 * Declares three asynchronous contracts: one lists download jobs and suspends them, one resolves a
 * source string to a direct download file, and one restores a playthrough revision onto named
 * targets.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LorroVel;
public interface IDownloadLifecycle { IReadOnlyList<DownloadJob> Jobs(); Task SuspendAsync(CancellationToken ct); }
public interface IDirectDownloadClient { Task<DirectDownloadFile> ResolveAsync(string source, CancellationToken ct); }
public interface IPortableSaveArchive { Task RestorePortableAsync(PlaythroughRevision revision, IReadOnlyDictionary<string,string> targets, CancellationToken ct, bool previewOnly=false); }
