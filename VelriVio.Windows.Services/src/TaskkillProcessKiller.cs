using System.Diagnostics;
using System.Runtime.Versioning;
using VelriVio.Core.Services;

namespace VelriVio.Windows.Services;

/// <summary>
/// Implements <see cref="IProcessKiller"/> against the live OS via
/// <see cref="Process.GetProcessesByName"/>. <c>WaitForExit</c> uses the
/// instance API on each process handle rather than polling
/// <c>GetProcessesByName</c> in a loop.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class TaskkillProcessKiller : IProcessKiller
{
    public int KillByName(string processName, TimeSpan waitForExit)
    {
        var killed = 0;
        foreach (var process in Process.GetProcessesByName(processName))
        {
            try
            {
                // Killing the whole tree also ends child processes the target started.
                process.Kill(entireProcessTree: true);
                // A timeout here is not treated as failure: the process still counts as killed.
                // TotalMilliseconds is cast to int, so very large spans overflow the range.
                process.WaitForExit((int)waitForExit.TotalMilliseconds);
                // Reached only when Kill and the wait did not throw, so the return value counts
                // processes killed, not processes matched.
                killed++;
            }
            catch
            {
                // Ignore failures and continue with the next process.
            }
            finally
            {
                // Every handle from GetProcessesByName is released, including those whose kill
                // failed.
                process.Dispose();
            }
        }
        return killed;
    }
}
