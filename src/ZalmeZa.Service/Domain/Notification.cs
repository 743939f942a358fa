/*
 * Defines the persisted records for outgoing notifications, their send attempts and proxy message
 * audits. A Notification holds the channel, addresses, text and an optional file, plus a status
 * that starts at Queued. Each NotificationAttempt points back to its notification by
 * NotificationId. It records success, the provider code, Twilio result fields and the raw request
 * and response payloads. A ProxyMessageAudit records one forwarded request, with its remote
 * response and error details.
 */
namespace ZalmeZa.Service.Domain;

public enum NotificationStatus
{
    Queued,
    Sending,
    Sent,
    Failed
}

public class Notification
{
    /// <summary>
    /// The Id is generated when the object is constructed, so it is known before the row is saved.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Channel { get; set; } = "";
    public string To { get; set; } = "";
    /// <summary>
    /// From, Subject and File are nullable but start as empty strings, so a new notification holds
    /// "" for them rather than null.
    /// </summary>
    public string? From { get; set; } = "";
    public string? Subject { get; set; } = "";
    public string Text { get; set; } = "";
    public string? File { get; set; } = "";
    public bool UseMock { get; set; }

    public NotificationStatus Status { get; set; } = NotificationStatus.Queued;
    /// <summary>
    /// The timestamp is taken when the object is constructed, not when it is inserted.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    public DateTime? LastAttemptAtUtc { get; set; }
    public string? LastError { get; set; }
    public string? ClientRequestJson { get; set; }
}

public class NotificationAttempt
{
    /// <summary>
    /// An int key with no initializer is generated by the database on insert, following Entity
    /// Framework Core conventions.
    /// </summary>
    public int Id { get; set; }
    public Guid NotificationId { get; set; }
    public DateTime AttemptAtUtc { get; set; } = DateTime.UtcNow;
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }

    // Proveedor
    public int? RemoteCode { get; set; }

    // Twilio
    public string? TwilioSid { get; set; }
    public string? TwilioStatus { get; set; }
    public int? TwilioErrorCode { get; set; }
    public string? TwilioErrorType { get; set; }
    public string? TwilioErrorMessage { get; set; }

    // Payloads
    public string? RemoteRequestJson { get; set; }
    public string? RemoteResponseJson { get; set; }
    public string? ClientResponseJson { get; set; }
}

public class ProxyMessageAudit
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string CorrelationId { get; set; } = string.Empty;
    public DateTime StartedAtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// CompletedAtUtc and DurationMs stay null until they are set.
    /// </summary>
    public DateTime? CompletedAtUtc { get; set; }
    public long? DurationMs { get; set; }
    public string HttpMethod { get; set; } = string.Empty;
    public string InboundPath { get; set; } = string.Empty;
    public string? ForwardEndpointUrl { get; set; }
    public string? ContentType { get; set; }
    public long? ContentLength { get; set; }
    public string? Folio { get; set; }
    public string? Numero { get; set; }
    public string? CorreoElectronico { get; set; }
    public string? DestinationNumber { get; set; }
    public string? TwilioSid { get; set; }
    public string? TwilioAuthTokenMasked { get; set; }
    public string? TwilioAuthTokenHash { get; set; }
    public string? TwilioPhone { get; set; }
    public string? FileName { get; set; }
    public long? FileLength { get; set; }
    public bool HasFile { get; set; }
    public int? RemoteStatusCode { get; set; }
    public string? RemoteReasonPhrase { get; set; }
    public string? RemoteContentType { get; set; }
    public string? RemoteResponseBody { get; set; }
    /// <summary>
    /// Because Success is nullable, an audit can be saved before any outcome is recorded.
    /// </summary>
    public bool? Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ExceptionType { get; set; }
}
