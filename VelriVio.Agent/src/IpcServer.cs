/*
 * Accepts local UI connections and answers length-framed JSON requests. RunAsync accepts in a
 * loop: on Windows through a new pipe instance per client, elsewhere through a Unix socket whose
 * file is recreated at start and deleted on exit. Each connection runs a ServeAsync read loop that
 * starts AnswerAsync per frame without awaiting it, so replies on one connection can come back out
 * of order and carry the request Id. Replies and published events share a Connection, whose
 * semaphore keeps frames from interleaving. events.subscribe adds the connection to _subscribers;
 * it leaves when its loop ends or a send fails.
 */
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using VelriVio.Core.Ipc;

namespace VelriVio.Agent;

/// <summary>
/// Serves the UI where IpcClient connects: the named pipe on Windows, the Unix socket elsewhere.
/// Each connection has its own read loop; each request is answered by the handler, and an
/// exception becomes IpcResponse.Failure with its message. events.subscribe is answered here and
/// makes the connection receive <see cref="PublishAsync"/>'s events.
/// </summary>
public sealed class IpcServer
{
    /// <summary>
    /// The returned object is serialized as the success result of the reply.
    /// </summary>
    public delegate Task<object?> RequestHandler(string method, JsonElement payload, CancellationToken ct);

    /// <summary>The pipe's name on Windows, the socket's path elsewhere.</summary>
    private readonly string _address;
    private readonly RequestHandler _handle;
    private readonly ILogger<IpcServer> _logger;
    /// <summary>
    /// Locked on itself, because accept, answer and publish tasks all touch it concurrently.
    /// </summary>
    private readonly List<Connection> _subscribers = new();

    public IpcServer(string address, RequestHandler handle, ILogger<IpcServer> logger)
    {
        _address = address;
        _handle = handle;
        _logger = logger;
    }

    /// <summary>Accepts connections until cancelled.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        if (OperatingSystem.IsWindows())
        {
            while (!ct.IsCancellationRequested)
            {
                // MaxAllowedServerInstances lets a new pipe wait for the next client while earlier
                // ones are still served. The unconnected pipe has no other owner, so it is
                // disposed on cancellation.
                var pipe = CreatePipe();
                try { await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { await pipe.DisposeAsync(); break; }
                // Not awaited, so the loop goes straight on to offering the next pipe instance.
                _ = ServeAsync(pipe, ct);
            }
            return;
        }

        // A socket file left from an earlier run would make Bind fail.
        if (File.Exists(_address)) File.Delete(_address);
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(_address));
        // Every local user runs the UI, so every local user may connect.
        File.SetUnixFileMode(_address, (UnixFileMode)0b110_110_110);
        // Up to 16 pending connections are queued before accept.
        listener.Listen(16);
        _logger.LogInformation("IPC listening on {Path}", _address);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                Socket client;
                try { client = await listener.AcceptAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                // ownsSocket: true makes disposing the stream also close the client socket.
                _ = ServeAsync(new NetworkStream(client, ownsSocket: true), ct);
            }
        }
        finally
        {
            // Removes the socket path on exit; errors are ignored so shutdown goes on.
            try { File.Delete(_address); } catch { }
        }
    }

    [SupportedOSPlatform("windows")]
    private NamedPipeServerStream CreatePipe()
    {
        // Authenticated users get read/write and LocalSystem full control; the ACL grants nothing
        // else.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        // Zero in- and out-buffer sizes are passed, and the ACL applies at creation.
        return NamedPipeServerStreamAcl.Create(_address, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    /// <summary>Sends the event to every subscribed connection; a failed send drops that connection's subscription.</summary>
    public async Task PublishAsync(IpcEvent evt)
    {
        // The snapshot lets sends run outside the lock while failed subscribers are removed during
        // the loop.
        Connection[] targets;
        lock (_subscribers) targets = _subscribers.ToArray();
        foreach (var c in targets)
        {
            // Not tied to any request's token; a stuck subscriber only blocks its own slot.
            try { await c.SendAsync(evt, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Dropping IPC subscriber");
                lock (_subscribers) _subscribers.Remove(c);
            }
        }
    }

    private async Task ServeAsync(Stream stream, CancellationToken ct)
    {
        var connection = new Connection(stream);
        try
        {
            // Ends normally when the peer closes between frames. A truncated header or body throws
            // and is logged at debug level.
            while (await IpcFraming.ReadFrameAsync(stream, ct).ConfigureAwait(false) is { } frame)
            {
                var request = JsonSerializer.Deserialize<IpcEnvelope>(frame, IpcFraming.JsonOptions);
                // A frame holding JSON null gets no reply.
                if (request is null) continue;
                // Not awaited, so a slow handler does not hold up reading the next request.
                _ = AnswerAsync(connection, request, ct);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "IPC connection ended");
        }
        finally
        {
            // Removal in finally stops events going to a closed connection. A reply still pending
            // after disposal fails in SendAsync and is only logged.
            lock (_subscribers) _subscribers.Remove(connection);
            await stream.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task AnswerAsync(Connection connection, IpcEnvelope request, CancellationToken ct)
    {
        IpcResponse response;
        try
        {
            object? result;
            // Answered here without calling the handler, with true as the result.
            if (request.Method == "events.subscribe")
            {
                lock (_subscribers) _subscribers.Add(connection);
                result = true;
            }
            else
            {
                var payload = request.Payload is JsonElement el ? el : default;
                result = await _handle(request.Method, payload, ct).ConfigureAwait(false);
            }
            response = IpcResponse.Success(request.Id, result);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("IPC {Method} failed: {Message}", request.Method, ex.Message);
            // The exception message is what the UI receives as the error.
            response = IpcResponse.Failure(request.Id, ex.Message);
        }

        try { await connection.SendAsync(response, ct).ConfigureAwait(false); }
        catch (Exception ex) { _logger.LogDebug(ex, "IPC reply could not be sent"); }
    }

    private sealed class Connection(Stream stream)
    {
        /// <summary>
        /// Allows one frame write at a time per connection.
        /// </summary>
        private readonly SemaphoreSlim _writeLock = new(1, 1);

        public async Task SendAsync<T>(T message, CancellationToken ct)
        {
            await _writeLock.WaitAsync(ct).ConfigureAwait(false);
            try { await IpcFraming.WriteFrameAsync(stream, message, ct).ConfigureAwait(false); }
            finally { _writeLock.Release(); }
        }
    }
}
