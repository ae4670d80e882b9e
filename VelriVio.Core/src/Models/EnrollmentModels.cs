/*
 * Two immutable records whose properties System.Text.Json maps to fixed camelCase JSON names, for
 * enrollment status and enroll results.
 */
using System.Text.Json.Serialization;

namespace VelriVio.Core.Models;

public sealed record EnrollmentStatusDto(
    [property: JsonPropertyName("enrolled")] bool Enrolled,
    [property: JsonPropertyName("rustDeskId")] string? RustDeskId);

public sealed record EnrollResultDto(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("error")] string? Error);
