using System.Diagnostics;
using System.Runtime.Versioning;
using VelriVio.Core.Interfaces;
using EventLogEntry = VelriVio.Core.Services.EventLogEntry;

namespace VelriVio.Windows.Services;

/// <summary>
/// Warning and Error entries of the System and Application event logs within the window, newest
/// first.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsEventLogReader : IEventLogReader
{
    private static readonly string[] LogNames = ["System", "Application"];

    public Task<IReadOnlyList<EventLogEntry>> GetRecentAsync(int maxCount, TimeSpan window, CancellationToken ct) =>
        Task.Run<IReadOnlyList<EventLogEntry>>(() =>
        {
            var since = DateTime.Now - window;
            var found = new List<EventLogEntry>();
            foreach (var name in LogNames)
            {
                using var log = new EventLog(name);
                var entries = log.Entries;
                var taken = 0;
                // Entries run oldest first, so the walk goes backwards and stops at the window's start.
                for (var i = entries.Count - 1; i >= 0 && taken < maxCount; i--)
                {
                    ct.ThrowIfCancellationRequested();
                    var entry = entries[i];
                    if (entry.TimeGenerated < since) break;
                    if (entry.EntryType is not (System.Diagnostics.EventLogEntryType.Warning or System.Diagnostics.EventLogEntryType.Error)) continue;
                    found.Add(new EventLogEntry(entry.TimeGenerated, $"{name}/{entry.Source}",
                        entry.EntryType.ToString(), entry.Message));
                    taken++;
                }
            }
            return found.OrderByDescending(e => e.Time).Take(maxCount).ToList();
        }, ct);
}
