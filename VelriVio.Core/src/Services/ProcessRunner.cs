/*
 * Starts a program without a shell and passes each argument separately, so no quoting is needed.
 * It then waits for the program under a timeout linked to the caller's token and returns the exit
 * code and stdout; stderr is drained but discarded.
 */
using System.Diagnostics;

namespace VelriVio.Core.Services;

/// <summary>Runs a program with separate arguments and returns its exit code and standard output.</summary>
public static class ProcessRunner
{
    public static async Task<(int ExitCode, string Stdout)> RunAsync(
        string path, IEnumerable<string> args, TimeSpan timeout, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(path)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var arg in args) psi.ArgumentList.Add(arg);

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException($"Could not start {path}");
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        // Both pipes are read before the wait starts, so the child cannot block on a full output
        // buffer.
        var stdout = proc.StandardOutput.ReadToEndAsync(cts.Token);
        var stderr = proc.StandardError.ReadToEndAsync(cts.Token);
        try
        {
            await proc.WaitForExitAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // On timeout or cancellation the whole process tree is killed. A failed kill, for
            // example on a process that has already exited, is ignored, and the cancellation is
            // rethrown.
            try { proc.Kill(entireProcessTree: true); } catch { }
            throw;
        }
        await stderr.ConfigureAwait(false);
        return (proc.ExitCode, await stdout.ConfigureAwait(false));
    }
}
