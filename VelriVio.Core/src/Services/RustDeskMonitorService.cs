/*
 * The executable path is chosen once in the constructor and reused by every check.
 * GetRustDeskIdAsync runs that executable through ProcessRunner and turns every failure into null,
 * so callers get no exception from it.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using VelriVio.Core.Interfaces;

namespace VelriVio.Core.Services;

/// <summary>
/// Watches the local RustDesk install: the executable from the configured path or the per-OS
/// default, its ID from <c>--get-id</c>, and whether a process named rustdesk runs.
/// </summary>
public sealed class RustDeskMonitorService : IRustDeskMonitorService
{
    private readonly string _executablePath;
    private readonly ILogger<RustDeskMonitorService> _logger;

    public RustDeskMonitorService(string? rustDeskPath, ILogger<RustDeskMonitorService> logger)
    {
        _executablePath = string.IsNullOrEmpty(rustDeskPath) ? DefaultExecutablePath : rustDeskPath;
        _logger = logger;
    }

    public static string DefaultExecutablePath =>
        OperatingSystem.IsWindows() ? @"C:\Program Files\RustDesk\rustdesk.exe"
        : OperatingSystem.IsMacOS() ? "/Applications/RustDesk.app/Contents/MacOS/rustdesk"
        : "/usr/bin/rustdesk";

    public bool IsRustDeskInstalled() => File.Exists(_executablePath);

    public bool IsRustDeskServiceRunning()
    {
        var processes = Process.GetProcessesByName("rustdesk");
        // The Process objects are only counted, so each one is disposed at once. The match is by
        // name alone, so any process named rustdesk counts.
        foreach (var p in processes) p.Dispose();
        return processes.Length > 0;
    }

    public string? GetRustDeskExecutablePath() => _executablePath;

    public async Task<string?> GetRustDeskIdAsync()
    {
        if (!IsRustDeskInstalled()) return null;
        try
        {
            var (exit, stdout) = await ProcessRunner.RunAsync(
                _executablePath, ["--get-id"], TimeSpan.FromSeconds(10), CancellationToken.None).ConfigureAwait(false);
            var id = stdout.Trim();
            // A nonzero exit code or blank output gives null. So does a timeout after ten seconds,
            // which reaches the catch below as an exception.
            return exit == 0 && id.Length > 0 ? id : null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "rustdesk --get-id failed");
            return null;
        }
    }
}
