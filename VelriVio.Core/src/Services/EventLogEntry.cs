using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using VelriVio.Core.Interfaces;

namespace VelriVio.Core.Services;

/// <summary>
/// Single dated snapshot of an event log entry, rendered as one line by
/// <see cref="ToScrubbedString"/>.
/// </summary>
public sealed record EventLogEntry(
    DateTimeOffset Time,
    string Source,
    string Level,
    string Message)
{
    /// <summary>
    /// Format kept compact so it lands cleanly inside a single JSON log
    /// payload field without further escaping.
    /// </summary>
    public string ToScrubbedString()
    {
        // Time keeps its own offset instead of being converted to local time. Level is
        // left-aligned and padded to 8 characters.
        var line = $"[{Time:yyyy-MM-dd HH:mm:ss}] {Level,-8} {Source}: {Message}";

        // PII scrub: Windows user directory, macOS user directory, UNC share paths.
        line = WindowsUserPath.Replace(line, @"C:\Users\<USER>\");
        line = MacUserPath.Replace(line, "/Users/<USER>/");
        line = UncPath.Replace(line, @"\\<MACHINE>\");
        return line;
    }

    /// <summary>
    /// Matches any letter case. The name segment stops at a backslash, quote or whitespace.
    /// </summary>
    private static readonly Regex WindowsUserPath = new(
        @"C:\\Users\\[^\\""\s]+\\",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Case-sensitive, unlike the Windows pattern.
    /// </summary>
    private static readonly Regex MacUserPath = new(
        @"/Users/[^/""\s]+/",
        RegexOptions.Compiled);

    /// <summary>
    /// Only the server name is replaced: \\srv\share\f becomes \\&lt;MACHINE&gt;\share\f.
    /// </summary>
    private static readonly Regex UncPath = new(
        @"\\\\[^\\""\s]+\\",
        RegexOptions.Compiled);
}
