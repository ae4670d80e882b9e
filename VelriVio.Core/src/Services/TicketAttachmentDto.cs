namespace VelriVio.Core.Services;

/// <summary>
/// Attachment metadata of a support ticket thread message.
/// </summary>
public sealed record TicketAttachmentDto(
    int Id,
    int MessageId,
    string OriginalFilename,
    string MimeType,
    long FileSize,
    bool IsDiagnosticBundle,
    DateTimeOffset CreatedAt);
