/*
 * Sends the agent's ticket requests (open, list, fetch, reply, close, upload) to a backend over
 * HTTPS and turns the replies into UI models. Every public call builds an HttpRequestMessage,
 * which goes to SignRequest and then to EnsureSuccessAsync before its JSON body is read with the
 * shared snake_case options. The exact body bytes are serialized before signing, so the bytes that
 * are hashed are the bytes that are sent. Failures surface as AgentApiException with the status
 * code and the server's detail text.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VelriVio.Core.Ipc;
using Microsoft.Extensions.Logging;
using VelriVio.Core.Models;

namespace VelriVio.Core.Services;

/// HTTPS client used by the agent process to bridge ticket CRUD between
/// the UI and the SelreTec backend (HTTPS, HMAC-signed).
///
/// Auth model: HMAC-SHA256 over a canonical string using the per-device
/// token provided by `IAgentTokenStore`.
public sealed class AgentTicketsClient
{
    private readonly HttpClient _http;
    /// <summary>
    /// Called on every signing rather than cached, so an ID that becomes available later is picked
    /// up without rebuilding the client.
    /// </summary>
    private readonly Func<string> _rustDeskIdProvider;
    private readonly IAgentTokenStore _tokenStore;
    private readonly Uri _baseUri;
    private readonly ILogger<AgentTicketsClient> _logger;

    public AgentTicketsClient(
        HttpClient http,
        Func<string> rustDeskIdProvider,
        IAgentTokenStore tokenStore,
        AgentConfiguration cfg,
        ILogger<AgentTicketsClient> logger)
    {
        _http = http;
        _rustDeskIdProvider = rustDeskIdProvider;
        _tokenStore = tokenStore;
        _baseUri = new Uri(cfg.BackendHttpsUrl.TrimEnd('/') + "/");
        _logger = logger;
    }

    // ── Endpoints ───────────────────────────────────────────────

    public async Task<TicketDetailDto> OpenTicketAsync(OpenTicketRequest req, CancellationToken ct)
    {
        var resp = await PostAsync<OpenTicketRequest, TicketDetailWire>(
            "agent/tickets", req, ct).ConfigureAwait(false);
        // Converts the backend's wire shape into the UI's summary-plus-messages model; see ToUi
        // for null handling.
        return resp.ToUi();
    }

    public Task<TicketListResponse> ListAsync(int skip = 0, int limit = 50, CancellationToken ct = default)
    {
        // With the defaults this requests "agent/tickets?skip=0&limit=50"; the result is
        // deserialized directly with no wire conversion.
        return GetAsync<TicketListResponse>(
            $"agent/tickets?skip={skip}&limit={limit}", ct);
    }

    public async Task<TicketDetailDto> GetAsync(int id, CancellationToken ct)
    {
        var resp = await GetAsync<TicketDetailWire>($"agent/tickets/{id}", ct).ConfigureAwait(false);
        return resp.ToUi();
    }

    public Task<TicketMessageDto> PostMessageAsync(int ticketId, string body, CancellationToken ct)
    {
        return PostAsync<PostMessageBody, TicketMessageDto>(
            $"agent/tickets/{ticketId}/messages",
            new PostMessageBody(body),
            ct);
    }

    public async Task<TicketDetailDto> CloseAsync(int id, CancellationToken ct)
    {
        // EmptyBody serializes to "{}", so the signature hashes those two bytes rather than an
        // empty body.
        var resp = await PostAsync<EmptyBody, TicketDetailWire>(
            $"agent/tickets/{id}/close", new EmptyBody(), ct).ConfigureAwait(false);
        return resp.ToUi();
    }

    public async Task<TicketAttachmentDto> UploadAttachmentAsync(
        int ticketId,
        int messageId,
        string fileName,
        string contentType,
        byte[] data,
        bool isDiagnosticBundle,
        CancellationToken ct)
    {
        var path = $"agent/tickets/{ticketId}/messages/{messageId}/attachments";

        // Format "N" yields 32 hex digits with no dashes, which cannot collide with the text
        // around the parts.
        var boundary = Guid.NewGuid().ToString("N");
        using var ms = new MemoryStream();
        await WriteMultipartAsync(ms, boundary, fileName, contentType, data, isDiagnosticBundle, ct);
        // The multipart body is fully buffered so its exact bytes can be hashed for the signature
        // before sending.
        var content = ms.ToArray();

        using var http = new ByteArrayContent(content);
        http.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("multipart/form-data; boundary=" + boundary);

        using var msg = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUri, path))
        {
            Content = http,
        };
        // Signs the same byte array that was wrapped as content; changing the content after this
        // line would invalidate the signature.
        SignRequest(msg, content);

        using var resp = await _http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(resp, msg, ct).ConfigureAwait(false);
        return await resp.Content.ReadFromJsonAsync<TicketAttachmentDto>(JsonOpts, ct)
                       .ConfigureAwait(false)!;
    }

    // ── Internals ───────────────────────────────────────────────

    private async Task<TResp> PostAsync<TReq, TResp>(string path, TReq body, CancellationToken ct)
    {
        // Serialized once to bytes so the signature and the transmitted body are identical.
        var bodyJson = JsonSerializer.Serialize(body, JsonOpts);
        var bytes = Encoding.UTF8.GetBytes(bodyJson);

        using var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json");

        using var msg = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUri, path))
        {
            Content = content,
        };
        SignRequest(msg, bytes);

        using var resp = await _http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(resp, msg, ct).ConfigureAwait(false);

        var typed = await resp.Content.ReadFromJsonAsync<TResp>(JsonOpts, ct).ConfigureAwait(false);
        // A JSON literal null in a successful response is turned into an exception, so callers
        // never receive null.
        if (typed is null)
            throw new AgentApiException(
                $"Empty response from {path}", (int)resp.StatusCode, null);
        return typed;
    }

    private async Task<T> GetAsync<T>(string path, CancellationToken ct)
    {
        using var msg = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUri, path));
        // GET requests carry no body; the signature hashes an empty byte array.
        SignRequest(msg, Array.Empty<byte>());

        using var resp = await _http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(resp, msg, ct).ConfigureAwait(false);

        var typed = await resp.Content.ReadFromJsonAsync<T>(JsonOpts, ct).ConfigureAwait(false);
        if (typed is null)
            throw new AgentApiException(
                $"Empty response from {path}", (int)resp.StatusCode, null);
        return typed;
    }

    /// <summary>
    /// Throws InvalidOperationException before any network call if the device ID or token is
    /// missing, so no unsigned request is ever sent.
    /// </summary>
    private void SignRequest(HttpRequestMessage msg, byte[] bodyBytes)
    {
        var rustDeskId = _rustDeskIdProvider();
        if (string.IsNullOrEmpty(rustDeskId))
            throw new InvalidOperationException("RustDesk ID not yet available — cannot sign agent request");

        var token = _tokenStore.GetToken();
        if (string.IsNullOrEmpty(token))
            throw new InvalidOperationException("Agent token not provisioned — agent_register has not completed yet");

        // Unix time in whole seconds as decimal text.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        var bodyHashHex = Convert.ToHexString(SHA256.HashData(bodyBytes)).ToLowerInvariant();
        var method = msg.Method.Method.ToUpperInvariant();
        // AbsolutePath carries no query string, so for a list call only the path part is signed,
        // not skip or limit.
        var path = "/api" + msg.RequestUri!.AbsolutePath;
        // Example shape: "GET:/api/<path>:<seconds>:<64 lowercase hex digits>".
        var canonical = $"{method}:{path}:{timestamp}:{bodyHashHex}";
        var sigBytes = Encoding.UTF8.GetBytes(canonical);
        // The HMAC key is the UTF-8 bytes of the token; the result is sent as 64 lowercase hex
        // digits.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(token));
        var sigHex = Convert.ToHexString(hmac.ComputeHash(sigBytes)).ToLowerInvariant();

        msg.Headers.Add("X-RustDesk-ID", rustDeskId);
        msg.Headers.Add("X-Timestamp", timestamp);
        msg.Headers.Add("X-Signature", sigHex);
    }

    private async Task EnsureSuccessAsync(HttpResponseMessage resp, HttpRequestMessage msg, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode) return;

        // The error body is read whole for logging and for the exception; it may be plain text or
        // JSON.
        var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        var detail = TryExtractDetail(raw) ?? raw;
        _logger.LogWarning(
            "Agent ticket API {Method} {Path} returned {Code}: {Detail}",
            msg.Method, msg.RequestUri?.AbsolutePath, (int)resp.StatusCode, detail);
        throw new AgentApiException(detail, (int)resp.StatusCode, raw);
    }

    private static string? TryExtractDetail(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("detail", out var detail))
            {
                // If "detail" is JSON null this returns null; if it is a number or object,
                // GetString throws, the catch swallows it, and the caller falls back to the raw
                // body.
                return detail.GetString();
            }
        }
        catch
        {
            // not JSON — caller falls back to raw text
        }
        return null;
    }

    private static async Task WriteMultipartAsync(
        Stream output,
        string boundary,
        string fileName,
        string contentType,
        byte[] data,
        bool isDiagnosticBundle,
        CancellationToken ct)
    {
        // Multipart parts are separated and ended with CRLF; the file bytes need a trailing CRLF
        // before the next boundary line.
        byte[] crlf = "\r\n"u8.ToArray();

        void WriteText(string s)
        {
            // Synchronous writes suit the MemoryStream the only caller passes in; only the payload
            // and CRLF writes are awaited.
            output.Write(Encoding.UTF8.GetBytes(s));
        }

        WriteText("--" + boundary + "\r\n");
        // The flag part comes first as the plain text "true" or "false".
        WriteText("Content-Disposition: form-data; name=\"is_diagnostic_bundle\"\r\n\r\n");
        WriteText(isDiagnosticBundle ? "true" : "false");
        await output.WriteAsync(crlf, ct).ConfigureAwait(false);

        WriteText("--" + boundary + "\r\n");
        WriteText("Content-Disposition: form-data; name=\"file\"; filename=\"" + fileName + "\"\r\n");
        WriteText("Content-Type: " + contentType + "\r\n\r\n");
        await output.WriteAsync(data, ct).ConfigureAwait(false);
        await output.WriteAsync(crlf, ct).ConfigureAwait(false);

        // The closing boundary has the extra "--" suffix that ends the multipart body.
        WriteText("--" + boundary + "--\r\n");
    }

    /// <summary>
    /// Snake-case naming maps TicketNumber to ticket_number and CreatedAt to created_at; reads are
    /// case-insensitive and null properties are left out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    // ────────────────────────────────────────────────────────────
    // Wire DTOs — internal mirrors of the backend schemas.
    // ────────────────────────────────────────────────────────────

    private sealed record PostMessageBody(string Body);
    /// <summary>
    /// Gives POST endpoints without a payload an object to serialize, so the request still carries
    /// a JSON body.
    /// </summary>
    private sealed record EmptyBody();

    private sealed record TicketDetailWire(
        int Id,
        string TicketNumber,
        string Subject,
        string Status,
        string Priority,
        DateTimeOffset CreatedAt,
        DateTimeOffset? LastMessageAt,
        IReadOnlyList<TicketMessageDto>? Messages)
    {
        /// <summary>
        /// A null ticket number becomes an empty string and missing messages become an empty list,
        /// so the UI model never holds null for these fields.
        /// </summary>
        public TicketDetailDto ToUi()
        {
            var summary = new TicketSummary(
                Id,
                TicketNumber ?? string.Empty,
                Subject,
                Status,
                Priority,
                CreatedAt,
                LastMessageAt);
            return new TicketDetailDto(summary, Messages ?? Array.Empty<TicketMessageDto>());
        }
    }
}

/// <summary>
/// Thrown both for non-success status codes and for successful responses whose JSON is null.
/// </summary>
public sealed class AgentApiException : Exception
{
    public int StatusCode { get; }
    /// <summary>
    /// Holds the unparsed error body; it is null when the exception comes from an empty success
    /// response.
    /// </summary>
    public string? RawBody { get; }

    public AgentApiException(string message, int statusCode, string? rawBody)
        : base(message)
    {
        StatusCode = statusCode;
        RawBody = rawBody;
    }
}

/// <summary>
/// Deserialized as-is from the list endpoint with the shared options, so the JSON fields are items,
/// total, skip and limit.
/// </summary>
public sealed record TicketListResponse(
    IReadOnlyList<TicketSummary> Items,
    int Total,
    int Skip,
    int Limit);
