/*
 * Immutable record types for IPC messages: an event envelope built through Create, the machine's
 * details, a request to open a ticket, and ticket summaries and details, where a detail nests one
 * summary with its message list.
 */
namespace VelriVio.Core.Ipc;

using System;
using System.Collections.Generic;

public sealed record IpcEvent(string Kind, string Type, object Payload)
{
    /// <summary>
    /// Always sets Kind to "event", so callers give only the type and payload; Create("x", p)
    /// yields ("event", "x", p).
    /// </summary>
    public static IpcEvent Create(string type, object payload) =>
        new("event", type, payload);
}

public sealed record MachineContext(
    string RustDeskId,
    string Alias,
    string Hostname,
    string Platform,
    string AgentVersion,
    bool Online);

public sealed record OpenTicketRequest(
    string Subject,
    string Body,
    string Priority,
    string Category,
    string ContactName,
    string ContactEmail,
    bool AttachDiagnostics);

/// <summary>
/// LastMessageAt is nullable, so a summary can carry no last-message time.
/// </summary>
public sealed record TicketSummary(
    int Id,
    string TicketNumber,
    string Subject,
    string Status,
    string Priority,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastMessageAt);

public sealed record TicketMessageDto(
    int Id,
    string AuthorType,
    string Body,
    DateTimeOffset CreatedAt);

/// <summary>
/// The list is exposed read-only, but the record keeps the reference it was given rather than a
/// copy.
/// </summary>
public sealed record TicketDetailDto(
    TicketSummary Summary,
    IReadOnlyList<TicketMessageDto> Messages);
