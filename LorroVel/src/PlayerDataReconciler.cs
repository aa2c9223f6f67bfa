/*
 * Keeps player data reconciled by running passes one at a time, triggered by file changes under
 * the data root, a periodic timer, and explicit Request calls. RunAsync drives two loops together:
 * ProcessAsync drains the pending channel and runs a sync-then-check or a plain Reconcile, while
 * TickAsync queues a request on each timer tick. After each pass, Settled gets the result and the
 * file watcher is created or torn down to match.
 */
using System.IO;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;

namespace LorroVel;

/// Event-driven reconciliation: a watcher on the data root, the periodic backstop, and UI
/// requests all collapse into one bounded pending queue. A single slot with
/// DropWrite coalesces a burst to one rescan; signals arriving mid-pass leave an
/// item for the loop to pick up after.
public sealed class PlayerDataReconciler
{
	readonly PlayerDataFiles _files;
	readonly TimeSpan? _interval;
	readonly PlayerDataSync? _sync;
	readonly Channel<bool> _pending;

	internal Action<bool>? Settled { get; set; }

	public PlayerDataReconciler(PlayerDataFiles files, TimeSpan? interval = null, PlayerDataSync? sync = null)
	{
		_files = files;
		_interval = interval;
		_sync = sync;
		_pending = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
		{
			SingleReader = true,
			SingleWriter = false,
			FullMode = BoundedChannelFullMode.DropWrite,
		});
	}

	/// <summary>
	/// When the single slot is already full the write is dropped, so several requests arriving
	/// during one pass produce only one further pass.
	/// </summary>
	public void Request() => _pending.Writer.TryWrite(true);

	public async Task RunAsync(CancellationToken ct)
	{
		// A null interval defaults to 15 seconds; zero or negative is rejected.
		var interval = _interval ?? TimeSpan.FromSeconds(15);
		if (interval <= TimeSpan.Zero)
			throw new ArgumentOutOfRangeException(nameof(interval));

		using var timer = new PeriodicTimer(interval);
		FileSystemWatcher? watcher = null;
		// Queues the first pass so reconciliation starts at once instead of waiting one full
		// interval.
		Request();

		async Task ProcessAsync()
		{
			await foreach (var _ in _pending.Reader.ReadAllAsync(ct).ConfigureAwait(false))
			{
				var ok = await Task.Run(async () =>
				{
					try
					{
						if (_sync == null) return _files.Reconcile();
						await _sync.SyncAsync(ct).ConfigureAwait(false);
						// With a sync configured, a pass counts as successful only if the index
						// reports status "ready" afterwards.
						return _files.Index.State().Status == "ready";
					}
					catch (Exception ex) when (ex is SqliteException or IOException
						or InvalidDataException or UnauthorizedAccessException or InvalidOperationException
						or ArgumentException or JsonException
						or System.ComponentModel.Win32Exception)
					{
						// Only the listed exception types become a failed pass; any other
						// exception ends ProcessAsync.
						return false;
					}
				}, ct).ConfigureAwait(false);
				Settled?.Invoke(ok);
				// A failed pass drops the watcher, so the next successful pass creates a fresh one
				// on the root.
				if (!ok)
				{
					watcher?.Dispose();
					watcher = null;
				}
				else if (watcher == null)
				{
					try
					{
						watcher = new FileSystemWatcher(_files.Root)
						{
							IncludeSubdirectories = true,
							NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
								| NotifyFilters.Size | NotifyFilters.LastWrite,
						};
						void OnFsEvent(object sender, FileSystemEventArgs value)
						{
							var personal = Path.Combine(_files.Root, ".cartridge") + Path.DirectorySeparatorChar;
							// Changes under Root/.cartridge/ (matched case-insensitively) never
							// queue a pass.
							if (!value.FullPath.StartsWith(personal, StringComparison.OrdinalIgnoreCase))
								Request();
						}
						watcher.Changed += OnFsEvent;
						watcher.Created += OnFsEvent;
						watcher.Deleted += OnFsEvent;
						watcher.Renamed += OnFsEvent;
						watcher.Error += (_, _) => Request();
						watcher.EnableRaisingEvents = true;
					}
					catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
					{
						// Watching is an optimization — failure leaves the backstop.
						watcher?.Dispose();
						watcher = null;
					}
				}
			}
		}

		async Task TickAsync()
		{
			while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
				Request();
		}

		try
		{
			var process = ProcessAsync();
			var tick = TickAsync();
			// If the processing loop ends first, awaiting it directly rethrows its exception
			// rather than waiting on the timer.
			if (await Task.WhenAny(process, tick) == process)
				await process;
			await Task.WhenAll(process, tick);
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
		finally
		{
			watcher?.Dispose();
		}
	}
}
