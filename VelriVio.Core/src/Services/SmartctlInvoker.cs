/*
 * Finds a working smartctl executable once and reuses it to scan drives, read SMART health
 * snapshots, and start, poll or abort self-tests. The methods that launch smartctl first go
 * through ResolvePath, which probes candidate locations with --version and caches the outcome;
 * when nothing is found they return an empty, null or failure result. Commands run as child
 * processes through RunRawAsync or RunWithExitAsync, which pass arguments one by one, read stdout,
 * and kill the child on timeout or cancellation. The static parsers turn the JSON output into
 * SmartSnapshot or SelfTestProgress, and ScanDevicesAsync supplies the device/type pairs the other
 * calls take.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using VelriVio.Core.Models;

namespace VelriVio.Core.Services;

/// <summary>
/// Locates and runs <c>smartctl</c> to obtain disk SMART health data.
/// Returns false from <see cref="SmartctlAvailable"/> if the binary cannot be found.
/// </summary>
public class SmartctlInvoker
{
    /// <summary>
    /// Used only to report where smartctl was found, or that it wasn't, and to log JSON parse
    /// failures at debug level.
    /// </summary>
    private readonly ILogger _logger;
    /// <summary>
    /// Caller-supplied executable location; when null or empty, ResolvePath uses
    /// SmartctlPaths.BundledSmartctlPath as its first candidate instead.
    /// </summary>
    private readonly string? _bundledPath;
    /// <summary>
    /// Holds the winning candidate exactly as probed, which may be a bare name looked up through
    /// PATH, and stays null when no candidate worked.
    /// </summary>
    private string? _resolvedPath;
    /// <summary>
    /// Set before probing begins, so a failed search is remembered too and later calls return null
    /// without probing again.
    /// </summary>
    private bool _resolveAttempted;

    /// <summary>
    /// Reading this property can trigger the first, blocking probe of the candidates, each allowed
    /// up to 2 s.
    /// </summary>
    public bool SmartctlAvailable => !string.IsNullOrEmpty(ResolvePath());

    public SmartctlInvoker(ILogger logger, string? bundledPath = null)
    {
        _logger = logger;
        _bundledPath = bundledPath;
    }

    /// <summary>
    /// Returns a list of physical drives detected by smartctl --scan.
    /// Each entry is (device, deviceType) for use in subsequent -d TYPE queries.
    /// </summary>
    public async Task<List<(string Device, string Type)>> ScanDevicesAsync(CancellationToken ct)
    {
        var path = ResolvePath();
        if (string.IsNullOrEmpty(path)) return new();

        // Output is parsed line by line; if smartctl could not be started or timed out, the text
        // is empty and the list comes back empty.
        var raw = await RunRawAsync(path, ["--scan-open"], TimeSpan.FromSeconds(15), ct);
        var result = new List<(string, string)>();

        foreach (var line in raw.Split('\n'))
        {
            var trimmed = line.Trim();
            if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith('#')) continue;
            // Format: "/dev/sda -d sat"
            var parts = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            var device = parts[0];
            var dtype = "auto";
            // The loop stops one short of the end so parts[i + 1] always exists: "/dev/nvme0 -d
            // nvme" gives ("/dev/nvme0", "nvme"), while "/dev/sdb" alone or a trailing "-d" with
            // no value leaves "auto".
            for (int i = 1; i < parts.Length - 1; i++)
            {
                if (parts[i] == "-d") { dtype = parts[i + 1]; break; }
            }
            // Duplicates are not removed; each non-comment line yields one entry.
            result.Add((device, dtype));
        }

        return result;
    }

    /// <summary>
    /// Runs smartctl -j -A -H -i on a specific device and parses the JSON output.
    /// </summary>
    public async Task<SmartSnapshot?> ReadSnapshotAsync(
        string device, string type, CancellationToken ct)
    {
        var path = ResolvePath();
        if (string.IsNullOrEmpty(path)) return null;

        // The type is always passed with -d here, "auto" included, unlike the self-test methods,
        // which drop -d for "auto" through DeviceTypeFlag.
        var args = new[] { "-j", "-A", "-H", "-i", "-d", type, device };
        var raw = await RunRawAsync(path, args, TimeSpan.FromSeconds(30), ct);
        // Empty output, from a process that could not start or wrote nothing before the 30 s
        // timeout, yields null rather than a parse error.
        if (string.IsNullOrWhiteSpace(raw)) return null;

        // Any exception from JSON parsing or from ParseSnapshot's conversions is logged at debug
        // level and becomes null, so callers see a single "no data" result.
        try
        {
            var root = JObject.Parse(raw);
            return ParseSnapshot(device, type, root);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to parse smartctl JSON for {Device}", device);
            return null;
        }
    }

    // ── Parsing ───────────────────────────────────────────────────────────────

    public static SmartSnapshot ParseSnapshot(string device, string type, JObject json)
    {
        // SMART overall health
        var smartStatus = "unknown";
        // smart_status.passed true gives "passed", false gives "failure_predicted", and missing
        // gives "unknown"; only "passed" can later be lowered to "warning".
        var healthPassed = (json["smart_status"] as JObject)?["passed"]?.Value<bool?>();
        if (healthPassed == true) smartStatus = "passed";
        else if (healthPassed == false) smartStatus = "failure_predicted";

        // Temperature
        int? temp = json["temperature"]?["current"]?.Value<int?>();

        // Power on hours
        int? poh = json["power_on_time"]?["hours"]?.Value<int?>();

        // Capacity
        long? capacityBytes = json["user_capacity"]?["bytes"]?.Value<long?>();

        // Model / serial
        var model = json["model_name"]?.ToString();
        var serial = json["serial_number"]?.ToString();
        var protocol = json["device"]?["protocol"]?.ToString();

        // ATA SMART attributes (5 = reallocated, 197 = pending, 198 = uncorrectable)
        int? reallocated = null, pending = null, uncorrectable = null;
        // Only attributes with id 5, 197 or 198 are read; if an id appears more than once, the
        // last entry wins.
        if (json["ata_smart_attributes"]?["table"] is JArray attrs)
        {
            foreach (var attr in attrs)
            {
                var id   = attr["id"]?.Value<int?>();
                if (!(id is 5 or 197 or 198)) continue;

                long? rawVal = null;
                // A raw value that can't be converted to long is swallowed and left null instead
                // of failing the whole snapshot.
                try { rawVal = attr["raw"]?["value"]?.Value<long?>(); } catch { }
                // Clamps into int range: a raw value of 5000000000 becomes int.MaxValue and a
                // negative one becomes 0.
                var val = rawVal.HasValue ? (int?)Math.Clamp(rawVal.Value, 0, int.MaxValue) : null;

                if (id == 5)   reallocated  = val;
                else if (id == 197) pending = val;
                else if (id == 198) uncorrectable = val;
            }
        }

        // NVMe: media_errors maps to reallocated
        if (reallocated == null)
        {
            // Only consulted when no ATA attribute 5 was found; a conversion failure here is not
            // caught locally and propagates to the caller.
            reallocated = json["nvme_smart_health_information_log"]?["media_errors"]?.Value<int?>();
        }

        // Derive a coarse health grade: downgrade when we have warning signs
        if (smartStatus == "passed")
        {
            // Missing counts are treated as 0. For example, "passed" with 150 reallocated becomes
            // "warning", as does "passed" with 1 pending, while 100 reallocated and 0 pending
            // stays "passed".
            if ((reallocated ?? 0) > 100 || (pending ?? 0) > 0)
                smartStatus = "warning";
        }

        // DriveSerial falls back to the device path and Protocol to the requested type, so neither
        // is null when smartctl omits them; the full JSON is kept in Attributes.
        return new SmartSnapshot
        {
            DriveSerial      = serial ?? device,
            DriveModel       = model,
            DriveDevice      = device,
            Protocol         = protocol ?? type,
            SmartStatus      = smartStatus,
            TemperatureC     = temp,
            PowerOnHours     = poh,
            ReallocatedSectors  = reallocated,
            PendingSectors      = pending,
            UncorrectableErrors = uncorrectable,
            CapacityBytes    = capacityBytes,
            Attributes       = json
        };
    }

    // ── Path resolution ───────────────────────────────────────────────────────

    public string? ResolvePath()
    {
        if (_resolveAttempted) return _resolvedPath;
        _resolveAttempted = true;

        // Candidates are tried in order, and the first whose --version run exits with code 0 wins:
        // the bundled path, then the bare executable name resolved through PATH, then fixed
        // platform install locations.
        var candidates = new List<string>();

        // 1. Bundled path (highest priority)
        var bundled = string.IsNullOrEmpty(_bundledPath)
            ? SmartctlPaths.BundledSmartctlPath
            : _bundledPath;
        if (!string.IsNullOrEmpty(bundled)) candidates.Add(bundled);

        // 2. System PATH search
        if (OperatingSystem.IsWindows())
        {
            candidates.Add("smartctl.exe");
            candidates.Add(@"C:\Program Files\smartmontools\bin\smartctl.exe");
            candidates.Add(@"C:\Program Files (x86)\smartmontools\bin\smartctl.exe");
        }
        else
        {
            candidates.Add("smartctl");
            candidates.Add("/usr/local/sbin/smartctl");
            candidates.Add("/usr/sbin/smartctl");
            candidates.Add("/opt/homebrew/sbin/smartctl");
        }

        foreach (var candidate in candidates)
        {
            try
            {
                var psi = new ProcessStartInfo(candidate, "--version")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError  = true,
                    UseShellExecute        = false,
                    CreateNoWindow         = true
                };
                // A candidate that can't be started throws, and the empty catch below absorbs it
                // so the search continues with the next one.
                using var p = Process.Start(psi);
                if (p == null) continue;
                // A probe still running after 2 s is killed, and the search moves on to the next
                // candidate.
                if (!p.WaitForExit(2000)) { try { p.Kill(); } catch { } continue; }
                // A non-zero exit code also moves on to the next candidate.
                if (p.ExitCode == 0)
                {
                    _resolvedPath = candidate;
                    _logger.LogInformation("smartctl found at: {Path}", candidate);
                    return candidate;
                }
            }
            catch { }
        }

        // Reached only when every candidate failed; this null is what the cache keeps.
        _logger.LogInformation("smartctl not found on this system — SMART data will be unavailable");
        return null;
    }

    // ── Self-test control ─────────────────────────────────────────────────────

    /// <summary>
    /// Starts a SMART self-test (short/long/conveyance) on a device.
    /// Success heuristic: exit code 0 or stdout containing "has begun" /
    /// "Please wait" / "in progress"; otherwise the first output line is returned.
    /// </summary>
    public async Task<(bool Success, string Message)> StartSelfTestAsync(
        string device, string dtype, string testType, CancellationToken ct)
    {
        var path = ResolvePath();
        if (string.IsNullOrEmpty(path)) return (false, "smartctl not available on host");

        // With "auto" or an empty dtype, no -d option is passed and smartctl picks the device
        // type.
        var typeFlag = DeviceTypeFlag(dtype);
        var (exit, stdout) = await RunWithExitAsync(
            path, [.. typeFlag, "-t", testType, device], TimeSpan.FromSeconds(30), ct);
        // Exit code 0 is enough on its own; otherwise the text checks can still accept the run,
        // including when the exit code is -1 because the process didn't start or hadn't exited
        // after a kill.
        var ok = exit == 0
                 || stdout.Contains("has begun", StringComparison.OrdinalIgnoreCase)
                 || stdout.Contains("Please wait", StringComparison.OrdinalIgnoreCase)
                 || stdout.Contains("in progress", StringComparison.OrdinalIgnoreCase);
        // On failure the message is stdout's first trimmed line, which is empty when there was no
        // output.
        return (ok, ok ? "self-test scheduled" : FirstLine(stdout));
    }

    /// <summary>Reads the current self-test progress / last result.</summary>
    public async Task<SelfTestProgress?> ReadSelfTestProgressAsync(
        string device, string dtype, CancellationToken ct)
    {
        var path = ResolvePath();
        if (string.IsNullOrEmpty(path)) return null;

        // -a requests the full report, so the JSON carries the self-test status and log tables the
        // parser reads.
        string[] args = ["-j", .. DeviceTypeFlag(dtype), "-a", device];
        var raw = await RunRawAsync(path, args, TimeSpan.FromSeconds(30), ct);
        if (string.IsNullOrWhiteSpace(raw)) return null;

        try
        {
            // Parse errors, including conversion failures inside ParseSelfTestProgress, are logged
            // at debug level and become null.
            return ParseSelfTestProgress(JObject.Parse(raw));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to parse self-test JSON for {Device}", device);
            return null;
        }
    }

    /// <summary>Aborts a running self-test (-X).</summary>
    public async Task AbortSelfTestAsync(string device, string dtype, CancellationToken ct)
    {
        var path = ResolvePath();
        if (string.IsNullOrEmpty(path)) return;
        // Output and exit code are discarded, so the caller gets no indication whether the abort
        // took effect.
        await RunRawAsync(path, [.. DeviceTypeFlag(dtype), "-X", device], TimeSpan.FromSeconds(15), ct);
    }

    /// <summary>
    /// null, "" or "auto" gives no arguments; "sat" gives ["-d", "sat"].
    /// </summary>
    private static string[] DeviceTypeFlag(string? dtype) =>
        string.IsNullOrEmpty(dtype) || dtype == "auto" ? Array.Empty<string>() : new[] { "-d", dtype };

    private static string FirstLine(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Splitting only on '\n' leaves a trailing '\r' on Windows-style output, which Trim
        // removes.
        var parts = s.Split('\n');
        return parts[0].Trim();
    }

    /// <summary>
    /// Parses smartctl self-test log from a JSON payload. Handles ATA and NVMe shapes.
    /// ATA: json["ata_smart_data"]["self_test"]["status"] (remaining_percent while running).
    /// NVMe: json["nvme_self_test_log"] with current_self_test_operation.
    /// </summary>
    private static SelfTestProgress ParseSelfTestProgress(JObject json)
    {
        // The ATA shape is checked first; the NVMe shape is examined only when no
        // ata_smart_data.self_test.status object exists.
        var ataStatus = json["ata_smart_data"]?["self_test"]?["status"] as JObject;
        if (ataStatus is not null)
        {
            var remaining = ataStatus["remaining_percent"]?.Value<int?>();
            // remaining_percent 30 gives progress 70.
            var progress = remaining is not null ? 100 - remaining.Value : (int?)null;

            var stringStatus = ataStatus["string"]?.ToString();
            // During a self-test, remaining_percent exists
            if (remaining is not null)
            {
                return new SelfTestProgress(
                    Running: true,
                    ProgressPercent: progress,
                    LastResult: stringStatus,
                    Passed: null,
                    LbaOfFirstError: null);
            }

            // After completion, look at log table [0] for the most recent result.
            var logTable = json["ata_smart_self_test_log"]?["standard"]?["table"] as JArray;
            // Entry 0 of the log table is taken as the most recent result.
            var latest = logTable?.FirstOrDefault() as JObject;
            var passed = ataStatus["passed"]?.Value<bool?>();
            // An explicit passed flag wins; without it, the entry's status value passes only when
            // all bits above the low four are zero, so 0 and 15 pass while 16 or 33 do not.
            if (passed is null)
            {
                var v = latest?["status"]?["value"]?.Value<int?>();
                if (v is not null) passed = (v.Value >> 4) == 0;
            }
            var lastResult = latest?["status"]?["string"]?.ToString()
                             ?? ataStatus["string"]?.ToString();
            // Null when the entry has no lba_of_first_error.
            var lba = latest?["lba_of_first_error"]?.Value<long?>();

            // Once no test is running, ProgressPercent is reported as 100 however the last test
            // ended.
            return new SelfTestProgress(
                Running: false,
                ProgressPercent: 100,
                LastResult: lastResult,
                Passed: passed,
                LbaOfFirstError: lba);
        }

        // NVMe self-test log: a non-zero current_self_test_operation{value} means running,
        // otherwise .table[0].self_test_result{value} holds the last result.
        var nvme = json["nvme_self_test_log"] as JObject;
        if (nvme is not null)
        {
            var curOp = nvme["current_self_test_operation"]?["value"]?.Value<int?>();
            // Any non-zero operation value counts as running; a missing completion percent is
            // reported as 0.
            if (curOp is not null && curOp.Value != 0)
            {
                var pct = nvme["current_self_test_completion_percent"]?.Value<int?>() ?? 0;
                return new SelfTestProgress(
                    Running: true,
                    ProgressPercent: pct,
                    LastResult: nvme["current_self_test_operation"]?["string"]?.ToString(),
                    Passed: null,
                    LbaOfFirstError: null);
            }

            var table = nvme["table"] as JArray;
            var latest = table?.FirstOrDefault() as JObject;
            var result = latest?["self_test_result"]?["value"]?.Value<int?>();
            var lastResult = latest?["self_test_result"]?["string"]?.ToString();
            // Only a result value of 0 counts as passed; a missing table or entry leaves Passed
            // null, and this shape never reports an LBA.
            var passed = result is not null ? (bool?)(result.Value == 0) : null;
            return new SelfTestProgress(
                Running: false,
                ProgressPercent: 100,
                LastResult: lastResult,
                Passed: passed,
                LbaOfFirstError: null);
        }

        // When neither shape is present, the test is reported as finished with result "unknown"
        // and no pass/fail.
        return new SelfTestProgress(false, 100, "unknown", null, null);
    }

    private async Task<(int ExitCode, string Stdout)> RunWithExitAsync(
        string path, IEnumerable<string> args, TimeSpan timeout, CancellationToken ct)
    {
        // Launches the same way as RunRawAsync but also returns the exit code, which
        // StartSelfTestAsync needs.
        var psi = new ProcessStartInfo(path)
        {
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            UseShellExecute        = false,
            CreateNoWindow         = true,
        };
        // ArgumentList passes each argument separately, so device paths and types are not reparsed
        // as a command line; null arguments become empty strings.
        foreach (var arg in args) psi.ArgumentList.Add(arg ?? "");

        using var proc = Process.Start(psi);
        // A process that fails to start is reported as exit code -1 with empty output.
        if (proc == null) return (-1, "");

        using var timeoutCts = new CancellationTokenSource(timeout);
        // The linked token fires on whichever comes first, the caller's token or the timeout.
        using var linkedCts  = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        // Reading starts before waiting so stdout drains while the child runs; the task completes
        // once the pipe closes, including after a kill.
        var stdoutTask = proc.StandardOutput.ReadToEndAsync();

        try
        {
            await proc.WaitForExitAsync(linkedCts.Token);
        }
        catch (OperationCanceledException)
        {
            // The child is killed on the caller's cancellation too, so it never outlives the call.
            try { proc.Kill(); } catch { }
            // Caller cancellation is rethrown after the kill; a timeout is not, so whatever output
            // was captured is still returned.
            if (!timeoutCts.IsCancellationRequested) throw;
        }

        var stdout = await stdoutTask;
        int exit;
        // After a kill the process may not yet report as exited, and ExitCode can throw; both
        // cases give -1.
        try { exit = proc.HasExited ? proc.ExitCode : -1; } catch { exit = -1; }
        return (exit, stdout);
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    /// <summary>Finds the smartctl device/type pair that matches a display serial number.</summary>
    public async Task<(string Device, string Type)?> ResolveDeviceBySerialAsync(
        string serial, CancellationToken ct)
    {
        // A blank serial returns null without scanning.
        if (string.IsNullOrWhiteSpace(serial)) return null;
        var devices = await ScanDevicesAsync(ct);
        // Devices are read one after another, each snapshot allowed up to 30 s, and the first
        // case-insensitive serial match wins; since DriveSerial falls back to the device path,
        // passing a device path can match a drive that reports no serial.
        foreach (var (device, type) in devices)
        {
            ct.ThrowIfCancellationRequested();
            var snapshot = await ReadSnapshotAsync(device, type, ct);
            if (snapshot != null &&
                string.Equals(snapshot.DriveSerial, serial, StringComparison.OrdinalIgnoreCase))
                return (device, type);
        }
        return null;
    }

    /// <summary>
    /// Stdout-only counterpart of RunWithExitAsync, used by the scan, snapshot, progress and abort
    /// calls; the exit code is ignored.
    /// </summary>
    private async Task<string> RunRawAsync(
        string path, IEnumerable<string> args, TimeSpan timeout, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(path)
        {
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            UseShellExecute        = false,
            CreateNoWindow         = true
        };
        foreach (var arg in args) psi.ArgumentList.Add(arg ?? "");

        using var proc = Process.Start(psi);
        // A process that fails to start yields empty output, which the callers treat as no data.
        if (proc == null) return "";

        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linkedCts  = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        // smartctl exits with bitmask codes — don't throw on non-zero
        var stdoutTask = proc.StandardOutput.ReadToEndAsync();

        try
        {
            await proc.WaitForExitAsync(linkedCts.Token);
        }
        catch (OperationCanceledException)
        {
            // The child is killed on the caller's cancellation too, so it never outlives the call.
            try { proc.Kill(); } catch { }
            if (!timeoutCts.IsCancellationRequested) throw;
        }

        // After a timeout this is whatever the child wrote before the kill, which the JSON callers
        // may fail to parse and then turn into null.
        return await stdoutTask;
    }
}
