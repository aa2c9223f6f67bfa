using System.Text.Json;

namespace QualeZo.Windows;

// A durable record of one dashboard action: which one ran, where it came from, and how it ended.
public interface ICommandHistory
{
    /// <summary>
    /// Entries are read asynchronously and returned as a read-only list.
    /// </summary>
    Task<IReadOnlyList<CommandHistoryEntry>> ListHistoryAsync(CancellationToken ct);
}
