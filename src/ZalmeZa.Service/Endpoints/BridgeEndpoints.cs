/*
 * Exposes the bridge's HTTP endpoints: one queues a notification for later delivery, and the
 * others send a notification straight to the remote messaging API and record the outcome. The send
 * handlers work the same way. They validate the request, refuse to run while processing is paused,
 * save a notification, call the messaging client, store an attempt with the raw request and
 * response JSON, and then update the notification. The private helpers below support a multipart
 * proxy path. They validate the form, read limits from configuration, mask and hash the auth token
 * for auditing, detect forwarding loops, copy remote headers, and record metrics and audit rows.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using ZalmeZa.Service.Data;
using ZalmeZa.Service.Domain;
using ZalmeZa.Service.Services;
using System.Text;
using System.Text.Json;
using System.Diagnostics.Metrics;
using System.Diagnostics;
using System.Net.Mail;
using System.Security.Cryptography;

namespace ZalmeZa.Service.Endpoints;

public static partial class BridgeEndpoints
{
    /// <summary>
    /// Name of the header that carries the correlation id used to tie a proxied request to its
    /// audit row.
    /// </summary>
    private const string CorrelationIdHeaderName = "x-correlation-id";
    /// <summary>
    /// Used when MessagingApi:ProxyTimeoutSeconds is missing, zero or negative.
    /// </summary>
    private const int DefaultProxyTimeoutSeconds = 30;
    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes, used when no positive maximum file size is configured.
    /// </summary>
    private const long DefaultProxyMaxFileSizeBytes = 10 * 1024 * 1024;
    /// <summary>
    /// Form fields that ValidateProxyForm requires to be present and not blank; any missing ones
    /// are listed together in one error message.
    /// </summary>
    private static readonly string[] RequiredProxyFields =
    [
        "folio",
        "numero",
        "correoElectronico",
        "destinationNumber",
        "twilioSID",
        "twilioAuthToken",
        "twilioPhone"
    ];
    /// <summary>
    /// Fallback allow-lists of lower-case values, in the same form GetConfiguredValues produces, so
    /// lookups match configured lists.
    /// </summary>
    private static readonly string[] DefaultAllowedFileContentTypes = ["application/pdf"];
    private static readonly string[] DefaultAllowedFileExtensions = [".pdf"];
    /// <summary>
    /// A single static meter shared by all requests; the counters and histogram below are created
    /// once from it.
    /// </summary>
    private static readonly Meter ProxyMeter = new("ZalmeZa.Proxy", "1.0.0");
    private static readonly Counter<long> ProxyRequestCounter = ProxyMeter.CreateCounter<long>("twilio_template_proxy_requests_total");
    private static readonly Counter<long> ProxyOutcomeCounter = ProxyMeter.CreateCounter<long>("twilio_template_proxy_outcomes_total");
    /// <summary>
    /// Latency is recorded in milliseconds, and it carries the same outcome and status tags as the
    /// outcome counter.
    /// </summary>
    private static readonly Histogram<double> ProxyLatencyHistogram = ProxyMeter.CreateHistogram<double>("twilio_template_proxy_latency_ms");

    /// <summary>
    /// Registers the routes on the given group and returns the same group so the caller can keep
    /// chaining. Both /twilio/send and /twilio/sendv2 are bound to the v2 handler, and only
    /// /twilio/sendv1 reaches the first handler.
    /// </summary>
    public static RouteGroupBuilder Map(RouteGroupBuilder group)
    {
        group.MapPost("/messages/send", SendMessage)
            .WithName("Bridge_SendMessage")
            .WithSummary("Encola una notificación para envío.");
        group.MapPost("/twilio/send", SendTwilioMessagev2)
            .WithName("Bridge_SendTwilioMessage")
            .WithSummary("Envía una notificación directamente al servicio remoto, version 2.");
        group.MapPost("/twilio/sendv1", SendTwilioMessage)
            .WithName("Bridge_SendTwilioMessage_v1")
            .WithSummary("Envía una notificación directamente al servicio remoto, version 1.");
        group.MapPost("/twilio/sendv2", SendTwilioMessagev2)
            .WithName("Bridge_SendTwilioMessage_v2")
            .WithSummary("Envía una notificación directamente al servicio remoto, version 2.");
        group.MapPost("/twilio/send-template", SendTwilioTemplateProxy)
            .WithName("Bridge_SendTwilioTemplateProxy")
            .WithSummary("Reenvía multipart/form-data al endpoint remoto send-template.");
        return group;
    }

    /// <summary>
    /// Only stores the notification as Queued and returns its id. No remote call is made here, so
    /// delivery depends on whatever later reads queued notifications.
    /// </summary>
    public static async Task<Results<Ok<SendMessageResponse>, BadRequest<string>>> SendMessage(
        SendMessageRequest request,
        MessagingDbContext db,
    ILogger<BridgeEndpointsLog> logger,
        CancellationToken cancellationToken)
    {
        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation(
                "Bridge_SendMessage recibido. Channel={Channel}, To={To}, File={File}",
                request.Channel,
                request.To,
                request.File ?? "(null)");
        }

        // Channel and To are the only required fields; Text is stored as given.
        if (string.IsNullOrWhiteSpace(request.Channel) || string.IsNullOrWhiteSpace(request.To))
            return TypedResults.BadRequest("Channel y To son requeridos.");

        var notification = new Notification
        {
            Channel = request.Channel,
            To = request.To,
            From = request.From ?? string.Empty,
            Subject = request.Subject ?? string.Empty,
            Text = request.Text,
            File = request.File ?? string.Empty,
            Status = NotificationStatus.Queued,
            ClientRequestJson = JsonSerializer.Serialize(request)
        };

        db.Notifications.Add(notification);
        // The response below reads Id and CreatedAtUtc from the entity, so it is built only after
        // the save.
        await db.SaveChangesAsync(cancellationToken);

        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation(
                "Notification encolada. NotificationId={NotificationId}, Channel={Channel}, To={To}",
                notification.Id,
                notification.Channel,
                notification.To);
        }

        var response = new SendMessageResponse(notification.Id, notification.Channel, notification.Status.ToString(), notification.CreatedAtUtc);
        return TypedResults.Ok(response);
    }

    /// <summary>
    /// Sends one message synchronously and keeps a full audit trail. The notification is saved as
    /// Sending before the remote call. The call's result becomes a NotificationAttempt, and the
    /// notification moves to Sent or Failed in a second save. The reply is 200 whenever the remote
    /// API returned a body, even if that body reports failure, and 400 when no body came back.
    /// </summary>
    public static async Task<Results<Ok<SendTwilioMessageResponse>, BadRequest<string>, Conflict<string>>> SendTwilioMessage(
    SendTwilioMessageRequest request,
    IMessagingApiClient messagingApiClient,
    MessagingDbContext db,
    ProcessingState processingState,
    ILogger<BridgeEndpointsLog> logger,
    CancellationToken cancellationToken)
    {
        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation(
                "Bridge_SendTwilioMessage recibido. To={To}, Subject={Subject}, Channel={Channel}, UseMock={UseMock}, File={File}",
                request.To,
                request.Subject ?? string.Empty,
                request.Channel ?? "whatsapp",
                request.UseMock,
                request.File ?? "(null)");
        }

        // The v1 contract requires To and Text, while v2 requires To and Subject.
        if (string.IsNullOrWhiteSpace(request.To) || string.IsNullOrWhiteSpace(request.Text))
            return TypedResults.BadRequest("Los campos To y Text son requeridos.");

        // While processing is paused the request is refused with 409 before anything is written,
        // so no notification row is created.
        if (processingState.IsPaused)
            return TypedResults.Conflict("El procesamiento se encuentra pausado.");

        // A missing UseMock means a real send.
        var forceMock = request.UseMock ?? false;

        var notification = new Notification
        {
            Channel = request.Channel ?? "whatsapp",
            UseMock = forceMock,
            To = request.To,
            From = request.From ?? string.Empty,
            Subject = request.Subject ?? string.Empty,
            Text = request.Text,
            File = request.File ?? string.Empty,
            Status = NotificationStatus.Sending,
            CreatedAtUtc = DateTime.UtcNow,
            ClientRequestJson = JsonSerializer.Serialize(request)
        };

        // Saving first lets the attempt below reference notification.Id, and leaves a Sending row
        // in the database even if the remote call throws.
        db.Notifications.Add(notification);
        await db.SaveChangesAsync(cancellationToken);

        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation(
                "Notification creada para envío directo. NotificationId={NotificationId}, UseMock={UseMock}",
                notification.Id,
                notification.UseMock);
        }

        var payload = messagingApiClient.CreatePayload(request.To, request.Text, request.Subject);
        // This anonymous object is serialized for the audit only. It records what was handed to
        // the client, which is the payload plus the file reference.
        var remoteRequest = new { Payload = payload, File = request.File };
        var remoteRequestJson = JsonSerializer.Serialize(remoteRequest);

        MessagingResponse? apiResponse = null;
        string? error;
        bool success;
        // Any exception from the client becomes a failed attempt with the exception message as the
        // error. apiResponse then stays null, so the handler ends with 400 instead of throwing.
        try
        {
            (success, error, apiResponse) = await messagingApiClient.SendAsync(payload, request.File, forceMock, cancellationToken);
        }
        catch (Exception ex)
        {
            success = false;
            error = ex.Message;
        }

        string? remoteResponseJson = null;
        // Remote and client response JSON stay null when the client returned no response object,
        // and the attempt stores those nulls.
        if (apiResponse is not null)
            remoteResponseJson = JsonSerializer.Serialize(apiResponse);

        SendTwilioMessageResponse? clientResponse = null;
        string? clientResponseJson = null;
        if (apiResponse is not null)
        {
            clientResponse = new SendTwilioMessageResponse(
                apiResponse.Success,
                apiResponse.Code,
                apiResponse.Message ?? string.Empty,
                apiResponse.TwilioSid,
                apiResponse.TwilioStatus,
                apiResponse.TwilioErrorCode,
                apiResponse.TwilioErrorType,
                apiResponse.TwilioErrorMessage,
                apiResponse.MissingFields);
            clientResponseJson = JsonSerializer.Serialize(clientResponse);
        }

        // The Twilio fields are copied with null propagation, so an attempt without a remote
        // response still saves with its success flag and error text.
        var attempt = new NotificationAttempt
        {
            NotificationId = notification.Id,
            AttemptAtUtc = DateTime.UtcNow,
            Success = success,
            ErrorMessage = error,
            RemoteCode = apiResponse?.Code,
            TwilioSid = apiResponse?.TwilioSid,
            TwilioStatus = apiResponse?.TwilioStatus,
            TwilioErrorCode = apiResponse?.TwilioErrorCode,
            TwilioErrorType = apiResponse?.TwilioErrorType,
            TwilioErrorMessage = apiResponse?.TwilioErrorMessage,
            RemoteRequestJson = remoteRequestJson,
            RemoteResponseJson = remoteResponseJson,
            ClientResponseJson = clientResponseJson
        };

        db.Attempts.Add(attempt);
        notification.LastAttemptAtUtc = DateTime.UtcNow;
        // The stored status comes from the success value returned by the client, not from
        // apiResponse.Success, though the reply below passes apiResponse.Success through to the
        // caller.
        notification.Status = success ? NotificationStatus.Sent : NotificationStatus.Failed;
        notification.LastError = error;
        // The attempt insert and the notification update are committed together in this one save.
        await db.SaveChangesAsync(cancellationToken);

        if (apiResponse is not null)
            return TypedResults.Ok(new SendTwilioMessageResponse(
                apiResponse.Success,
                apiResponse.Code,
                apiResponse.Message ?? string.Empty,
                apiResponse.TwilioSid,
                apiResponse.TwilioStatus,
                apiResponse.TwilioErrorCode,
                apiResponse.TwilioErrorType,
                apiResponse.TwilioErrorMessage,
                apiResponse.MissingFields));

        // This is reached only when no response object exists. The error text is used if there is
        // one, otherwise a fixed message is returned.
        return TypedResults.BadRequest(error ?? "Respuesta vacía del API remoto.");
    }

    /// <summary>
    /// Same flow as SendTwilioMessage, but for the v2 contract: Subject carries the folio and is
    /// required, Text may be omitted, and the payload also includes From.
    /// </summary>
    public static async Task<Results<Ok<SendTwilioMessageResponse>, BadRequest<string>, Conflict<string>>> SendTwilioMessagev2(
        SendTwilioMessageRequest request,
        IMessagingApiClient messagingApiClient,
        MessagingDbContext db,
        ProcessingState processingState,
        ILogger<BridgeEndpointsLog> logger,
        CancellationToken cancellationToken)
    {
        // In this log call the Folio placeholder receives Subject and the Email placeholder
        // receives Text, matching how this version uses those request fields.
        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation(
                "Bridge_SendTwilioMessage_v2 recibido. To={To}, Folio={Folio}, Email={Email}, From={From}, Channel={Channel}, UseMock={UseMock}, File={File}",
                request.To,
                request.Subject,
                request.Text ?? string.Empty,
                request.From,
                request.Channel ?? "whatsapp",
                request.UseMock,
                request.File ?? "(null)");
        }

        // Text is not required here. It is saved as an empty string when null.
        if (string.IsNullOrWhiteSpace(request.To) || string.IsNullOrWhiteSpace(request.Subject))
            return TypedResults.BadRequest("Los campos To y Subject (Folio) son requeridos.");

        if (processingState.IsPaused)
            return TypedResults.Conflict("El procesamiento se encuentra pausado.");

        var forceMock = request.UseMock ?? false;

        var notification = new Notification
        {
            Channel = request.Channel ?? "whatsapp",
            UseMock = forceMock,
            To = request.To,
            From = request.From ?? string.Empty,
            Subject = request.Subject,
            Text = request.Text ?? string.Empty,
            File = request.File ?? string.Empty,
            Status = NotificationStatus.Sending,
            CreatedAtUtc = DateTime.UtcNow,
            ClientRequestJson = JsonSerializer.Serialize(request)
        };

        db.Notifications.Add(notification);
        await db.SaveChangesAsync(cancellationToken);

        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation(
                "Notification creada para envío directo. NotificationId={NotificationId}, UseMock={UseMock}",
                notification.Id,
                notification.UseMock);
        }

        // From is passed as given, which may be null, while the stored notification uses an empty
        // string for a missing From.
        var payload = messagingApiClient.CreatePayloadv2(request.To, request.Text, request.Subject, request.From);
        var remoteRequest = new { Payload = payload, File = request.File };
        var remoteRequestJson = JsonSerializer.Serialize(remoteRequest);

        MessagingResponse? apiResponse = null;
        string? error;
        bool success;
        try
        {
            (success, error, apiResponse) = await messagingApiClient.SendAsyncv2(payload, request.File, forceMock, 2, cancellationToken);
        }
        catch (Exception ex)
        {
            success = false;
            error = ex.Message;
        }

        string? remoteResponseJson = null;
        if (apiResponse is not null)
            remoteResponseJson = JsonSerializer.Serialize(apiResponse);

        // Mirrors v1. The client-facing DTO is serialized for the attempt row, and an equal DTO is
        // built again for the reply.
        SendTwilioMessageResponse? clientResponse = null;
        string? clientResponseJson = null;
        if (apiResponse is not null)
        {
            clientResponse = new SendTwilioMessageResponse(
                apiResponse.Success,
                apiResponse.Code,
                apiResponse.Message ?? string.Empty,
                apiResponse.TwilioSid,
                apiResponse.TwilioStatus,
                apiResponse.TwilioErrorCode,
                apiResponse.TwilioErrorType,
                apiResponse.TwilioErrorMessage,
                apiResponse.MissingFields);
            clientResponseJson = JsonSerializer.Serialize(clientResponse);
        }

        var attempt = new NotificationAttempt
        {
            NotificationId = notification.Id,
            AttemptAtUtc = DateTime.UtcNow,
            Success = success,
            ErrorMessage = error,
            RemoteCode = apiResponse?.Code,
            TwilioSid = apiResponse?.TwilioSid,
            TwilioStatus = apiResponse?.TwilioStatus,
            TwilioErrorCode = apiResponse?.TwilioErrorCode,
            TwilioErrorType = apiResponse?.TwilioErrorType,
            TwilioErrorMessage = apiResponse?.TwilioErrorMessage,
            RemoteRequestJson = remoteRequestJson,
            RemoteResponseJson = remoteResponseJson,
            ClientResponseJson = clientResponseJson
        };

        db.Attempts.Add(attempt);
        notification.LastAttemptAtUtc = DateTime.UtcNow;
        notification.Status = success ? NotificationStatus.Sent : NotificationStatus.Failed;
        notification.LastError = error;
        await db.SaveChangesAsync(cancellationToken);

        // As in v1, any returned response object yields 200 and its own Success flag tells the
        // caller whether delivery worked.
        if (apiResponse is not null)
            return TypedResults.Ok(new SendTwilioMessageResponse(
                apiResponse.Success,
                apiResponse.Code,
                apiResponse.Message ?? string.Empty,
                apiResponse.TwilioSid,
                apiResponse.TwilioStatus,
                apiResponse.TwilioErrorCode,
                apiResponse.TwilioErrorType,
                apiResponse.TwilioErrorMessage,
                apiResponse.MissingFields));

        return TypedResults.BadRequest(error ?? "Respuesta vacía del API remoto.");
    }

    /// <summary>
    /// Copies the remote response's headers, then its content headers, onto the outgoing response.
    /// Assignment replaces rather than appends, so a name found in both collections ends with the
    /// content header's values.
    /// </summary>
    private static void CopyProxyHeaders(HttpResponseMessage outboundResponse, HttpResponse response)
    {
        foreach (var header in outboundResponse.Headers)
        {
            if (ShouldSkipResponseHeader(header.Key))
            {
                continue;
            }

            response.Headers[header.Key] = header.Value.ToArray();
        }

        foreach (var header in outboundResponse.Content.Headers)
        {
            if (ShouldSkipResponseHeader(header.Key))
            {
                continue;
            }

            response.Headers[header.Key] = header.Value.ToArray();
        }
    }

    /// <summary>
    /// Content-Length, Transfer-Encoding and Content-Type are kept out of the header copy; the
    /// comparison ignores case, so any casing from the remote server is caught.
    /// </summary>
    private static bool ShouldSkipResponseHeader(string headerName)
    {
        return headerName.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
            || headerName.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)
            || headerName.Equals("Content-Type", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes a plain-text UTF-8 body with the given status. The status and content type must be
    /// set before WriteAsync starts the response, because headers cannot change after that.
    /// </summary>
    private static async Task WriteProxyErrorAsync(
        HttpResponse response,
        int statusCode,
        string message,
        CancellationToken cancellationToken)
    {
        response.StatusCode = statusCode;
        response.ContentType = "text/plain; charset=utf-8";
        await response.WriteAsync(message, cancellationToken);
    }

    /// <summary>
    /// Builds the initial audit record from the request and the optional form. With a null form,
    /// every form-derived field is null and HasFile is false. The raw auth token is never stored;
    /// only its masked form and SHA-256 hash are kept.
    /// </summary>
    private static ProxyMessageAudit CreateProxyMessageAudit(
        HttpRequest request,
        IFormCollection? form,
        string correlationId,
        string? forwardEndpoint,
        DateTime startedAtUtc)
    {
        var file = form?.Files.GetFile("file");
        var tokenValue = form?["twilioAuthToken"].FirstOrDefault();
        var fileName = file?.FileName;
        // When the uploaded file has no name, or no file was uploaded, the separate fileName form
        // field is used instead.
        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = form?["fileName"].FirstOrDefault();
        }

        return new ProxyMessageAudit
        {
            StartedAtUtc = startedAtUtc,
            CorrelationId = correlationId,
            HttpMethod = request.Method,
            InboundPath = request.Path.Value ?? string.Empty,
            ForwardEndpointUrl = forwardEndpoint,
            ContentType = request.ContentType,
            ContentLength = request.ContentLength,
            Folio = form?["folio"].FirstOrDefault(),
            Numero = form?["numero"].FirstOrDefault(),
            CorreoElectronico = form?["correoElectronico"].FirstOrDefault(),
            DestinationNumber = form?["destinationNumber"].FirstOrDefault(),
            TwilioSid = form?["twilioSID"].FirstOrDefault(),
            TwilioAuthTokenMasked = MaskSensitiveValue(tokenValue),
            TwilioAuthTokenHash = ComputeSha256(tokenValue),
            TwilioPhone = form?["twilioPhone"].FirstOrDefault(),
            FileName = fileName,
            FileLength = file?.Length,
            HasFile = file is not null
        };
    }

    /// <summary>
    /// Keeps only the last four characters visible. For example, a 10-character value becomes six
    /// asterisks followed by its last four characters. Values of four characters or fewer are fully
    /// masked, so a three-character value becomes three asterisks, and blank input gives null.
    /// </summary>
    private static string? MaskSensitiveValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (value.Length <= 4)
        {
            return new string('*', value.Length);
        }

        return new string('*', value.Length - 4) + value[^4..];
    }

    /// <summary>
    /// Returns the SHA-256 of the UTF-8 bytes as 64 upper-case hex characters, which lets two
    /// audits be matched on the same token without storing it. Blank input gives null.
    /// </summary>
    private static string? ComputeSha256(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// An empty body gives null rather than an empty string. When a charset is given but the
    /// runtime does not recognize it, GetEncoding throws, the catch swallows it, and the body is
    /// decoded as UTF-8.
    /// </summary>
    private static string? DecodeResponseBody(byte[] responseBody, string? charset)
    {
        if (responseBody.Length == 0)
        {
            return null;
        }

        try
        {
            if (!string.IsNullOrWhiteSpace(charset))
            {
                return Encoding.GetEncoding(charset).GetString(responseBody);
            }
        }
        catch
        {
            // ignore invalid charset and fall back to UTF-8
        }

        return Encoding.UTF8.GetString(responseBody);
    }

    /// <summary>
    /// For example, a status of 502 with the body "timeout" gives "HTTP 502: timeout", and a blank
    /// body gives just "HTTP 502".
    /// </summary>
    private static string BuildRemoteErrorMessage(int statusCode, string? responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return $"HTTP {statusCode}";
        }

        return $"HTTP {statusCode}: {responseBody}";
    }

    /// <summary>
    /// Positive values are capped at 300 seconds. For example, 600 gives 300, 45 gives 45, and 0, a
    /// negative number or a missing key gives 30.
    /// </summary>
    private static int GetProxyTimeoutSeconds(IConfiguration configuration)
    {
        var configuredTimeout = configuration.GetValue<int?>("MessagingApi:ProxyTimeoutSeconds");
        return configuredTimeout is > 0
            ? Math.Min(configuredTimeout.Value, 300)
            : DefaultProxyTimeoutSeconds;
    }

    /// <summary>
    /// There is no upper cap here; any positive configured value is used as is, and anything else
    /// falls back to 10 MiB.
    /// </summary>
    private static long GetProxyMaxFileSizeBytes(IConfiguration configuration)
    {
        var configuredMaxFileSizeBytes = configuration.GetValue<long?>("MessagingApi:ProxyMaxFileSizeBytes");
        return configuredMaxFileSizeBytes is > 0
            ? configuredMaxFileSizeBytes.Value
            : DefaultProxyMaxFileSizeBytes;
    }

    /// <summary>
    /// A comma-separated setting replaces the fallback list entirely; it does not add to it. For
    /// example, " .PDF, .png ,," becomes {".pdf", ".png"}. Entries are lower-cased and the set also
    /// ignores case, so lookups match in any casing.
    /// </summary>
    private static HashSet<string> GetConfiguredValues(string? configuredValue, IEnumerable<string> fallbackValues)
    {
        var values = string.IsNullOrWhiteSpace(configuredValue)
            ? fallbackValues
            : configuredValue.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        return values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim().ToLowerInvariant())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null when the form is acceptable, otherwise a Spanish error message. statusCode is
    /// always set: it is 400 for every failure except an oversized file, which gives 413. The
    /// checks run in order (form present, required fields, email format, then the file), and the
    /// first failure wins.
    /// </summary>
    private static string? ValidateProxyForm(
        IFormCollection? form,
        long maxFileSizeBytes,
        HashSet<string> allowedFileContentTypes,
        HashSet<string> allowedFileExtensions,
        out int statusCode)
    {
        statusCode = StatusCodes.Status400BadRequest;

        if (form is null)
        {
            return "No se pudo leer el formulario multipart.";
        }

        // Only the first value of each field is checked, so a field sent twice with a blank first
        // value counts as missing.
        var missingFields = RequiredProxyFields
            .Where(fieldName => string.IsNullOrWhiteSpace(form[fieldName].FirstOrDefault()))
            .ToArray();

        if (missingFields.Length > 0)
        {
            return $"Faltan campos requeridos: {string.Join(", ", missingFields)}.";
        }

        var correoElectronico = form["correoElectronico"].FirstOrDefault();
        if (!IsValidEmail(correoElectronico))
        {
            return "El campo correoElectronico no tiene un formato válido.";
        }

        var file = form.Files.GetFile("file");
        // The file is optional; a form without one passes once the text fields are valid.
        if (file is null)
        {
            return null;
        }

        // The size is checked against the inclusive limit, so a file of exactly maxFileSizeBytes
        // is accepted.
        if (file.Length <= 0)
        {
            return "El archivo adjunto está vacío.";
        }

        if (file.Length > maxFileSizeBytes)
        {
            statusCode = StatusCodes.Status413PayloadTooLarge;
            return $"El archivo adjunto excede el tamaño máximo permitido de {maxFileSizeBytes} bytes.";
        }

        var fileExtension = Path.GetExtension(file.FileName ?? string.Empty).Trim().ToLowerInvariant();
        var fileContentType = (file.ContentType ?? string.Empty).Trim().ToLowerInvariant();
        // An empty allow-list disables that check. The file is rejected only when both the content
        // type and the extension are disallowed, so for example a .pdf file sent as
        // application/octet-stream still passes with the default lists.
        var contentTypeAllowed = allowedFileContentTypes.Count == 0 || allowedFileContentTypes.Contains(fileContentType);
        var extensionAllowed = allowedFileExtensions.Count == 0 || allowedFileExtensions.Contains(fileExtension);

        if (!contentTypeAllowed && !extensionAllowed)
        {
            return $"El archivo adjunto no cumple con los tipos permitidos. ContentType={file.ContentType}, Extension={fileExtension}.";
        }

        return null;
    }

    /// <summary>
    /// Relies on MailAddress throwing on input it cannot parse; any exception is treated as an
    /// invalid address.
    /// </summary>
    private static bool IsValidEmail(string? emailAddress)
    {
        if (string.IsNullOrWhiteSpace(emailAddress))
        {
            return false;
        }

        try
        {
            _ = new MailAddress(emailAddress);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Detects a forward target that points back at this proxy. It compares the normalized target
    /// with both the configured inbound URL and the URL of the current request, and returns true if
    /// either matches. An unusable target returns false, and an unusable inbound URL normalizes to
    /// null and so never matches.
    /// </summary>
    private static bool IsRecursiveForward(string? forwardEndpoint, string? proxyInboundUrl, HttpRequest request)
    {
        var normalizedForwardEndpoint = NormalizeEndpointUri(forwardEndpoint);
        if (normalizedForwardEndpoint is null)
        {
            return false;
        }

        var normalizedProxyInboundUrl = NormalizeEndpointUri(proxyInboundUrl);
        var normalizedCurrentRequestUrl = NormalizeEndpointUri(BuildCurrentRequestUrl(request));

        return string.Equals(normalizedForwardEndpoint, normalizedProxyInboundUrl, StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalizedForwardEndpoint, normalizedCurrentRequestUrl, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds the URL from scheme, host, path base and path; the query string is left out, so it
    /// plays no part in the loop check.
    /// </summary>
    private static string BuildCurrentRequestUrl(HttpRequest request)
    {
        return $"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}";
    }

    /// <summary>
    /// Turns an absolute URL into a lower-cased scheme, host, explicit port and path, with the
    /// query and any trailing slash dropped, so equivalent spellings compare equal. For example, an
    /// https URL with no port and path /Send/ becomes its host with :443 and /send, and an empty
    /// path becomes "/". Relative or unparsable input gives null.
    /// </summary>
    private static string? NormalizeEndpointUri(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }

        // Any scheme other than https gets 80 when no port is given.
        var port = uri.IsDefaultPort
            ? uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ? 443 : 80
            : uri.Port;

        var path = uri.AbsolutePath.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(path))
        {
            path = "/";
        }

        return $"{uri.Scheme}://{uri.Host}:{port}{path}".ToLowerInvariant();
    }

    /// <summary>
    /// Adds one to the outcome counter and records the latency, both with the same outcome and
    /// status_code tags, so results can be broken down by both.
    /// </summary>
    private static void RecordProxyOutcome(string outcome, int statusCode, long durationMs)
    {
        var tags = new TagList
        {
            { "outcome", outcome },
            { "status_code", statusCode }
        };

        ProxyOutcomeCounter.Add(1, tags);
        ProxyLatencyHistogram.Record(durationMs, tags);
    }

    /// <summary>
    /// Saving the audit is best effort. A repository failure is logged with the correlation id and
    /// never reaches the caller, so the request itself can continue.
    /// </summary>
    private static async Task TryCreateAuditAsync(
        IProxyAuditRepository proxyAuditRepository,
        ProxyMessageAudit audit,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        try
        {
            await proxyAuditRepository.CreateAsync(audit, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogWarning(
                ex,
                "No se pudo guardar el inicio de auditoría proxy. CorrelationId={CorrelationId}",
                audit.CorrelationId);
        }
    }

    /// <summary>
    /// Stamps completion time and duration every time. The remote status, content type and body are
    /// filled only where still null, so values recorded earlier on the audit are not overwritten.
    /// Update failures are logged and swallowed, as on creation.
    /// </summary>
    private static async Task CompleteAuditAsync(
        ProxyMessageAudit audit,
        int? remoteStatusCode,
        string? remoteContentType,
        string? remoteResponseBody,
        long durationMs,
        IProxyAuditRepository proxyAuditRepository,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        audit.CompletedAtUtc = DateTime.UtcNow;
        audit.DurationMs = durationMs;
        audit.RemoteStatusCode ??= remoteStatusCode;
        audit.RemoteContentType ??= remoteContentType;
        audit.RemoteResponseBody ??= remoteResponseBody;

        try
        {
            await proxyAuditRepository.UpdateAsync(audit, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogWarning(
                ex,
                "No se pudo actualizar la auditoría proxy. CorrelationId={CorrelationId}",
                audit.CorrelationId);
        }
    }
    /// <summary>
    /// Body of the queueing endpoint. Channel and To are declared non-nullable, but SendMessage
    /// still checks them for blank values.
    /// </summary>
    public record SendMessageRequest(
        string Channel,
        string To,
        string? From,
        string? Subject,
        string Text,
        string? File);

    /// <summary>
    /// Status carries the enum name as text, for example "Queued".
    /// </summary>
    public record SendMessageResponse(
        Guid MessageId,
        string Channel,
        string Status,
        DateTime CreatedAtUtc);


    /// <summary>
    /// Shared by both direct-send versions. v1 reads Subject as an optional subject and needs Text,
    /// while v2 treats Subject as the required folio.
    /// </summary>
    public record SendTwilioMessageRequest(
        string To,
        string Text,
        string? Subject,
        string? From,
        string? Channel,
        string? File,
        bool? UseMock = null);

    /// <summary>
    /// Flattens the remote messaging response for API clients. The Twilio-prefixed fields are
    /// exposed here under shorter names.
    /// </summary>
    public record SendTwilioMessageResponse(
        bool Success,
        int Code,
        string Message,
        string? Sid,
        string? Status,
        int? ErrorCode,
        string? ErrorType,
        string? ErrorMessage,
        List<string>? MissingFields);
}
