using Microsoft.Extensions.Logging;
using VelriVio.Core.Interfaces;
using VelriVio.Core.Models;

namespace VelriVio.Windows.Services;

/// <summary>
/// Queries the native Windows Update Agent COM API (Microsoft.Update.Session)
/// via IUpdateSearcher to enumerate pending and recently installed updates.
///
/// Implementation strategy:
///   - All COM calls run inside Task.Run() with CancellationToken checks
///     between blocking COM calls, since Microsoft.Update.Session is a synchronous API
///     with no async variant.
///   - No COM interfaces are imported via [ComImport]; we use late-bound IDispatch
///     (dynamic) access.
///   - The update history can be large; we cap the number of history entries we read.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class WindowsPatchInventoryService : IPatchInventoryService
{
    private readonly ILogger<WindowsPatchInventoryService> _logger;

    public WindowsPatchInventoryService(ILogger<WindowsPatchInventoryService> logger)
    {
        _logger = logger;
    }

    public async Task<List<PatchInfo>> GetPatchesAsync(CancellationToken cancellationToken = default)
    {
        // The token passed to Task.Run only stops a task that has not started yet. Once the task
        // is running, cancellation relies on the checks inside CollectPatches.
        return await Task.Run(() => CollectPatches(cancellationToken), cancellationToken);
    }

    // ------------------------------------------------------------------
    // Core collection logic (runs on thread-pool thread)
    // ------------------------------------------------------------------

    private List<PatchInfo> CollectPatches(CancellationToken cancellationToken)
    {
        // This list is filled by both phases in order, pending first. History deduplication
        // depends on the pending entries already being in it.
        var results = new List<PatchInfo>();

        const string progId = "Microsoft.Update.Session";
        // This returns null when the ProgID is not registered on the machine. In that case the
        // caller gets an empty list, not an exception.
        var sessionType = Type.GetTypeFromProgID(progId);
        if (sessionType == null)
        {
            _logger.LogError("Microsoft.Update.Session ProgID not available");
            return results;
        }

        dynamic? session = null;
        try
        {
            session = Activator.CreateInstance(sessionType);
            if (session == null)
            {
                _logger.LogError("Failed to create Microsoft.Update.Session instance");
                return results;
            }

            // -- Pending (not yet installed) updates --
            CollectPending(session, results, cancellationToken);

            // Search and QueryHistory block and cannot be interrupted, so cancellation is checked
            // between the two phases.
            cancellationToken.ThrowIfCancellationRequested();

            // -- Recently installed updates (history) --
            CollectHistory(session, results, cancellationToken);

            _logger.LogInformation("Collected {Pending} pending and {Installed} installed patches",
                results.Count(p => p.Status == "pending"),
                results.Count(p => p.Status == "installed"));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller sees it. Without this, the general catch
            // below would log it and return a partial list as if the run had finished.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is logged and swallowed. Results gathered before the failure, for
            // example all pending updates, are still returned.
            _logger.LogError(ex, "Failed to enumerate Windows patches");
        }
        finally
        {
            // Explicitly release the COM reference so the server can shut down predictably.
            if (session != null)
            {
                try
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(session);
                }
                catch { /* best-effort */ }
            }
        }

        return results;
    }

    // ------------------------------------------------------------------
    // Pending updates
    // ------------------------------------------------------------------

    private void CollectPending(dynamic session, List<PatchInfo> results, CancellationToken ct)
    {
        dynamic? searcher = null;
        dynamic? searchResult = null;

        try
        {
            searcher = session.CreateUpdateSearcher();
            // IsInstalled=0 AND IsHidden=0 limits scope to actionable updates.
            searchResult = searcher.Search("IsInstalled=0 AND IsHidden=0");

            // Count is read once before the loop. Items are fetched by index and each is released
            // before the next one.
            int count = (int)searchResult.Updates.Count;
            for (int i = 0; i < count; i++)
            {
                ct.ThrowIfCancellationRequested();
                dynamic? update = null;
                try
                {
                    update = searchResult.Updates[i];
                    var info = BuildPatchInfo(update, status: "pending", installedAt: null);
                    if (info != null) results.Add(info);
                }
                catch (Exception ex)
                {
                    // A single unreadable update is only logged at debug level, so one bad COM
                    // item does not abort the whole enumeration.
                    _logger.LogDebug(ex, "Skipping unreadable pending update at index {Index}", i);
                }
                finally
                {
                    if (update != null)
                    {
                        // FinalReleaseComObject drops every runtime-callable-wrapper reference at
                        // once. The update must not be touched after this point.
                        try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(update); }
                        catch { }
                    }
                }
            }
        }
        finally
        {
            // The result is released before the searcher that produced it, which is the reverse of
            // the order they were created in.
            if (searchResult != null)
            {
                try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(searchResult); }
                catch { }
            }
            if (searcher != null)
            {
                try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(searcher); }
                catch { }
            }
        }
    }

    // ------------------------------------------------------------------
    // Installed updates (from update history)
    // ------------------------------------------------------------------

    private void CollectHistory(dynamic session, List<PatchInfo> results, CancellationToken ct)
    {
        dynamic? searcher = null;
        dynamic? history = null;

        try
        {
            searcher = session.CreateUpdateSearcher();
            // With 1,500 history entries, toRead is 200. With 37 entries, it is 37.
            int totalCount = (int)searcher.GetTotalHistoryCount();
            // Cap to 200 most recent entries to avoid unbounded enumeration
            int toRead = Math.Min(totalCount, 200);
            // When there is no history, the method returns early and QueryHistory is never called
            // with a count of zero.
            if (toRead == 0) return;

            history = searcher.QueryHistory(0, toRead);
            int count = (int)history.Count;

            // Deduplicate by PatchId (pending update already collected above)
            var seenIds = new HashSet<string>(results.Select(r => r.PatchId), StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < count; i++)
            {
                ct.ThrowIfCancellationRequested();
                dynamic? entry = null;
                try
                {
                    entry = history[i];

                    // ResultCode: 2=Succeeded, 3=SucceededWithErrors, 4=Failed
                    int resultCode = (int)entry.ResultCode;

                    // Map to canonical status
                    string resultStatus = resultCode switch
                    {
                        2 or 3 => "installed",
                        4 => "failed",
                        _ => "pending"
                    };

                    // Only record operations that are no longer pending
                    if (resultStatus == "pending") continue;

                    // A missing title becomes an empty string, which has no KB, so the entry is
                    // skipped at the check below.
                    string title = entry.Title as string ?? "";
                    string patchId = ExtractKb(title);

                    if (string.IsNullOrEmpty(patchId)) continue;
                    // Set.Add returns false for a KB already in the set, so a pending entry beats
                    // any history entry for the same KB, and only the first history entry read for
                    // each KB is kept.
                    if (!seenIds.Add(patchId)) continue; // already captured as pending

                    DateTime? date = null;
                    try
                    {
                        // If the cast fails, date stays null, and InstalledAt is then stored as
                        // null while the entry is still recorded. The history date is in UTC.
                        date = DateTime.SpecifyKind((DateTime)entry.Date, DateTimeKind.Utc);
                    }
                    catch { }

                    string? failureReason = null;
                    if (resultStatus == "failed")
                    {
                        try
                        {
                            // The HRESULT as hex is the code that explains the failure.
                            failureReason = $"HRESULT 0x{(int)entry.HResult:X8}";
                        }
                        catch
                        {
                            // Fallback: the update's description
                            failureReason = entry.Description as string;
                        }
                    }

                    results.Add(new PatchInfo
                    {
                        PatchId = patchId,
                        Title = title,
                        Severity = "unknown", // history API does not expose MSRC severity
                        Category = "os",
                        Status = resultStatus,
                        InstalledAt = date?.ToUniversalTime().ToString("o"),
                        FailureReason = failureReason
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Skipping unreadable history entry at index {Index}", i);
                }
                finally
                {
                    if (entry != null)
                    {
                        try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(entry); }
                        catch { }
                    }
                }
            }
        }
        finally
        {
            // The history is released here too when cancellation or an error leaves the loop.
            if (history != null)
            {
                try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(history); }
                catch { }
            }
            if (searcher != null)
            {
                try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(searcher); }
                catch { }
            }
        }
    }

    // ------------------------------------------------------------------
    // Builders
    // ------------------------------------------------------------------

    private PatchInfo? BuildPatchInfo(dynamic update, string status, string? installedAt)
    {
        try
        {
            string title = update.Title as string ?? "";
            string patchId = ExtractKb(title);

            if (string.IsNullOrEmpty(patchId))
            {
                // Some updates don't have an obvious KB; use Update ID as fallback
                patchId = update.Identity?.UpdateID as string ?? title;
            }

            // MSRC vulnerability severity
            string severity = "unknown";
            try
            {
                string? msrcSeverity = update.MsrcSeverity as string;
                // Severity is lowercased, so "Critical" becomes "critical". A blank or non-string
                // value leaves it as "unknown".
                if (!string.IsNullOrWhiteSpace(msrcSeverity))
                    severity = msrcSeverity.ToLowerInvariant();
            }
            catch { }

            // Category from Categories
            string category = "other";
            try
            {
                dynamic cats = update.Categories;
                int catCount = (int)cats.Count;
                for (int c = 0; c < catCount; c++)
                {
                    string catName = (cats[c].Name as string)?.ToLowerInvariant() ?? "";
                    // Security and driver stop the scan at once and win over any other category.
                    // Feature and cumulative only set the value and keep looping, so a later
                    // category can replace them.
                    if (catName.Contains("security")) { category = "security"; break; }
                    if (catName.Contains("driver")) { category = "driver"; break; }
                    // A name containing both "feature" and "cumulative" is classed as feature,
                    // because the else-if is skipped.
                    if (catName.Contains("feature")) category = "feature";
                    else if (catName.Contains("cumulative") || catName.Contains("update rollup"))
                        category = "cumulative";
                }
            }
            catch { }

            return new PatchInfo
            {
                PatchId = patchId,
                Title = title,
                Severity = severity,
                Category = category,
                Status = status,
                InstalledAt = installedAt
            };
        }
        catch
        {
            // Any failure while reading an update turns into null, and CollectPending skips a null
            // result.
            return null;
        }
    }

    /// <summary>
    /// Extracts "KB1234567" from an update title such as
    /// "2025-06 Cumulative Update for Windows 10 Version 22H2 for x64-based Systems (KB5058379)" or
    /// "Windows 11 Version 23H2 for x64-based Systems (KB5012117)".
    /// Returns an empty string if no KB number is found.
    /// </summary>
    private static string ExtractKb(string title)
    {
        if (string.IsNullOrEmpty(title)) return string.Empty;

        var match = System.Text.RegularExpressions.Regex.Match(title,
            @"\b(KB\d{6,7})\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // The match is uppercased so the KB form is the same everywhere, for example "kb5058379"
        // becomes "KB5058379". The word boundaries mean an eight-digit run such as "KB12345678"
        // does not match.
        return match.Success ? match.Value.ToUpperInvariant() : string.Empty;
    }
}
