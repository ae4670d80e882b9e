/*
 * Copies a smartctl binary embedded in a given assembly to the fixed path from SmartctlPaths and
 * returns that path, or null so the caller falls back to a system smartctl. The payload's bytes
 * and version come from EmbeddedBinaryPayload; a ".version" sidecar next to the binary records
 * what was last written. Every failure, cancellation included, is logged and turned into a null
 * result rather than thrown.
 */
using System.Reflection;
using Microsoft.Extensions.Logging;

namespace VelriVio.Core.Services;

public sealed class SmartctlProvisioner : ISmartctlProvisioner
{
    private readonly ILogger<SmartctlProvisioner> _logger;
    private readonly Assembly _payloadAssembly;
    private readonly string _binaryResourceName;
    private readonly string _versionResourceName;

    public SmartctlProvisioner(
        ILogger<SmartctlProvisioner> logger,
        Assembly payloadAssembly,
        string binaryResourceName,
        string versionResourceName)
    {
        _logger = logger;
        _payloadAssembly = payloadAssembly;
        _binaryResourceName = binaryResourceName;
        _versionResourceName = versionResourceName;
    }

    public async Task<string?> EnsureAsync(CancellationToken ct)
    {
        try
        {
            // A null payload means the assembly carries nothing to provision, which is not treated
            // as an error.
            var payload = EmbeddedBinaryPayload.TryLoadFrom(_payloadAssembly, _binaryResourceName, _versionResourceName);
            if (payload is null)
            {
                _logger.LogDebug(
                    "No embedded smartctl payload in {Assembly}; relying on system smartctl",
                    _payloadAssembly.GetName().Name);
                return null;
            }

            var targetPath = SmartctlPaths.BundledSmartctlPath;
            var versionSidecar = targetPath + ".version";
            // Reuse only when the binary exists, the sidecar matches and the binary's bytes are the
            // payload's; a missing or unreadable sidecar, or a changed binary, forces a rewrite.
            if (File.Exists(targetPath)
                && ReadSidecar(versionSidecar) == payload.Version
                && File.ReadAllBytes(targetPath).AsSpan().SequenceEqual(payload.Bytes))
            {
                _logger.LogDebug("Bundled smartctl already up to date (v{Version}) at {Path}", payload.Version, targetPath);
                return targetPath;
            }

            Directory.CreateDirectory(SmartctlPaths.BundledSmartctlDir);

            // Writing to a ".new" file and then moving it over the target means a failed or
            // cancelled write leaves any previous binary untouched.
            var tmp = targetPath + ".new";
            await File.WriteAllBytesAsync(tmp, payload.Bytes, ct);
            File.Move(tmp, targetPath, overwrite: true);
            // The sidecar is written only after the binary is in place, so a failure between the
            // two leaves a stale or missing sidecar and the next call rewrites both.
            await File.WriteAllTextAsync(versionSidecar, payload.Version, ct);

            if (!OperatingSystem.IsWindows())
            {
                // Mode 0755: the owner can read, write and execute; group and others can read and
                // execute.
                File.SetUnixFileMode(targetPath,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                    UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                    UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            }

            _logger.LogInformation("Provisioned bundled smartctl v{Version} -> {Path}", payload.Version, targetPath);
            return targetPath;
        }
        catch (Exception e)
        {
            // Because this catches every Exception, a cancelled token also ends here and yields
            // null instead of propagating.
            _logger.LogWarning(e, "smartctl provisioning failed; falling back to system smartctl");
            return null;
        }
    }

    /// <summary>
    /// Returns the trimmed sidecar text, or null when the file is missing or cannot be read, which
    /// makes the reuse check fail.
    /// </summary>
    private static string? ReadSidecar(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
        catch { return null; }
    }
}
