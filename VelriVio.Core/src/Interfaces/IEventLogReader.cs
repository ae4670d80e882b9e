using VelriVio.Core.Services;

namespace VelriVio.Core.Interfaces;

public interface IEventLogReader
{
    /// <summary>Warning and Error entries within the window, newest first, at most maxCount.</summary>
    Task<IReadOnlyList<EventLogEntry>> GetRecentAsync(int maxCount, TimeSpan window, CancellationToken ct);
}
