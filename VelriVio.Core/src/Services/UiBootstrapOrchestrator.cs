/*
 * Keeps the UI executable at the target path and its autostart entry in step with the embedded
 * payload, working only through the injected file system, autostart registry and process-killer
 * abstractions. EnsureAsync returns early only when both the file version and the registration are
 * current; otherwise it stops the running UI, waits briefly for the file to become writable,
 * rewrites it and registers autostart. UninstallAsync undoes the same three pieces in the same
 * kill-first order.
 */
using Microsoft.Extensions.Logging;

namespace VelriVio.Core.Services;

/// <summary>
/// Copies the embedded UI binary to its target path and registers the autostart entry.
/// Stateless — call <see cref="EnsureAsync"/> on every service start; the fast-path
/// exits immediately when the on-disk version already matches the embedded payload.
/// </summary>
public sealed class UiBootstrapOrchestrator
{
    private readonly EmbeddedUiPayload _payload;
    private readonly IFileSystem _fs;
    private readonly IAutostartRegistry _autostart;
    private readonly IProcessKiller _killer;
    private readonly string _targetPath;
    private readonly string _autostartValueName;
    private readonly string _uiProcessName;
    private readonly ILogger _logger;

    public UiBootstrapOrchestrator(
        EmbeddedUiPayload payload,
        IFileSystem fs,
        IAutostartRegistry autostart,
        IProcessKiller killer,
        string targetPath,
        string autostartValueName,
        string uiProcessName,
        ILogger<UiBootstrapOrchestrator> logger)
    {
        _payload = payload;
        _fs = fs;
        _autostart = autostart;
        _killer = killer;
        _targetPath = targetPath;
        _autostartValueName = autostartValueName;
        _uiProcessName = uiProcessName;
        _logger = logger;
    }

    public async Task EnsureAsync(CancellationToken ct)
    {
        // Only the reported file version is compared, not the bytes, so a binary with a matching
        // version is never rewritten here.
        var versionMatches = _fs.FileExists(_targetPath)
            && _fs.GetFileVersion(_targetPath) == _payload.Version;

        // A missing autostart entry alone sends the call down the full path, which also rewrites
        // the binary.
        if (versionMatches && _autostart.IsRegistered(_autostartValueName))
        {
            _logger.LogDebug("UI bootstrap fast-path: already up to date at v{Version}", _payload.Version);
            return;
        }

        _logger.LogInformation("UI bootstrap: extracting v{Version} to {Path}", _payload.Version, _targetPath);

        // The running UI is stopped first, within a 5-second limit, so it is less likely to hold
        // the file open during the write.
        _killer.KillByName(_uiProcessName, TimeSpan.FromSeconds(5));

        // A false result only logs a warning; the write below is still attempted.
        if (!await _fs.WaitForFileWritableAsync(_targetPath, TimeSpan.FromSeconds(2), ct))
        {
            _logger.LogWarning("UI binary at {Path} still locked after wait — attempting overwrite anyway", _targetPath);
        }

        await _fs.WriteAllBytesAtomicAsync(_targetPath, _payload.Bytes, ct);

        // The path is quoted so a target path containing spaces stays a single argument.
        var commandLine = $"\"{_targetPath}\" --minimized";
        _autostart.Register(_autostartValueName, commandLine);

        _logger.LogInformation("UI bootstrap complete; autostart registered: {Command}", commandLine);
    }

    public Task UninstallAsync(CancellationToken ct)
    {
        _logger.LogInformation("UI uninstall: removing autostart, killing process, deleting binary");
        // Killing before deleting gives the delete a chance to succeed on a file the UI process
        // would otherwise have open.
        _killer.KillByName(_uiProcessName, TimeSpan.FromSeconds(5));
        _autostart.Unregister(_autostartValueName);
        _fs.DeleteFile(_targetPath);
        return Task.CompletedTask;
    }
}
