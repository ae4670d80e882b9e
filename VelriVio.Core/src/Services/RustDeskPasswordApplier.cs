/*
 * Sets the RustDesk password and reports whether it took effect. ApplyAsync takes a snapshot of
 * the config's password field, runs the monitor's executable with --password, then hands the
 * config path, the old value and the current running state to the verifier. The verifier's
 * Verified and Detail become the result. The command's exit code and output are only logged, so
 * success is judged by the config alone. A missing executable path throws before any command runs.
 */
using Microsoft.Extensions.Logging;
using VelriVio.Core.Interfaces;

namespace VelriVio.Core.Services;

/// <summary>
/// Runs <c>rustdesk --password</c>, then checks with <see cref="RustDeskPasswordVerifier"/> that the
/// service config holds a new password while the service runs.
/// </summary>
public sealed class RustDeskPasswordApplier : IRustDeskPasswordApplier
{
    private readonly IRustDeskMonitorService _monitor;
    private readonly IRustDeskPasswordVerifier _verifier;
    private readonly string _configPath;
    private readonly ILogger<RustDeskPasswordApplier> _logger;

    public RustDeskPasswordApplier(IRustDeskMonitorService monitor, IRustDeskPasswordVerifier verifier,
        string? configPath, ILogger<RustDeskPasswordApplier> logger)
    {
        _monitor = monitor;
        _verifier = verifier;
        _configPath = string.IsNullOrEmpty(configPath) ? DefaultConfigPath : configPath;
        _logger = logger;
    }

    /// <summary>The config of the RustDesk service, which runs as LocalService on Windows and as root elsewhere.</summary>
    public static string DefaultConfigPath =>
        OperatingSystem.IsWindows() ? @"C:\Windows\ServiceProfiles\LocalService\AppData\Roaming\RustDesk\config\RustDesk.toml"
        : OperatingSystem.IsMacOS() ? "/var/root/Library/Preferences/com.carriez.RustDesk/RustDesk.toml"
        : "/root/.config/rustdesk/RustDesk.toml";

    public async Task<ApplyPasswordResult> ApplyAsync(string newPassword, CancellationToken ct)
    {
        // A config with no readable password field yields null, which is replaced here so the
        // verifier always receives a non-null earlier value.
        var before = RustDeskPasswordVerifier.ReadPasswordField(_configPath) ?? string.Empty;
        var exe = _monitor.GetRustDeskExecutablePath() ?? throw new InvalidOperationException("RustDesk executable not known");
        var (exit, stdout) = await ProcessRunner.RunAsync(exe, ["--password", newPassword], TimeSpan.FromSeconds(30), ct)
            .ConfigureAwait(false);
        _logger.LogInformation("rustdesk --password exited {Exit}: {Output}", exit, stdout.Trim());

        // The running state is sampled after the command returns, not before it starts.
        var result = _verifier.Verify(_configPath, before, _monitor.IsRustDeskServiceRunning());
        return new ApplyPasswordResult(result.Verified, result.Detail);
    }
}
