/*
 * Turns an incoming generic-command message into a call on one registered handler and reports the
 * outcome over the WebSocket. The constructor builds a case-insensitive name-to-handler map from
 * every injected handler. DispatchAsync converts the message data into GenericCommandData and
 * checks that a command id and name are present. It then looks up the handler, wraps any arguments
 * as a JObject and awaits the handler. Every path past those checks sends exactly one
 * command_result frame carrying success or an error. Parse failures and missing id or name are
 * only logged, and no frame is sent.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using VelriVio.Core.Interfaces;
using VelriVio.Core.Models;

namespace VelriVio.Core.Services;

/// <summary>
/// Dispatches <c>generic_command</c> WebSocket messages to the matching
/// <see cref="ICommandHandler"/> by name. On success, replies with a
/// <c>command_result</c> frame echoing the command_id. On unknown handler
/// or handler exception, replies with <c>success=false</c> and the
/// exception's message as <c>error</c>.
/// </summary>
public class GenericCommandDispatcher
{
    private readonly ILogger<GenericCommandDispatcher> _logger;
    private readonly WebSocketService _webSocket;
    private readonly Dictionary<string, ICommandHandler> _handlers;

    /// <summary>
    /// Uses an IEnumerable (not IReadOnlyDictionary) so the DI container
    /// resolves every <see cref="ICommandHandler"/> without constructor
    /// changes when new handlers are added.
    /// </summary>
    public GenericCommandDispatcher(
        ILogger<GenericCommandDispatcher> logger,
        WebSocketService webSocket,
        IEnumerable<ICommandHandler> handlers)
    {
        _logger = logger;
        _webSocket = webSocket;
        // Lookups ignore case, so handlers named "Restart" and "restart" share one key.
        _handlers = new Dictionary<string, ICommandHandler>(StringComparer.OrdinalIgnoreCase);
        foreach (var h in handlers)
        {
            if (_handlers.ContainsKey(h.CommandName))
            {
                _logger.LogWarning(
                    "Duplicate command handler for '{CommandName}' — overwriting",
                    h.CommandName);
            }
            // The indexer is used rather than Add so a duplicate name does not throw; the handler
            // enumerated last replaces earlier ones.
            _handlers[h.CommandName] = h;
        }

        _logger.LogInformation(
            "GenericCommandDispatcher registered {Count} handler(s): {Names}",
            _handlers.Count, string.Join(", ", _handlers.Keys));
    }

    public async Task DispatchAsync(
        AgentMessage message,
        CancellationToken cancellationToken = default)
    {
        GenericCommandData? cmd;
        try
        {
            // AgentMessage.Data is `object?`; round-trip through JSON to
            // materialise it as a typed GenericCommandData before dispatch.
            var rawData = Newtonsoft.Json.JsonConvert.SerializeObject(message.Data);
            // A null Data serializes to "null", which deserializes to a null cmd and is rejected
            // by the check below.
            cmd = Newtonsoft.Json.JsonConvert.DeserializeObject<GenericCommandData>(rawData);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to parse generic_command envelope");
            return;
        }

        // These cases return without sending any command_result, because no usable command id
        // exists to send one against.
        if (cmd == null || string.IsNullOrEmpty(cmd.CommandId) || string.IsNullOrEmpty(cmd.CommandName))
        {
            _logger.LogWarning("Malformed generic_command — missing command_id or command_name");
            return;
        }

        if (!_handlers.TryGetValue(cmd.CommandName, out var handler))
        {
            _logger.LogWarning("No handler registered for command '{Name}'", cmd.CommandName);
            await _webSocket.SendCommandResultAsync(cmd.CommandId, success: false,
                error: $"Unknown command: {cmd.CommandName}", resultJson: null);
            return;
        }

        // Missing or empty args both reach the handler as null, never as an empty object; for
        // example, an Args dictionary with zero entries yields null.
        var args = cmd.Args != null && cmd.Args.Count > 0 ? JObject.FromObject(cmd.Args) : null;

        _logger.LogInformation("Dispatching command '{Name}' (id={CommandId})",
            cmd.CommandName, cmd.CommandId);

        try
        {
            var result = await handler.HandleAsync(args, cancellationToken);
            // A handler returning null still counts as success and sends a null resultJson.
            string? resultJson = result != null ? Newtonsoft.Json.JsonConvert.SerializeObject(result) : null;
            await _webSocket.SendCommandResultAsync(cmd.CommandId, success: true, error: null, resultJson: resultJson);
        }
        catch (OperationCanceledException)
        {
            // This catch must stay ahead of the general one, since OperationCanceledException
            // would otherwise be reported with its own message.
            _logger.LogWarning("Command '{Name}' (id={CommandId}) was cancelled",
                cmd.CommandName, cmd.CommandId);
            await _webSocket.SendCommandResultAsync(cmd.CommandId, success: false,
                error: "Command cancelled", resultJson: null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Handler '{Name}' threw", cmd.CommandName);
            await _webSocket.SendCommandResultAsync(cmd.CommandId, success: false,
                error: ex.Message, resultJson: null);
        }
    }
}
