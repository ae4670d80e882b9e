/*
 * Request and reply records for IPC messages, with factories that fix Kind to "req" or "resp" so
 * callers supply only the Id, the method or outcome, and the payload.
 */
using System.Text.Json.Serialization;

namespace VelriVio.Core.Ipc;

public sealed record IpcEnvelope(
    string Kind,   // "req"
    string Id,
    string Method,
    object? Payload = null)
{
    public static IpcEnvelope Create(string id, string method, object? payload) =>
        new("req", id, method, payload);
}

public sealed record IpcResponse(
    string Kind,   // "resp"
    string Id,
    bool Ok,
    object? Result = null,
    string? Error = null)
{
    public static IpcResponse Success(string id, object? result) =>
        new("resp", id, true, result);

    public static IpcResponse Failure(string id, string error) =>
        new("resp", id, false, null, error);
}
