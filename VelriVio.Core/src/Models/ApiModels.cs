/*
 * Immutable records for an enrollment request body and its token-plus-machine-id response.
 */
using System.Text.Json.Serialization;

namespace VelriVio.Core.Models;

public sealed record EnrollRequestBody(
    string code,
    string rustdesk_id,
    string peer_id,
    string hostname);

public sealed record EnrollResponse(string agent_token, int machine_id);
