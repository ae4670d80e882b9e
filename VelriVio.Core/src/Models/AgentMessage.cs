/*
 * Newtonsoft models of backend WebSocket messages. AgentMessage.Data stays an untyped object that
 * consumers re-serialize, and GenericCommandData maps the snake_case command fields; Args stays
 * null when the message has no args.
 */
using Newtonsoft.Json;

namespace VelriVio.Core.Models;

/// <summary>A backend WebSocket message: { "type": ..., "data": ... }.</summary>
public class AgentMessage
{
    [JsonProperty("type")]
    public string Type { get; set; } = string.Empty;

    [JsonProperty("data")]
    public object? Data { get; set; }
}

public class GenericCommandData
{
    [JsonProperty("command_id")]
    public string CommandId { get; set; } = string.Empty;

    [JsonProperty("command_name")]
    public string CommandName { get; set; } = string.Empty;

    [JsonProperty("args")]
    public Dictionary<string, object>? Args { get; set; }
}
