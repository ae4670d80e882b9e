using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using VelriVio.Core.Ipc;

namespace VelriVio.UI.Ipc;

/// <summary>
/// Client-side IPC driver — the UI counterpart of the agent's IPC server.
/// Maintains a single connection to the agent's named pipe / Unix socket,
/// pumps incoming envelopes on a background read loop, and surfaces:
///   - <see cref="EventReceived"/> for unsolicited push notifications
///   - <see cref="CallAsync{T}"/> for awaiting one specific request's
///     response, by matching the envelope id.
/// </summary>
public sealed class IpcClient : IAsyncDisposable
{
    public const string NamedPipeIpcServerName = "VelriVio";
    public const string UnixSocketPath = "/var/tmp/selretec-agent.sock";

    private readonly ILogger<IpcClient> _logger;
    private Stream? _stream;
    private CancellationTokenSource? _readCts;
    private Task? _readLoopTask;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<IpcResponse>> _pending = new();

    public bool IsConnected => _stream is not null;

    /// <summary>
    /// Subscribe to incoming push events. Subscribers receive envelopes on
    /// the read-loop thread; offload heavy work to another task. Exceptions
    /// escaping a handler are logged but don't tear down the read loop.
    /// </summary>
    public event Action<IpcEvent>? EventReceived;

    /// <summary>Fires once when the connection is up and the read loop is ready.</summary>
    public event Action? Connected;

    /// <summary>Fires when the connection is torn down, voluntarily or otherwise.</summary>
    public event Action? Disconnected;

    public IpcClient(ILogger<IpcClient> logger) => _logger = logger;

    /// <summary>
    /// Connect to the agent's IPC server. Throws on failure — the caller
    /// decides retry strategy.
    /// </summary>
    public async Task ConnectAsync(CancellationToken ct)
    {
        // A repeated call while a stream exists returns without reconnecting.
        if (_stream is not null) return;

        if (OperatingSystem.IsWindows())
        {
            _stream = await ConnectWindowsAsync(ct).ConfigureAwait(false);
        }
        else if (OperatingSystem.IsMacOS() || OperatingSystem.IsLinux())
        {
            _stream = await ConnectUnixAsync(ct).ConfigureAwait(false);
        }
        else
        {
            throw new PlatformNotSupportedException("IPC client supports Windows + macOS only");
        }

        // The read loop's token is linked to the caller's token, so cancelling the token given to
        // ConnectAsync later also stops reading and tears the connection down. The source of an
        // earlier connection is disposed first, which removes its registration on that token.
        _readCts?.Dispose();
        _readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The loop starts before Connected fires, so handlers can issue CallAsync at once;
        // responses only resolve while the loop runs.
        _readLoopTask = Task.Run(() => ReadLoopAsync(_readCts.Token));

        Connected?.Invoke();
        _logger.LogInformation("IpcClient connected");
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private async Task<Stream> ConnectWindowsAsync(CancellationToken ct)
    {
        var pipe = new NamedPipeClientStream(
            serverName: ".",
            pipeName: NamedPipeIpcServerName,
            direction: PipeDirection.InOut,
            options: PipeOptions.Asynchronous);

        // The timeout is 5,000 ms, i.e. 5 s, for the server pipe to accept. A failed connect
        // disposes the pipe.
        try { await pipe.ConnectAsync(timeout: 5_000, ct).ConfigureAwait(false); }
        catch { await pipe.DisposeAsync().ConfigureAwait(false); throw; }
        return pipe;
    }

    private static async Task<Stream> ConnectUnixAsync(CancellationToken ct)
    {
        var sock = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        // A failed connect disposes the socket.
        try { await sock.ConnectAsync(new UnixDomainSocketEndPoint(UnixSocketPath), ct).ConfigureAwait(false); }
        catch { sock.Dispose(); throw; }
        // ownsSocket: true makes disposing the stream also close the socket.
        return new NetworkStream(sock, ownsSocket: true);
    }

    /// <summary>
    /// Send a method request and await the agent's response, with a 30 s
    /// hard timeout. Caller picks T to deserialize the payload field.
    /// </summary>
    public async Task<T?> CallAsync<T>(string method, object? payload, CancellationToken ct)
    {
        // The stream is read once, so the read loop's teardown cannot null it before the write.
        var stream = _stream;
        if (stream is null) throw new InvalidOperationException("Not connected");

        var id = Guid.NewGuid().ToString("N");
        var envelope = IpcEnvelope.Create(id, method, payload);

        // Continuations run asynchronously so that TrySetResult in the read loop does not run the
        // caller's code inline and stall reading of later frames.
        var tcs = new TaskCompletionSource<IpcResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The id is registered before the write, so a reply arriving quickly still finds its
        // pending entry.
        _pending[id] = tcs;

        try
        {
            // Frames from concurrent calls are serialised here so their bytes never interleave on
            // the stream.
            await _writeLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await IpcFraming.WriteFrameAsync(stream, envelope, ct).ConfigureAwait(false);
            }
            // A stream that the teardown disposed meanwhile is a lost connection.
            catch (ObjectDisposedException) { throw new IpcException("connection lost"); }
            finally { _writeLock.Release(); }

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 30 s starts after the write completes; the write itself is bounded only by ct.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(30));
            using var registration = timeoutCts.Token.Register(() =>
            {
                // Both timeout and caller cancellation surface as a cancelled task, not as an
                // IpcException.
                if (_pending.TryRemove(id, out var pending))
                    pending.TrySetCanceled();
            });

            var response = await tcs.Task.ConfigureAwait(false);
            if (!response.Ok)
                throw new IpcException(response.Error ?? "IPC error");

            // An absent result yields default(T): null for reference types, 0 for int.
            if (response.Result is null) return default;

            // Result is normally a JsonElement; anything else is
            // re-serialised to handle type coercion into T.
            if (response.Result is System.Text.Json.JsonElement el)
                return System.Text.Json.JsonSerializer.Deserialize<T>(el, IpcFraming.JsonOptions);

            var json = System.Text.Json.JsonSerializer.Serialize(response.Result, IpcFraming.JsonOptions);
            return System.Text.Json.JsonSerializer.Deserialize<T>(json, IpcFraming.JsonOptions);
        }
        finally
        {
            // This runs on every path, including a failed write, so _pending never keeps stale
            // ids.
            _pending.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Subscribe to push events. Returns when the agent acknowledges. Subsequent
    /// events arrive via <see cref="EventReceived"/>.
    /// </summary>
    public async Task<T?> SubscribeAsync<T>(CancellationToken ct)
        => await CallAsync<T>("events.subscribe", null, ct).ConfigureAwait(false);

    private async Task ReadLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && _stream is not null)
            {
                byte[]? frame;
                try
                {
                    frame = await IpcFraming.ReadFrameAsync(_stream, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "IpcClient read loop transport error");
                    break;
                }

                if (frame is null) break; // peer closed

                // Each frame is parsed twice: once to peek at "kind", then into the typed model.
                // Frames without "kind" or with another kind are skipped. Invalid JSON throws here
                // and exits through the finally, ending the connection.
                using var doc = System.Text.Json.JsonDocument.Parse(frame);
                if (!doc.RootElement.TryGetProperty("kind", out var kindEl)) continue;

                switch (kindEl.GetString())
                {
                    case "resp":
                    {
                        var resp = System.Text.Json.JsonSerializer.Deserialize<IpcResponse>(frame, IpcFraming.JsonOptions);
                        if (resp is null) continue;
                        // A reply whose id is no longer pending, for example one that already
                        // timed out, is dropped.
                        if (_pending.TryRemove(resp.Id, out var tcs))
                            tcs.TrySetResult(resp);
                        break;
                    }
                    case "event":
                    {
                        var ev = System.Text.Json.JsonSerializer.Deserialize<IpcEvent>(frame, IpcFraming.JsonOptions);
                        if (ev is null) continue;
                        try { EventReceived?.Invoke(ev); }
                        catch (Exception ex) { _logger.LogDebug(ex, "IpcClient event listener threw"); }
                        break;
                    }
                }
            }
        }
        finally
        {
            // Every loop exit, whether cancel, transport error or peer close, fails pending calls
            // and raises Disconnected.
            await CleanupConnectionAsync().ConfigureAwait(false);
        }
    }

    private async Task CleanupConnectionAsync()
    {
        // Fail any outstanding requests so awaiting callers don't hang.
        foreach (var (id, tcs) in _pending)
            tcs.TrySetException(new IpcException("connection lost"));
        _pending.Clear();

        if (_stream is not null)
        {
            try { await _stream.DisposeAsync().ConfigureAwait(false); } catch { }
            _stream = null;
        }

        Disconnected?.Invoke();
    }

    public async ValueTask DisposeAsync()
    {
        // The loop is cancelled and awaited first, so its own cleanup, which raises Disconnected
        // once, finishes before the write lock is disposed; without a loop the cleanup runs here.
        try { _readCts?.Cancel(); } catch { }
        if (_readLoopTask is not null)
        {
            try { await _readLoopTask.ConfigureAwait(false); } catch { }
        }
        else await CleanupConnectionAsync().ConfigureAwait(false);
        _writeLock.Dispose();
        _readCts?.Dispose();
    }
}

public sealed class IpcException : Exception
{
    public IpcException(string message) : base(message) { }
}
