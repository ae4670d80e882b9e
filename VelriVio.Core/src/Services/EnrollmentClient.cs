/*
 * Sends an enrollment code and device identifiers to the backend as a JSON POST and turns the
 * reply into an EnrollOutcome. The constructor fixes the base address, and RedeemAsync returns
 * Success only when a success reply carries a non-empty agent_token.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using VelriVio.Core.Models;

namespace VelriVio.Core.Services;

/// <summary>One-shot enrollment call (POST /api/agent/enroll). No stored token required.
/// Distinct outcomes so the UI can show something actionable: bad/expired code vs. device
/// conflict vs. transient network failure.</summary>
public sealed class EnrollmentClient : IEnrollmentClient
{
    private readonly HttpClient _http;
    private readonly Uri _baseUri;
    private readonly ILogger<EnrollmentClient> _logger;

    public EnrollmentClient(HttpClient http, AgentConfiguration cfg, ILogger<EnrollmentClient> logger)
    {
        _http = http;
        _baseUri = new Uri(cfg.BackendHttpsUrl.TrimEnd('/') + "/");
        _logger = logger;
    }

    public async Task<EnrollOutcome> RedeemAsync(string code, string rustDeskId, string peerId, string hostname, CancellationToken ct)
    {
        var body = new EnrollRequestBody(code, rustDeskId, peerId, hostname);
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUri, "agent/enroll"))
            {
                Content = JsonContent.Create(body),
            };
            using var resp = await _http.SendAsync(msg, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);

            // Order matters here: 409 is checked first, then any 5xx is treated as transient, and
            // every other non-2xx status, such as 400 or 404, counts as an invalid code.
            if (resp.StatusCode == HttpStatusCode.Conflict)
                return new EnrollOutcome(EnrollOutcomeKind.Conflict, null);
            if ((int)resp.StatusCode >= 500)
                return new EnrollOutcome(EnrollOutcomeKind.NetworkError, null);
            if (!resp.IsSuccessStatusCode)
                return new EnrollOutcome(EnrollOutcomeKind.InvalidCode, null);

            var payload = await resp.Content.ReadFromJsonAsync<EnrollResponse>(ct).ConfigureAwait(false);
            if (payload is null || string.IsNullOrEmpty(payload.agent_token))
                return new EnrollOutcome(EnrollOutcomeKind.NetworkError, null);

            return new EnrollOutcome(EnrollOutcomeKind.Success, payload.agent_token);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Enroll HTTP call failed");
            return new EnrollOutcome(EnrollOutcomeKind.NetworkError, null);
        }
    }
}

public sealed record EnrollOutcome(EnrollOutcomeKind Kind, string? AgentToken);
