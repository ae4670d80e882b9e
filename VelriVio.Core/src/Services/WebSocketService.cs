/*
 * Keeps one WebSocket to the backend for the agent's lifetime and carries JSON AgentMessages in
 * both directions. RunAsync loops through connect, receive, a five-second wait and reconnect.
 * While a connection is up it is published in _socket, which SendCommandResultAsync uses for
 * replies and IsConnected reads for state. ReceiveLoopAsync joins fragmented frames into one text
 * and parses it. It then starts the handler without awaiting it, so a slow handler does not stall
 * receiving.
 */
using System.Net.WebSockets;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelriVio.Core.Models;

namespace VelriVio.Core.Services;

/// <summary>
/// The agent's WebSocket to the backend (agent/ws under BackendHttpsUrl, http->ws, https->wss),
/// authenticated with X-RustDesk-ID and the agent token as a bearer. Each received AgentMessage is
/// handed to <see cref="MessageReceived"/>; the connection is opened again after it drops.
/// </summary>
public sealed class WebSocketService
{
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);

    private readonly Uri _wsUri;
    private readonly IAgentTokenStore _tokenStore;
    private readonly Func<string> _rustDeskIdProvider;
    private readonly ILogger<WebSocketService> _logger;
    /// <summary>
    /// ClientWebSocket allows only one SendAsync in flight at a time; this lock makes concurrent
    /// command results queue instead of failing.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Holds the live socket or null. Only RunAsync writes it; senders copy it into a local before
    /// checking its state.
    /// </summary>
    private ClientWebSocket? _socket;

    /// <summary>Raised on the receive loop's thread, without waiting for the handler to finish.</summary>
    public event Func<AgentMessage, Task>? MessageReceived;

    public bool IsConnected => _socket?.State == WebSocketState.Open;

    public WebSocketService(
        AgentConfiguration cfg,
        IAgentTokenStore tokenStore,
        Func<string> rustDeskIdProvider,
        ILogger<WebSocketService> logger)
    {
        // Trailing slashes are trimmed and exactly one is added, so "agent/ws" is appended instead
        // of replacing the last path segment: a base ending in /api gives /api/agent/ws. Https
        // becomes wss; any other scheme becomes ws.
        var builder = new UriBuilder(new Uri(new Uri(cfg.BackendHttpsUrl.TrimEnd('/') + "/"), "agent/ws"));
        builder.Scheme = builder.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        _wsUri = builder.Uri;
        _tokenStore = tokenStore;
        _rustDeskIdProvider = rustDeskIdProvider;
        _logger = logger;
    }

    /// <summary>Connects and receives until cancelled, reconnecting after each drop.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var socket = new ClientWebSocket();
                // Both headers are read on every attempt, so a changed ID or token takes effect at
                // the next reconnect.
                socket.Options.SetRequestHeader("X-RustDesk-ID", _rustDeskIdProvider());
                socket.Options.SetRequestHeader("Authorization", "Bearer " + _tokenStore.GetToken());
                await socket.ConnectAsync(_wsUri, ct).ConfigureAwait(false);
                _socket = socket;
                _logger.LogInformation("WebSocket connected to {Uri}", _wsUri);
                await ReceiveLoopAsync(socket, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("WebSocket to {Uri} failed: {Message}", _wsUri, ex.Message);
            }
            finally
            {
                // Cleared on every exit from the attempt, so sends made between connections see
                // null and drop their result.
                _socket = null;
            }

            // The wait also follows a clean close by the backend. Cancellation during the wait
            // exits the loop.
            try { await Task.Delay(ReconnectDelay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    public async Task SendCommandResultAsync(string commandId, bool success, string? error, string? resultJson)
    {
        // resultJson must be JSON text or null. It is parsed so the result is embedded as a JSON
        // value rather than a quoted string; a parse failure throws to the caller before anything
        // is sent.
        var message = new AgentMessage
        {
            Type = "command_result",
            Data = new JObject
            {
                ["command_id"] = commandId,
                ["success"] = success,
                ["error"] = error,
                ["result"] = resultJson is null ? null : JToken.Parse(resultJson),
            },
        };
        // A result for a connection that is down is logged and lost, not kept for the next
        // connection.
        var socket = _socket;
        if (socket is null || socket.State != WebSocketState.Open)
        {
            _logger.LogWarning("WebSocket not connected; command_result for {CommandId} dropped", commandId);
            return;
        }

        var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await socket.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None)
                .ConfigureAwait(false);
        }
        finally { _sendLock.Release(); }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken ct)
    {
        // Each receive fills at most 16 KiB, and text accumulates the pieces until EndOfMessage,
        // so larger messages still parse whole.
        var buffer = new byte[16 * 1024];
        using var text = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                _logger.LogInformation("WebSocket closed by the backend: {Status}", result.CloseStatus);
                return;
            }
            text.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;

            // GetBuffer avoids a copy, but only the first Length bytes are valid. SetLength(0)
            // then resets the stream for the next message and keeps its capacity.
            var json = Encoding.UTF8.GetString(text.GetBuffer(), 0, (int)text.Length);
            text.SetLength(0);
            AgentMessage? message;
            // Malformed JSON is logged and skipped, so one bad message does not end the
            // connection. A JSON null deserializes to null and is ignored.
            try { message = JsonConvert.DeserializeObject<AgentMessage>(json); }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "Unreadable WebSocket message dropped");
                continue;
            }
            // Not awaited; HandOnAsync catches handler exceptions itself, so none go unobserved.
            if (message is not null) _ = HandOnAsync(message);
        }
    }

    private async Task HandOnAsync(AgentMessage message)
    {
        try
        {
            if (MessageReceived is { } handler) await handler(message).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Handler for WebSocket message {Type} threw", message.Type);
        }
    }
}
