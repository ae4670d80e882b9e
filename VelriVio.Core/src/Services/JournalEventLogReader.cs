/*
 * Reads recent journal entries of warning priority or worse by running journalctl with JSON
 * output, newest first, one object per line. Each line becomes an EventLogEntry. The time comes
 * from the microsecond realtime stamp, the source from SYSLOG_IDENTIFIER, then _COMM, then
 * "journal", and the level is Error for priority 3 or lower.
 */
using System.Text.Json;
using VelriVio.Core.Interfaces;

namespace VelriVio.Core.Services;

/// <summary>Warning and Error entries from the systemd journal (<c>journalctl -p warning -o json</c>).</summary>
public sealed class JournalEventLogReader : IEventLogReader
{
    public async Task<IReadOnlyList<EventLogEntry>> GetRecentAsync(int maxCount, TimeSpan window, CancellationToken ct)
    {
        // journalctl takes "@" followed by Unix seconds as an absolute --since time.
        var since = DateTimeOffset.UtcNow.Subtract(window).ToUnixTimeSeconds();
        var (_, stdout) = await ProcessRunner.RunAsync("journalctl",
            ["-p", "warning", "--since", "@" + since, "-o", "json", "-r", "-n", maxCount.ToString(), "--no-pager"],
            TimeSpan.FromSeconds(20), ct).ConfigureAwait(false);

        var entries = new List<EventLogEntry>();
        // Each non-empty line is parsed alone; a line that is not JSON throws out of the method.
        foreach (var line in stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            using var doc = JsonDocument.Parse(line);
            var e = doc.RootElement;
            // A missing timestamp gives 0, which becomes the Unix epoch.
            var micros = long.Parse(Text(e, "__REALTIME_TIMESTAMP") ?? "0");
            // PRIORITY "2" gives Error and "4" gives Warning; a missing or non-numeric priority
            // also gives Warning.
            var level = int.TryParse(Text(e, "PRIORITY"), out var p) && p <= 3 ? "Error" : "Warning";
            // Dividing by 1000 turns microseconds into milliseconds and drops the sub-millisecond
            // part.
            entries.Add(new EventLogEntry(DateTimeOffset.FromUnixTimeMilliseconds(micros / 1000),
                Text(e, "SYSLOG_IDENTIFIER") ?? Text(e, "_COMM") ?? "journal", level, Text(e, "MESSAGE") ?? ""));
        }
        return entries;
    }

    /// <summary>A journal field is a string, or an array of bytes when it is not valid UTF-8.</summary>
    private static string? Text(JsonElement e, string name) =>
        !e.TryGetProperty(name, out var v) ? null
        : v.ValueKind == JsonValueKind.Array ? System.Text.Encoding.UTF8.GetString(v.EnumerateArray().Select(b => (byte)b.GetInt32()).ToArray())
        : v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString();
}
