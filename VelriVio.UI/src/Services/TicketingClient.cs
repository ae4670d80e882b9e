/*
 * Gives the UI typed calls for the agent's ticket methods. Each call is one IpcClient call by
 * method name, with null, a request object or an anonymous object as parameters, and returns the
 * deserialized reply. CurrentlyViewingTicketId is plain shared state with no logic of its own;
 * NotificationService reads it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VelriVio.Core.Ipc;
using VelriVio.UI.Ipc;

namespace VelriVio.UI.Services;

/// <summary>
/// The ticket calls of the agent's IPC methods, over <see cref="IpcClient"/>, whose Connected and
/// EventReceived it passes on.
/// </summary>
public sealed class TicketingClient
{
    private readonly IpcClient _ipc;

    public event Action? Connected;
    public event Action<IpcEvent>? EventReceived;

    /// <summary>The ticket open on screen, if any; events for it raise no notification.</summary>
    public int? CurrentlyViewingTicketId { get; set; }

    public TicketingClient(IpcClient ipc)
    {
        _ipc = ipc;
        // The lambdas read this object's events when they fire, so handlers added after
        // construction are still reached.
        _ipc.Connected += () => Connected?.Invoke();
        _ipc.EventReceived += evt => EventReceived?.Invoke(evt);
    }

    public Task SubscribeAsync(CancellationToken ct) => _ipc.SubscribeAsync<bool>(ct);

    public Task<MachineContext?> GetMachineContextAsync(CancellationToken ct) =>
        _ipc.CallAsync<MachineContext>("machine.context", null, ct);

    /// <summary>
    /// A null reply becomes an empty list, so callers always receive a list.
    /// </summary>
    public async Task<IReadOnlyList<TicketSummary>> ListTicketsAsync(CancellationToken ct) =>
        await _ipc.CallAsync<List<TicketSummary>>("tickets.list", null, ct) ?? new List<TicketSummary>();

    public Task<TicketDetailDto?> OpenTicketAsync(OpenTicketRequest request, CancellationToken ct) =>
        _ipc.CallAsync<TicketDetailDto>("tickets.open", request, ct);

    public Task<TicketDetailDto?> GetAsync(int ticketId, CancellationToken ct) =>
        _ipc.CallAsync<TicketDetailDto>("tickets.get", new { ticketId }, ct);

    public Task<TicketMessageDto?> PostMessageAsync(int ticketId, string body, CancellationToken ct) =>
        _ipc.CallAsync<TicketMessageDto>("tickets.message", new { ticketId, body }, ct);

    public Task<TicketDetailDto?> CloseAsync(int ticketId, CancellationToken ct) =>
        _ipc.CallAsync<TicketDetailDto>("tickets.close", new { ticketId }, ct);
}
