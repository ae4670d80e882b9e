// Stand-in for the support backend (a server that commands machines): the agent's REST routes
// in memory, with signatures checked, the agent WebSocket, and the support side for runs by hand.
// Not the real backend.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelriVio.Stubs.Backend;

public static class StubBackend
{
    public static async Task Main(string[] args) => await Build(args).RunAsync();

    /// <summary>
    /// Settings: Urls (default http://127.0.0.1:5080) and EnrollmentCodes (comma-separated,
    /// each redeemable once), e.g. <c>--urls=http://127.0.0.1:5080 --EnrollmentCodes=ABC123</c>.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var state = new BackendState((builder.Configuration["EnrollmentCodes"] ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        var app = builder.Build();
        app.UseWebSockets();

        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/agent/tickets") && !await SignatureValidAsync(ctx, state))
            {
                await Detail(401, "Invalid or missing signature").ExecuteAsync(ctx);
                return;
            }
            await next();
        });

        app.MapPost("/agent/enroll", (EnrollBody body) =>
        {
            lock (state)
            {
                if (!state.Codes.Remove(body.Code ?? "")) return Detail(404, "Unknown or used enrollment code");
                if (state.Machines.ContainsKey(body.RustdeskId ?? ""))
                {
                    state.Codes.Add(body.Code!);
                    return Detail(409, "This RustDesk ID is enrolled already");
                }
                var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
                state.Machines[body.RustdeskId!] = token;
                app.Logger.LogInformation("Enrolled {RustDeskId} ({Host})", body.RustdeskId, body.Hostname);
                return Results.Ok(new { agent_token = token, machine_id = state.Machines.Count });
            }
        });

        app.MapPost("/agent/tickets", (OpenBody body, HttpRequest req) =>
        {
            lock (state)
            {
                var id = state.Tickets.Count + 1;
                var ticket = new Ticket(id, $"TCK-{id:D4}", Machine(req), body.Subject, "OPEN", body.Priority ?? "MEDIUM",
                    body.Category, body.ContactName, body.ContactEmail, DateTimeOffset.UtcNow);
                ticket.Messages.Add(new Message(state.NextMessageId++, "CLIENT", body.Body, DateTimeOffset.UtcNow));
                state.Tickets.Add(ticket);
                return Results.Ok(ticket.Detail());
            }
        });
        app.MapGet("/agent/tickets", (HttpRequest req, int skip = 0, int limit = 50) =>
        {
            lock (state)
            {
                var mine = state.Tickets.Where(t => t.Machine == Machine(req)).OrderByDescending(t => t.LastMessageAt).ToList();
                return Results.Ok(new { items = mine.Skip(skip).Take(limit).Select(t => t.Summary()), total = mine.Count, skip, limit });
            }
        });
        app.MapGet("/agent/tickets/{id:int}", (int id, HttpRequest req) =>
            WithTicket(state, id, Machine(req), t => Results.Ok(t.Detail())));
        app.MapPost("/agent/tickets/{id:int}/messages", (int id, MessageBody body, HttpRequest req) =>
            WithTicket(state, id, Machine(req), t => Results.Ok(t.Add(state, "CLIENT", body.Body))));
        app.MapPost("/agent/tickets/{id:int}/close", (int id, HttpRequest req) => WithTicket(state, id, Machine(req), t =>
        {
            t.Status = "RESOLVED";
            return Results.Ok(t.Detail());
        }));
        app.MapPost("/agent/tickets/{id:int}/messages/{messageId:int}/attachments", async (int id, int messageId, HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            var file = form.Files["file"];
            if (file is null) return Detail(422, "file is required");
            using var data = new MemoryStream();
            await file.CopyToAsync(data);
            return WithTicket(state, id, Machine(req), t =>
            {
                if (t.Messages.All(m => m.Id != messageId)) return Detail(404, "Message not found");
                var attachment = new Attachment(state.Attachments.Count + 1, messageId, file.FileName, file.ContentType,
                    data.Length, form["is_diagnostic_bundle"] == "true", DateTimeOffset.UtcNow, data.ToArray());
                state.Attachments.Add(attachment);
                t.Attachments.Add(attachment);
                return Results.Ok(attachment);
            });
        });

        // Support side, for runs by hand and tests.
        app.MapGet("/support/tickets", () => { lock (state) return Results.Ok(state.Tickets.Select(t => t.Full())); });
        app.MapGet("/support/attachments/{id:int}", (int id) =>
        {
            lock (state)
            {
                var a = state.Attachments.FirstOrDefault(x => x.Id == id);
                return a is null ? Detail(404, "Attachment not found") : Results.File(a.Data, a.MimeType, a.OriginalFilename);
            }
        });
        app.MapPost("/support/tickets/{id:int}/reply", async (int id, MessageBody body) =>
        {
            var result = WithTicket(state, id, null, t => Results.Ok(t.Add(state, "ADMIN", body.Body)));
            await PushTicketEventAsync(state, id, "ticket.message_added");
            return result;
        });
        app.MapPost("/support/tickets/{id:int}/status", async (int id, StatusBody body) =>
        {
            var result = WithTicket(state, id, null, t =>
            {
                t.Status = body.Status;
                return Results.Ok(t.Summary());
            });
            await PushTicketEventAsync(state, id, "ticket.status_changed");
            return result;
        });

        // The agent's WebSocket, opened with X-RustDesk-ID and its token as a bearer.
        app.Map("/agent/ws", async ctx =>
        {
            var machine = Machine(ctx.Request);
            string? token;
            lock (state) state.Machines.TryGetValue(machine, out token);
            if (!ctx.WebSockets.IsWebSocketRequest || token is null || ctx.Request.Headers.Authorization != "Bearer " + token)
            {
                await Detail(401, "Invalid agent credentials").ExecuteAsync(ctx);
                return;
            }
            using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            var agent = new AgentSocket(socket);
            state.Sockets[machine] = agent;
            app.Logger.LogInformation("Agent {RustDeskId} connected", machine);
            await agent.ReceiveAsync(ctx.RequestAborted);
            state.Sockets.TryRemove(new(machine, agent));
        });

        // Sends a generic_command to the connected agent (the one named by rustdesk_id, or the first)
        // and returns its command_result's data.
        app.MapPost("/support/commands", async (CommandBody body) =>
        {
            var agent = body.RustdeskId is { } id ? state.Sockets.GetValueOrDefault(id) : state.Sockets.Values.FirstOrDefault();
            if (agent is null) return Detail(404, "No agent connected");
            var commandId = Guid.NewGuid().ToString("N");
            var result = await agent.CommandAsync(commandId, new { command_id = commandId, command_name = body.CommandName, args = body.Args });
            return result is null ? Detail(504, "The agent did not answer in time") : Results.Json(result);
        });
        return app;
    }

    private static async Task PushTicketEventAsync(BackendState state, int ticketId, string type)
    {
        string? machine;
        lock (state) machine = state.Tickets.FirstOrDefault(t => t.Id == ticketId)?.Machine;
        if (machine is not null && state.Sockets.TryGetValue(machine, out var agent))
            await agent.SendAsync(new { type, data = new { ticketId } });
    }

    private static IResult Detail(int status, string detail) => Results.Json(new { detail }, statusCode: status);

    private static string Machine(HttpRequest req) => req.Headers["X-RustDesk-ID"].ToString();

    private static IResult WithTicket(BackendState state, int id, string? machine, Func<Ticket, IResult> act)
    {
        lock (state)
        {
            var t = state.Tickets.FirstOrDefault(x => x.Id == id && (machine is null || x.Machine == machine));
            return t is null ? Detail(404, "Ticket not found") : act(t);
        }
    }

    /// <summary>HMAC-SHA256, keyed by the machine's token, of METHOD:/api{path}:{seconds}:{sha256 hex of the body}.</summary>
    private static async Task<bool> SignatureValidAsync(HttpContext ctx, BackendState state)
    {
        var req = ctx.Request;
        string? token;
        lock (state) state.Machines.TryGetValue(Machine(req), out token);
        if (token is null || !long.TryParse(req.Headers["X-Timestamp"], out var seconds)
            || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds) > 300)
            return false;

        req.EnableBuffering();
        using var body = new MemoryStream();
        await req.Body.CopyToAsync(body);
        req.Body.Position = 0;
        var canonical = $"{req.Method}:/api{req.Path}:{seconds}:{Convert.ToHexStringLower(SHA256.HashData(body.ToArray()))}";
        var expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(canonical));
        try { return CryptographicOperations.FixedTimeEquals(expected, Convert.FromHexString(req.Headers["X-Signature"].ToString())); }
        catch (FormatException) { return false; }
    }

    private sealed class BackendState(IEnumerable<string> codes)
    {
        public HashSet<string> Codes { get; } = new(codes);
        public Dictionary<string, string> Machines { get; } = new();
        public List<Ticket> Tickets { get; } = new();
        public List<Attachment> Attachments { get; } = new();
        public int NextMessageId = 1;
        public ConcurrentDictionary<string, AgentSocket> Sockets { get; } = new();
    }

    /// <summary>One agent's WebSocket: sends messages and matches command_result replies by command_id.</summary>
    private sealed class AgentSocket(WebSocket socket)
    {
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _pending = new();

        public async Task SendAsync(object message)
        {
            await _sendLock.WaitAsync();
            try { await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, default); }
            finally { _sendLock.Release(); }
        }

        public async Task<JsonElement?> CommandAsync(string commandId, object data)
        {
            var reply = _pending[commandId] = new(TaskCreationOptions.RunContinuationsAsynchronously);
            await SendAsync(new { type = "generic_command", data });
            try { return await reply.Task.WaitAsync(TimeSpan.FromMinutes(2)); }
            catch (TimeoutException) { return null; }
            finally { _pending.TryRemove(commandId, out _); }
        }

        public async Task ReceiveAsync(CancellationToken ct)
        {
            var buffer = new byte[64 * 1024];
            using var text = new MemoryStream();
            try
            {
                while (true)
                {
                    var r = await socket.ReceiveAsync(buffer, ct);
                    if (r.MessageType == WebSocketMessageType.Close) return;
                    text.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    var message = JsonDocument.Parse(text.ToArray()).RootElement;
                    text.SetLength(0);
                    if (message.GetProperty("type").GetString() == "command_result"
                        && _pending.TryGetValue(message.GetProperty("data").GetProperty("command_id").GetString()!, out var reply))
                        reply.TrySetResult(message.GetProperty("data"));
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
        }
    }

    private sealed record EnrollBody(string? Code, string? RustdeskId, string? PeerId, string? Hostname);
    private sealed record OpenBody(string Subject, string Body, string? Priority, string? Category, string? ContactName, string? ContactEmail);
    private sealed record MessageBody(string Body);
    private sealed record StatusBody(string Status);
    private sealed record CommandBody(string CommandName, JsonElement? Args, string? RustdeskId);

    public sealed record Message(int Id, string AuthorType, string Body, DateTimeOffset CreatedAt);

    public sealed record Attachment(int Id, int MessageId, string OriginalFilename, string MimeType, long FileSize,
        bool IsDiagnosticBundle, DateTimeOffset CreatedAt, [property: JsonIgnore] byte[] Data);

    private sealed class Ticket(int id, string number, string machine, string subject, string status, string priority,
        string? category, string? contactName, string? contactEmail, DateTimeOffset createdAt)
    {
        public int Id => id;
        public string Machine => machine;
        public string Status { get; set; } = status;
        public List<Message> Messages { get; } = new();
        public List<Attachment> Attachments { get; } = new();
        public DateTimeOffset LastMessageAt => Messages.Max(m => m.CreatedAt);

        public Message Add(BackendState state, string author, string body)
        {
            var message = new Message(state.NextMessageId++, author, body, DateTimeOffset.UtcNow);
            Messages.Add(message);
            return message;
        }

        public object Summary() => new
        {
            id, ticket_number = number, subject, status = Status, priority, created_at = createdAt, last_message_at = LastMessageAt,
        };
        public object Detail() => new
        {
            id, ticket_number = number, subject, status = Status, priority, created_at = createdAt, last_message_at = LastMessageAt,
            messages = Messages,
        };
        public object Full() => new
        {
            id, ticket_number = number, rustdesk_id = machine, subject, status = Status, priority, category,
            contact_name = contactName, contact_email = contactEmail, created_at = createdAt, messages = Messages, attachments = Attachments,
        };
    }
}
