/*
 * Forwards a multipart send-template request to a remote or mock endpoint and relays the answer,
 * tracking each call with a correlation id, an audit record and outcome metrics.
 * SendTwilioTemplateProxy first reads the form and creates the audit entry. It then validates
 * size, content types, extensions and self-forwarding, rebuilds the form and posts it with the
 * configured timeout. A remote answer of any status is copied back to the caller. A rejection,
 * timeout or connection failure goes through the local FailAsync, which completes the audit with
 * no remote data and writes the proxy's own error. Both paths finish the audit and record the
 * outcome before writing to the response.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using ZalmeZa.Service.Domain;
using ZalmeZa.Service.Services;

namespace ZalmeZa.Service.Endpoints;

public static partial class BridgeEndpoints
{
    /// <summary>
    /// Proxy multipart/form-data hacia el endpoint remoto send-template, con validación, auditoría y métricas.
    /// </summary>
    public static async Task SendTwilioTemplateProxy(
        HttpContext context,
        IConfiguration configuration,
        IHttpClientFactory httpClientFactory,
        IProxyAuditRepository proxyAuditRepository,
        ILogger<BridgeEndpointsLog> logger,
        CancellationToken cancellationToken)
    {
        var request = context.Request;
        var response = context.Response;
        var startedAtUtc = DateTime.UtcNow;
        var stopwatch = Stopwatch.StartNew();

        // The caller's correlation id is reused when present; otherwise a new 32-hex-digit GUID is
        // made. It goes into the response header first, while headers can still be set, and is
        // later sent on to the remote endpoint.
        var correlationId = request.Headers[CorrelationIdHeaderName].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(correlationId))
            correlationId = Guid.NewGuid().ToString("N");
        response.Headers[CorrelationIdHeaderName] = correlationId;

        // Counted for every incoming request, including ones rejected below.
        ProxyRequestCounter.Add(1);

        // Mode is compared ignoring case, so Mock and mock both select the mock URL. Any other
        // value, or none, selects the real endpoint, and a configured URL replaces the built-in
        // default.
        var forwardEndpoint = string.Equals(configuration["MessagingApi:Mode"], "Mock", StringComparison.OrdinalIgnoreCase)
            ? configuration["MessagingApi:MockEndpointUrlv2"] ?? "http://localhost:6055/api_pedidos/api/twilio/send-template"
            : configuration["MessagingApi:EndpointUrlv2"] ?? "https://orders.example/api_pedidos/api/twilio/send-template";

        IFormCollection? form = null;
        // The form is read only for form content types. If reading fails, the error is logged and
        // the form stays null, which is what ValidateProxyForm then receives.
        if (request.HasFormContentType)
        {
            try
            {
                form = await request.ReadFormAsync(cancellationToken);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException)
            {
                logger.LogWarning(ex, "No se pudo leer el formulario multipart. CorrelationId={CorrelationId}", correlationId);
            }
        }

        logger.LogInformation(
            "Bridge_SendTwilioTemplateProxy recibido. CorrelationId={CorrelationId}, Folio={Folio}, Destino={Destination}, Endpoint={Endpoint}",
            correlationId,
            form?["folio"].FirstOrDefault(),
            form?["destinationNumber"].FirstOrDefault(),
            forwardEndpoint);

        // The audit entry is created before validation so that rejected requests are recorded too.
        var audit = CreateProxyMessageAudit(request, form, correlationId, forwardEndpoint, startedAtUtc);
        await TryCreateAuditAsync(proxyAuditRepository, audit, logger, cancellationToken);

        // The size limit, content types and extensions come from configuration, with defaults when
        // a setting is absent.
        var validationError = ValidateProxyForm(
            form,
            GetProxyMaxFileSizeBytes(configuration),
            GetConfiguredValues(configuration["MessagingApi:ProxyAllowedFileContentTypes"], DefaultAllowedFileContentTypes),
            GetConfiguredValues(configuration["MessagingApi:ProxyAllowedFileExtensions"], DefaultAllowedFileExtensions),
            out var validationStatusCode);

        // Self-forwarding is checked only once the form has passed validation, and it answers 508
        // Loop Detected.
        if (validationError is null && IsRecursiveForward(forwardEndpoint, configuration["MessagingApi:ProxyInboundUrl"], request))
        {
            validationError = $"El endpoint remoto apunta a este mismo proxy; se evita el reenvío recursivo. Endpoint={forwardEndpoint}";
            validationStatusCode = StatusCodes.Status508LoopDetected;
        }

        if (validationError is not null)
        {
            logger.LogWarning(
                "Solicitud proxy rechazada. CorrelationId={CorrelationId}, StatusCode={StatusCode}, Motivo={Reason}",
                correlationId,
                validationStatusCode,
                validationError);

            await FailAsync(validationStatusCode, validationError, "rejected");
            return;
        }

        // Each value of a repeated field becomes its own part, so every value is kept in order; a
        // null value is sent as an empty string.
        using var content = new MultipartFormDataContent();
        foreach (var field in form!)
        {
            foreach (var value in field.Value)
            {
                content.Add(new StringContent(value ?? string.Empty, Encoding.UTF8), field.Key);
            }
        }

        foreach (var file in form.Files)
        {
            // Files stream straight from the uploaded form. The content type is copied only when
            // it parses; otherwise the part carries none.
            var fileContent = new StreamContent(file.OpenReadStream());
            if (MediaTypeHeaderValue.TryParse(file.ContentType, out var fileContentType))
                fileContent.Headers.ContentType = fileContentType;
            content.Add(fileContent, file.Name, file.FileName);
        }

        using var outboundRequest = new HttpRequestMessage(HttpMethod.Post, forwardEndpoint) { Content = content };
        outboundRequest.Headers.TryAddWithoutValidation(CorrelationIdHeaderName, correlationId);

        var client = httpClientFactory.CreateClient("MessagingApi");
        var timeoutSeconds = GetProxyTimeoutSeconds(configuration);
        // When this time passes, SendAsync throws TaskCanceledException, which the handler below
        // turns into 504.
        client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);

        try
        {
            using var outboundResponse = await client.SendAsync(outboundRequest, cancellationToken);
            // The body is read whole. The raw bytes go back to the caller unchanged, and the
            // decoded text is used only for the audit and the error message.
            var responseBytes = await outboundResponse.Content.ReadAsByteArrayAsync(cancellationToken);
            var remoteStatusCode = (int)outboundResponse.StatusCode;
            var remoteContentType = outboundResponse.Content.Headers.ContentType;
            var responseBody = DecodeResponseBody(responseBytes, remoteContentType?.CharSet);

            audit.RemoteReasonPhrase = outboundResponse.ReasonPhrase;
            audit.Success = outboundResponse.IsSuccessStatusCode;
            // A remote error status is still relayed as it is; it only marks the audit as failed
            // and the outcome as remote_error.
            if (!outboundResponse.IsSuccessStatusCode)
                audit.ErrorMessage = BuildRemoteErrorMessage(remoteStatusCode, responseBody);

            logger.LogInformation(
                "Remote send-template respondió HTTP {StatusCode}. CorrelationId={CorrelationId}, DurationMs={DurationMs}",
                remoteStatusCode,
                correlationId,
                stopwatch.ElapsedMilliseconds);

            // Audit and metrics are finished before the response is written, so the recorded
            // duration leaves out the write back to the caller.
            await CompleteAuditAsync(audit, remoteStatusCode, remoteContentType?.ToString(), responseBody, stopwatch.ElapsedMilliseconds, proxyAuditRepository, logger, cancellationToken);
            RecordProxyOutcome(outboundResponse.IsSuccessStatusCode ? "success" : "remote_error", remoteStatusCode, stopwatch.ElapsedMilliseconds);

            // The content type is set after CopyProxyHeaders, so the remote content type is the
            // one the caller receives.
            response.StatusCode = remoteStatusCode;
            CopyProxyHeaders(outboundResponse, response);
            response.ContentType = remoteContentType?.ToString();
            await response.Body.WriteAsync(responseBytes, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // The is-pattern binds before &&, so both exception types land here only when the
            // caller has not cancelled; a caller abort propagates without completing the audit. A
            // TaskCanceledException here therefore means the timeout and gives 504, while
            // HttpRequestException gives 502.
            var timedOut = ex is TaskCanceledException;
            var statusCode = timedOut ? StatusCodes.Status504GatewayTimeout : StatusCodes.Status502BadGateway;
            var message = timedOut
                ? $"El endpoint remoto no respondió dentro de {timeoutSeconds} segundos."
                : $"No se pudo contactar el endpoint remoto: {ex.Message}";

            logger.LogWarning(ex, "Fallo del reenvío proxy. CorrelationId={CorrelationId}, StatusCode={StatusCode}", correlationId, statusCode);

            audit.ExceptionType = ex.GetType().FullName;
            await FailAsync(statusCode, message, timedOut ? "timeout" : "unreachable");
        }

        // Error respondido por el propio proxy: no hay respuesta remota que copiar
        async Task FailAsync(int statusCode, string message, string outcome)
        {
            // Shares audit, stopwatch and response with the enclosing method, and passes null
            // remote status, content type and body because no remote answer exists.
            audit.Success = false;
            audit.ErrorMessage = message;
            await CompleteAuditAsync(audit, null, null, null, stopwatch.ElapsedMilliseconds, proxyAuditRepository, logger, cancellationToken);
            RecordProxyOutcome(outcome, statusCode, stopwatch.ElapsedMilliseconds);
            await WriteProxyErrorAsync(response, statusCode, message, cancellationToken);
        }
    }
}
