/*
 * Installs one pending Windows update through the Windows Update Agent COM API when a patch
 * command arrives. HandleAsync checks the arguments and moves the blocking work to the thread
 * pool. InstallPatch then runs the steps in order: search the pending updates, pick the first one
 * whose title contains the ID, download it, install it, and build a result object. Each COM object
 * it creates is released when the method ends.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using VelriVio.Core.Interfaces;

namespace VelriVio.Windows.Services.Handlers;

/// <summary>
/// Installs a single pending patch, matched by its KB ID in the update title, via the Windows Update Agent API.
/// Args: { "patch_id": "KB5034441" }
/// </summary>
[SupportedOSPlatform("windows")]
public class WindowsPatchInstallHandler : ICommandHandler
{
    private readonly ILogger<WindowsPatchInstallHandler> _logger;

    public string CommandName => "patch_install";

    public WindowsPatchInstallHandler(ILogger<WindowsPatchInstallHandler> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Throws ArgumentException when args is null or patch_id is missing, empty or whitespace. For
    /// example, { "patch_id": " " } is rejected before any COM work starts.
    /// </summary>
    public async Task<object> HandleAsync(JObject args, CancellationToken cancellationToken)
    {
        if (args is null) throw new ArgumentException("patch_install requires args: patch_id");

        var patchId = args["patch_id"]?.ToString();
        if (string.IsNullOrWhiteSpace(patchId))
            throw new ArgumentException("patch_install: patch_id is required");

        // The agent calls block, so they run on the thread pool. Passing the token here cancels
        // only a task that has not started yet. Once InstallPatch is running, the token is checked
        // only between its steps.
        return await Task.Run(() => InstallPatch(patchId, cancellationToken), cancellationToken);
    }

    private object InstallPatch(string patchId, CancellationToken ct)
    {
        // GetTypeFromProgID returns null when the ProgID is not registered, which gives the
        // explicit error below.
        var sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
        if (sessionType == null) throw new InvalidOperationException("Microsoft.Update.Session ProgID not available");
        // These are declared outside the try so that the finally block can release whichever
        // objects were actually created before a failure.
        dynamic? session = null;
        dynamic? searcher = null;
        dynamic? found = null;
        dynamic? updatesToInstall = null;
        dynamic? downloader = null;
        dynamic? installer = null;
        dynamic? installResult = null;

        try
        {
            session = Activator.CreateInstance(sessionType);
            if (session == null) throw new InvalidOperationException("Cannot create Microsoft.Update.Session");

            searcher = session.CreateUpdateSearcher();

            _logger.LogInformation("Searching for patch {PatchId}", patchId);

            // Search for pending updates
            found = searcher.Search("IsInstalled=0 AND IsHidden=0");

            // Find the target update
            var collectionType = Type.GetTypeFromProgID("Microsoft.Update.UpdateColl");
            if (collectionType == null) throw new InvalidOperationException("Microsoft.Update.UpdateColl ProgID not available");
            // A new collection holds only the chosen update, so the download and install act on it
            // alone and not on every pending update the search returned.
            updatesToInstall = Activator.CreateInstance(collectionType);
            if (updatesToInstall == null) throw new InvalidOperationException("Cannot create Microsoft.Update.UpdateColl");

            dynamic? target = null;
            int count = (int)found.Updates.Count;
            for (var i = 0; i < count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var update = found.Updates[i];
                var title = update.Title as string ?? "";
                // The match is a case-insensitive substring test on the title. Any title that
                // contains the text matches, so the first such update in search order is taken.
                if (title.IndexOf(patchId, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // If the license terms are not yet accepted, they are accepted before the
                    // update is queued.
                    if (!update.EulaAccepted)
                    {
                        update.AcceptEula();
                    }
                    updatesToInstall.Add(update);
                    target = update;
                    break;
                }
                // Updates that do not match are released on each pass. The matched one is kept as
                // target and released after the install.
                try { Marshal.FinalReleaseComObject(update); } catch { }
            }

            if (target == null)
                throw new InvalidOperationException($"Patch '{patchId}' not found in pending updates. It may already be installed or not applicable to this system.");

            ct.ThrowIfCancellationRequested();

            // Download
            _logger.LogInformation("Downloading patch {PatchId}", patchId);
            downloader = session.CreateUpdateDownloader();
            downloader.Updates = updatesToInstall;
            var downloadResult = downloader.Download();
            int dlResultCode = (int)downloadResult.ResultCode;
            // Only codes 2 and 3 let the work continue. Any other code throws, so no install is
            // attempted.
            if (dlResultCode is not (2 or 3))
            {
                // The HRESULT is read before the result object is released.
                var message = $"Patch download failed (code {dlResultCode}). HRESULT 0x{(int)downloadResult.HResult:X8}";
                try { Marshal.FinalReleaseComObject(downloadResult); } catch { }
                throw new InvalidOperationException(message);
            }
            try { Marshal.FinalReleaseComObject(downloadResult); } catch { }

            ct.ThrowIfCancellationRequested();

            // Install
            _logger.LogInformation("Installing patch {PatchId}", patchId);
            installer = session.CreateUpdateInstaller();
            installer.Updates = updatesToInstall;
            // Install blocks until it finishes, and the cancellation token is not observed during
            // the call.
            installResult = installer.Install();

            int installResultCode = (int)installResult.ResultCode;
            bool needsReboot = false;
            // needsReboot stays false if reading RebootRequired throws.
            try { needsReboot = (bool)installResult.RebootRequired; } catch { }

            string? errorDetail = null;
            // A failed install does not throw. It is reported in the result with installed set to
            // false, so callers must check that field.
            if (installResultCode is not (2 or 3))
            {
                try
                {
                    errorDetail = $"Install failed (code {installResultCode}, HRESULT 0x{(int)installResult.HResult:X8})";
                }
                catch
                {
                    // This message is used when HResult cannot be read, so the result code is
                    // still reported.
                    errorDetail = $"Install failed (code {installResultCode})";
                }
            }

            // The result object is released only after all of its properties have been read.
            try { Marshal.FinalReleaseComObject(installResult); } catch { }

            var success = installResultCode is 2 or 3;

            _logger.LogInformation("Patch {PatchId} install complete: success={Success}, reboot_required={Reboot}, code={Code}",
                patchId, success, needsReboot, installResultCode);

            if (target != null) { try { Marshal.FinalReleaseComObject(target); } catch { } }

            // On success, error is null and installed_at is the current UTC time in round-trip ISO
            // 8601 format. On failure, installed_at is null and error holds the message built
            // above.
            return new
            {
                patch_id = patchId,
                installed = success,
                result_code = installResultCode,
                reboot_required = needsReboot,
                error = errorDetail,
                installed_at = success ? DateTime.UtcNow.ToString("o") : null,
            };
        }
        finally
        {
            // Objects are released in roughly the reverse order they were created. Each release is
            // wrapped in its own try, so one failing release does not skip the rest.
            if (installer != null) { try { Marshal.FinalReleaseComObject(installer); } catch { } }
            if (downloader != null) { try { Marshal.FinalReleaseComObject(downloader); } catch { } }
            if (updatesToInstall != null) { try { Marshal.FinalReleaseComObject(updatesToInstall); } catch { } }
            if (found != null) { try { Marshal.FinalReleaseComObject(found); } catch { } }
            if (searcher != null) { try { Marshal.FinalReleaseComObject(searcher); } catch { } }
            if (session != null) { try { Marshal.FinalReleaseComObject(session); } catch { } }
        }
    }
}
