using System.Text;
using System.Threading;
using VelriVio.Core.Interfaces;

namespace VelriVio.Core.Services;

/// <summary>
/// Buffers stdout/stderr lines from a shell process and forwards them to a callback
/// on 500 ms ticks. Safe to ignore when callback is null.
/// </summary>
public sealed class StreamingChunker : IDisposable
{
    private readonly StringBuilder _stdoutPending = new();
    private readonly StringBuilder _stderrPending = new();
    private readonly object _lock = new();
    // Held for a whole flush, so the callback never runs on two threads at once.
    private readonly object _flushLock = new();
    private readonly ScriptOutputChunkCallback? _callback;
    private readonly Timer? _timer;
    private bool _disposed;
    private const int FLUSH_INTERVAL_MS = 500;

    public StreamingChunker(ScriptOutputChunkCallback? callback)
    {
        _callback = callback;
        if (callback is not null)
        {
            // The timer exists only with a callback; without one, appends are dropped and nothing
            // is buffered.
            _timer = new Timer(_ => Flush(), null, FLUSH_INTERVAL_MS, FLUSH_INTERVAL_MS);
        }
    }

    public void AppendStdout(string line)
    {
        if (_callback is null) return;
        lock (_lock) { _stdoutPending.AppendLine(line); }
    }

    public void AppendStderr(string line)
    {
        if (_callback is null) return;
        lock (_lock) { _stderrPending.AppendLine(line); }
    }

    private void Flush()
    {
        if (_callback is null) return;

        lock (_flushLock)
        {
            string? stdout;
            string? stderr;
            // Take both buffers under the lock but invoke the callback outside it, so a slow callback
            // never blocks appenders.
            lock (_lock)
            {
                stdout = _stdoutPending.Length > 0 ? _stdoutPending.ToString() : null;
                stderr = _stderrPending.Length > 0 ? _stderrPending.ToString() : null;
                _stdoutPending.Clear();
                _stderrPending.Clear();
            }

            // Within one tick all stdout is sent before stderr, so the order between the two streams
            // is lost.
            if (stdout is not null) _callback("stdout", stdout);
            if (stderr is not null) _callback("stderr", stderr);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _timer?.Dispose(); } catch { }
        // The final flush sends lines appended since the last tick, after a timer callback
        // already in progress has finished.
        Flush();
    }
}
