/*
 * Builds an in-memory ZIP of diagnostic text entries. Each entry comes from one builder method and
 * is written through Safe, which turns any builder exception into an error line inside that entry
 * so the rest of the bundle is still collected. CollectAsync runs the seven builders one after
 * another under a token that fires on caller cancellation or after TotalTimeout, then checks the
 * compressed size against MaxBundleBytes. Over the cap, RebuildWithoutEventLogAsync collects every
 * entry again from scratch, with a fixed placeholder in place of the event log. The builders share
 * only the injected providers and the JsonOpts settings.
 */
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using VelriVio.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace VelriVio.Core.Services;

/// <summary>
/// Collects a ZIP bundle of diagnostic data.
///
/// Content (one file per entry inside the ZIP):
///  - manifest.json          bundle metadata
///  - hardware.json          CPU/RAM/disks/mainboard
///  - os.json                OS version, locale, time zone, elevation
///  - network.json           interfaces, public IP (short timeout)
///  - agent-recent.log       last ~200 log lines (best effort)
///  - system-events.txt      last ~50 Warning+ events, 24h
///  - rustdesk-status.json   RustDesk service state
///
/// Total time bounded by TotalTimeout. Per-entry best-effort: one broken entry
/// must not abort the bundle.
/// </summary>
public sealed class DiagnosticBundleService
{
    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes, compared against the finished compressed archive rather
    /// than the raw entry text.
    /// </summary>
    public const int MaxBundleBytes = 5 * 1024 * 1024;
    /// <summary>
    /// Covers the whole first collection pass, including the public IP lookup and its own shorter
    /// 5-second limit.
    /// </summary>
    private static readonly TimeSpan TotalTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Shared by every JSON entry so all of them use camelCase property names and indented output.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
    };

    private readonly IPlatformInfoProvider _platform;
    private readonly IRustDeskMonitorService _rustDesk;
    private readonly IEventLogReader _eventLog;
    /// <summary>
    /// Used only by TryGetPublicIpAsync.
    /// </summary>
    private readonly HttpClient _http;
    private readonly ILogger<DiagnosticBundleService> _logger;

    public DiagnosticBundleService(
        IPlatformInfoProvider platform,
        IRustDeskMonitorService rustDesk,
        IEventLogReader eventLog,
        HttpClient http,
        ILogger<DiagnosticBundleService> logger)
    {
        _platform = platform;
        _rustDesk = rustDesk;
        _eventLog = eventLog;
        _http = http;
        _logger = logger;
    }

    public async Task<byte[]> CollectAsync(CancellationToken cancellationToken)
    {
        // The linked source fires when either the caller cancels or 30 seconds pass. Builders that
        // take ct then throw OperationCanceledException, which Safe catches like any other error,
        // so the remaining entries are still attempted.
        using var totalCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        totalCts.CancelAfter(TotalTimeout);
        var ct = totalCts.Token;

        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable after the archive is disposed. Disposal writes the ZIP central
        // directory, so ToArray must run after this block closes.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            // Entries are collected sequentially and appear in the archive in this order;
            // manifest, hardware and os ignore ct and are built even after the timeout.
            await Safe("manifest.json", BuildManifest, zip, ct);
            await Safe("hardware.json", BuildHardware, zip, ct);
            await Safe("os.json",       BuildOs, zip, ct);
            await Safe("network.json",  () => BuildNetworkAsync(ct), zip, ct);
            await Safe("agent-recent.log", () => BuildAgentLogAsync(ct), zip, ct);
            await Safe("system-events.txt", () => BuildEventLogAsync(ct), zip, ct);
            await Safe("rustdesk-status.json", () => BuildRustDeskStatusAsync(ct), zip, ct);
        }

        var bytes = ms.ToArray();
        // Only the compressed size counts. A bundle of 5,242,881 bytes triggers the rebuild, while
        // one of exactly 5,242,880 does not.
        if (bytes.Length > MaxBundleBytes)
        {
            _logger.LogWarning("Diagnostic bundle exceeded {Cap} bytes ({Actual}); truncating event log entry",
                MaxBundleBytes, bytes.Length);
            // Rebuild without the event log entry if we exceed the cap — keep the
            // cheaper signal (hardware/os/network/recent agent log are far more
            // diagnostic per byte than 50 Warning events).
            bytes = await RebuildWithoutEventLogAsync(cancellationToken);
        }

        // The rebuilt bundle is returned without a second size check.
        return bytes;
    }

    private string BuildManifest() => System.Text.Json.JsonSerializer.Serialize(new
    {
        bundleVersion = "1.0",
        createdAt = DateTimeOffset.UtcNow,
        agentVersion = GetVersion(),
        machineName = Environment.MachineName,
        osDescription = RuntimeInformation.OSDescription
    }, JsonOpts);

    private string BuildHardware()
    {
        // A null result yields a fixed JSON error object instead of serialized hardware data.
        var hw = _platform.GetHardwareInfo();
        return hw is null
            ? "{ \"error\": \"hardware-info-unavailable\" }"
            : System.Text.Json.JsonSerializer.Serialize(hw, JsonOpts);
    }

    private string BuildOs() => System.Text.Json.JsonSerializer.Serialize(new
    {
        osVersion = _platform.GetDetailedOsVersion(),
        architecture = RuntimeInformation.OSArchitecture.ToString(),
        culture = System.Globalization.CultureInfo.CurrentCulture.Name,
        timeZone = TimeZoneInfo.Local.Id,
        isElevated = IsElevated()
    }, JsonOpts);

    private async Task<string> BuildNetworkAsync(CancellationToken ct)
    {
        // Only interfaces reported as Up are listed. The ipv4 array holds every unicast address of
        // the interface, whatever its address family.
        var ifaces = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .Select(n => new
            {
                name = n.Name,
                description = n.Description,
                type = n.NetworkInterfaceType.ToString(),
                mac = n.GetPhysicalAddress().ToString(),
                ipv4 = n.GetIPProperties().UnicastAddresses
                    .Select(a => a.Address.ToString()).ToArray(),
                dns  = n.GetIPProperties().DnsAddresses
                    .Select(a => a.ToString()).ToArray(),
                gateway = n.GetIPProperties().GatewayAddresses
                    .Select(g => g.Address.ToString()).ToArray()
            })
            .ToList();

        var publicIp = await TryGetPublicIpAsync(ct);

        return System.Text.Json.JsonSerializer.Serialize(new
        {
            publicIp,
            interfaces = ifaces
        }, JsonOpts);
    }

    /// <summary>
    /// Both endpoints share one 5-second budget. Ordinary failures are logged and the next endpoint
    /// is tried, but cancellation is excluded from the inner catch. Once the budget or the outer
    /// token expires, the outer catch ends the loop and "unknown" is returned. For example, if the
    /// first request hangs for 5 seconds, the second is never attempted.
    /// </summary>
    private async Task<string> TryGetPublicIpAsync(CancellationToken ct)
    {
        try
        {
            using var ipCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            ipCts.CancelAfter(TimeSpan.FromSeconds(5));
            var urls = new[] { "https://api.ipify.org", "https://ifconfig.me/ip" };
            foreach (var url in urls)
            {
                try
                {
                    var resp = await _http.GetStringAsync(url, ipCts.Token).ConfigureAwait(false);
                    return resp.Trim();
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogDebug(ex, "Public IP fetch failed for {Url}", url);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Public IP fetch top-level error");
        }
        return "unknown";
    }

    /// <summary>
    /// Runs synchronously and returns a completed task; ct is not consulted.
    /// </summary>
    private Task<string> BuildAgentLogAsync(CancellationToken ct)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("# VelriVio recent log (best-effort)");
        sb.AppendLine($"# collected_at: {DateTimeOffset.UtcNow:O}");
        sb.AppendLine();

        if (OperatingSystem.IsMacOS())
        {
            const string logPath = "/tmp/velrivio.log";
            if (File.Exists(logPath))
            {
                try
                {
                    // The whole file is read before the last 200 lines are kept, and a read
                    // failure becomes a comment line inside the entry.
                    foreach (var line in File.ReadAllLines(logPath).TakeLast(200))
                        sb.AppendLine(line);
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"# read error: {ex.Message}");
                }
            }
            else
            {
                sb.AppendLine("# /tmp/velrivio.log not present (LaunchDaemon may redirect elsewhere)");
            }
        }
        else
        {
            sb.AppendLine("# On Windows the agent writes to the Application event log under source VelriVio.");
            sb.AppendLine("# Recent entries are captured separately in system-events.txt.");
        }

        return Task.FromResult(sb.ToString());
    }

    private async Task<string> BuildEventLogAsync(CancellationToken ct)
    {
        // Asks for at most 50 entries from the last 24 hours. An empty result becomes a single
        // explanatory line rather than an empty entry.
        var entries = await _eventLog.GetRecentAsync(50, TimeSpan.FromHours(24), ct);
        if (entries.Count == 0)
            return "# No Warning+ events in the last 24 hours.\n";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"# Last {entries.Count} Warning+ events (24h window), username paths scrubbed");
        sb.AppendLine();
        foreach (var e in entries)
            sb.AppendLine(e.ToScrubbedString());

        return sb.ToString();
    }

    /// <summary>
    /// The ID lookup and the running check are guarded separately, so a failure there leaves that
    /// field null in the JSON. The installed and executable-path calls are unguarded, so an
    /// exception from either turns the whole entry into Safe's error text.
    /// </summary>
    private async Task<string> BuildRustDeskStatusAsync(CancellationToken ct)
    {
        string? rustDeskId = null;
        bool? serviceRunning = null;
        try { rustDeskId = await _rustDesk.GetRustDeskIdAsync().ConfigureAwait(false); }
        catch (Exception ex) { _logger.LogDebug(ex, "GetRustDeskIdAsync failed"); }
        try { serviceRunning = _rustDesk.IsRustDeskServiceRunning(); }
        catch (Exception ex) { _logger.LogDebug(ex, "IsRustDeskServiceRunning failed"); }

        return System.Text.Json.JsonSerializer.Serialize(new
        {
            installed = _rustDesk.IsRustDeskInstalled(),
            serviceRunning,
            rustDeskId,
            executablePath = _rustDesk.GetRustDeskExecutablePath()
        }, JsonOpts);
    }

    /// <summary>
    /// The factory may return a string-producing task, which is awaited, or any other value, which
    /// is converted with ToString, with null becoming an empty entry. The ct parameter is not used
    /// here.
    /// </summary>
    private async Task Safe<T>(string entryName, Func<T> factory, ZipArchive zip, CancellationToken ct)
    {
        string content;
        try
        {
            var v = factory();
            content = v switch
            {
                Task<string> t => await t.ConfigureAwait(false),
                _ => v?.ToString() ?? ""
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Diagnostic entry {Name} failed", entryName);
            // The message is stored in the entry, so the bundle records which section failed and
            // why.
            content = $"# error collecting this entry: {ex.Message}\n";
        }

        try
        {
            // Write failures are only logged, so the archive may hold an empty or partial entry
            // under this name.
            var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
            await using var stream = entry.Open();
            // The writer is disposed before the stream, which flushes the text into the entry.
            await using var writer = new StreamWriter(stream);
            // Written without the token, so an entry collected before the total timeout still
            // holds its text, or the error text, after the timeout.
            await writer.WriteAsync(content.AsMemory(), CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write diagnostic entry {Name}", entryName);
        }
    }

    /// <summary>
    /// Repeats every collector, not just the event log, under the caller's token alone, without the
    /// 30-second bound.
    /// </summary>
    private async Task<byte[]> RebuildWithoutEventLogAsync(CancellationToken ct)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            await Safe("manifest.json", BuildManifest, zip, ct);
            await Safe("hardware.json", BuildHardware, zip, ct);
            await Safe("os.json",       BuildOs, zip, ct);
            await Safe("network.json",  () => BuildNetworkAsync(ct), zip, ct);
            await Safe("agent-recent.log", () => BuildAgentLogAsync(ct), zip, ct);
            await Safe("system-events.txt", () => Task.FromResult("# Event log omitted (bundle size cap exceeded)\n"),
                zip, ct);
            await Safe("rustdesk-status.json", () => BuildRustDeskStatusAsync(ct), zip, ct);
        }
        return ms.ToArray();
    }

    private static bool IsElevated()
    {
        try
        {
            // On Windows, elevation means membership in the built-in Administrators role; any
            // exception in either branch yields false.
            if (OperatingSystem.IsWindows())
            {
                using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                var principal = new System.Security.Principal.WindowsPrincipal(identity);
                return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            // On POSIX, root is effectively the equivalent; the agent itself runs as root via LaunchDaemon.
            return Environment.UserName == "root";
        }
        catch { return false; }
    }

    private static string GetVersion()
    {
        var v = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version
                ?? typeof(DiagnosticBundleService).Assembly.GetName().Version;
        return v is null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
    }
}
