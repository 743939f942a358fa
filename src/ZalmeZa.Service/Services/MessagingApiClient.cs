using System.Net.Http.Headers;
using Microsoft.Extensions.Options;
using ZalmeZa.Service.Domain;

namespace ZalmeZa.Service.Services;

/// <summary>
/// Cliente para la API externa de mensajería (Twilio WhatsApp etc.).
/// </summary>
public class MessagingApiClient : IMessagingApiClient
{
    /// <summary>
    /// Creates the named "MessagingApi" client for the remote POST; the local file-copy request
    /// uses its own HttpClient instead.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Queried by key on every call; no value from it is cached in a field.
    /// </summary>
    private readonly IConfiguration _configuration;
    private readonly ILogger<MessagingApiClient> _logger;

    /// <summary>
    /// Only stores its dependencies; no configuration is read until a payload is built or a send
    /// starts.
    /// </summary>
    public MessagingApiClient(IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        ILogger<MessagingApiClient> logger)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _logger = logger;
    }
    /// <summary>
    /// Maps to to DestinationNumber, text to Note and subject to MessageType, and reads restaurant
    /// name, RFC and the three Twilio values from configuration, turning missing keys into empty
    /// strings. Base64Pdf stays empty because SendAsync never reads it; an attachment travels as
    /// its own multipart part.
    /// </summary>
    public MessagingRequest CreatePayload(string to, string text, string subject)
    {
        var payload = new MessagingRequest
        {
            RestaurantName = _configuration["MessagingApi:RestaurantName"] ?? string.Empty,
            Rfc = _configuration["MessagingApi:RestaurantRfc"] ?? string.Empty,
            DestinationNumber = to,
            Note = text,
            MessageType = subject,
            Base64Pdf = string.Empty,
            TwilioAuthToken = _configuration["Twilio:AuthToken"] ?? string.Empty,
            TwilioSid = _configuration["Twilio:AccountSid"] ?? string.Empty,
            TwilioPhone = _configuration["Twilio:WhatsAppPhoneNumber"] ?? string.Empty
        };

        return payload;
    }

    /// <summary>
    /// Has no restaurant fields: from is stored as Phone, which SendAsyncv2 sends as the numero
    /// form field, and the Twilio values come from the same configuration keys as CreatePayload.
    /// </summary>
    public MessagingRequestv2 CreatePayloadv2(string to, string email, string folio, string from)
    {
        var payload = new MessagingRequestv2
        {
            DestinationNumber = to,
            Email = email,
            Folio = folio,
            Phone = from,
            Base64Pdf = string.Empty,
            TwilioAuthToken = _configuration["Twilio:AuthToken"] ?? string.Empty,
            TwilioSid = _configuration["Twilio:AccountSid"] ?? string.Empty,
            TwilioPhone = _configuration["Twilio:WhatsAppPhoneNumber"] ?? string.Empty
        };

        return payload;
    }

    /// <summary>
    /// Returns (true, null, response) only when the remote answers 2xx with a parsed body whose
    /// Success is true; every other outcome returns false with a message, plus the parsed response
    /// when one exists. file is an optional local or UNC path to the PDF, and useMock forces the
    /// mock endpoint.
    /// </summary>
    public async Task<(bool Success, string? ErrorMessage, MessagingResponse? Response)> SendAsync(MessagingRequest request, string? file = null, bool useMock = false, CancellationToken cancellationToken = default)
    {
        var client = _httpClientFactory.CreateClient("MessagingApi");
        // The ?? default applies only when the key is missing, not when it is present but empty.
        var realEndpoint = _configuration["MessagingApi:EndpointUrl"] ?? "https://orders.example/api_pedidos/api/twilio/send-pdf";
        var mockEndpoint = _configuration["MessagingApi:MockEndpointUrl"] ?? "http://localhost:6055/api_pedidos/api/twilio/send-pdf";
        // Null when the key is absent, which routes to the last branch below.
        var forcedMode = _configuration["MessagingApi:Mode"];

        string endpoint;
        string resolutionReason;

        // useMock wins over configuration, then Mode "Mock", then "Real", compared
        // case-insensitively. For example, useMock false with Mode "mock" gives the mock endpoint,
        // and Mode "Test" falls through to the real endpoint.
        if (useMock)
        {
            // A blank mock URL, such as one configured as an empty string, falls back to the real
            // endpoint.
            endpoint = !string.IsNullOrWhiteSpace(mockEndpoint) ? mockEndpoint : realEndpoint;
            resolutionReason = "UseMock=true";
        }
        else if (string.Equals(forcedMode, "Mock", StringComparison.OrdinalIgnoreCase))
        {
            endpoint = !string.IsNullOrWhiteSpace(mockEndpoint) ? mockEndpoint : realEndpoint;
            resolutionReason = "MessagingApi:Mode=Mock";
        }
        else if (string.Equals(forcedMode, "Real", StringComparison.OrdinalIgnoreCase))
        {
            endpoint = realEndpoint;
            resolutionReason = "MessagingApi:Mode=Real";
        }
        else
        {
            endpoint = realEndpoint;
            resolutionReason = "MessagingApi:Mode no configurado, usando endpoint real";
        }

        // The guard keeps the File.Exists call, which can touch a network share for a UNC path,
        // from running when Information logging is off. HasPdf reflects the caller's path, before
        // any temp copy.
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation(
                "Enviando MessagingRequest al endpoint {Endpoint}. ResolutionReason={ResolutionReason}, ForcedMode={ForcedMode}, UseMock={UseMock}, To={To}, HasPdf={HasPdf}",
                endpoint,
                resolutionReason,
                forcedMode ?? "(none)",
                useMock,
                request.DestinationNumber,
                !string.IsNullOrWhiteSpace(file) && File.Exists(file));
        }

        try
        {
            using var form = new MultipartFormDataContent();

            // Taken from the caller's path and never replaced, so for \\server\share\a.pdf the
            // remote sees a.pdf even when the bytes come from a temp copy.
            var originalFileName = !string.IsNullOrWhiteSpace(file) ? Path.GetFileName(file) : string.Empty;
            var finalFilePath = !string.IsNullOrWhiteSpace(file) ? file : string.Empty;
            // Becomes true only after a successful copy, so the finally below deletes only files
            // this method obtained through the copy service, never the caller's own file.
            var needsTempCleanup = false;

            if (!string.IsNullOrWhiteSpace(file) && file.StartsWith(@"\\"))
            {
                try
                {
                    // Built here rather than by the factory, so the MessagingApi client settings
                    // do not apply; the 30-second timeout bounds the copy request. It is disposed
                    // when this try block ends.
                    using var localHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                    // The body is just the raw UNC path as UTF-8 text.
                    var ipcContent = new StringContent(file, System.Text.Encoding.UTF8, "text/plain");
                    
                    using var ipcResponse = await localHttpClient.PostAsync("http://127.0.0.1:6060/copiar/", ipcContent, cancellationToken);
                    if (ipcResponse.IsSuccessStatusCode)
                    {
                        // The whole response body is used as the new path with no trimming. If it
                        // is blank, the attachment branch below is skipped and the form goes out
                        // with an empty fileName.
                        finalFilePath = await ipcResponse.Content.ReadAsStringAsync(cancellationToken);
                        needsTempCleanup = true;
                        if (_logger.IsEnabled(LogLevel.Information))
                        {
                            _logger.LogInformation("Archivo de red transferido al temporal local mediante IPC Monitor: {TempPath}", finalFilePath);
                        }
                    }
                    else
                    {
                        // A non-success status ends the send before anything reaches the remote
                        // API, and the numeric status is appended to the message.
                        var validationMessage = $"No se logró transferir el archivo adjunto desde la red. Asegúrese de tener el Monitor de Mensajería abierto. HTTP {(int)ipcResponse.StatusCode}";
                        if (_logger.IsEnabled(LogLevel.Warning))
                        {
                            _logger.LogWarning(validationMessage);
                        }
                        return (false, validationMessage, null);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the copy request, such as a timeout, refused connection
                    // or cancellation, returns this fixed failure here instead of reaching the
                    // outer catch.
                    var validationMessage = "No se logró transferir el archivo adjunto desde la red. Asegúrese de tener el Monitor de Mensajería abierto en la PC.";
                    if (_logger.IsEnabled(LogLevel.Warning))
                    {
                        _logger.LogWarning(ex, validationMessage);
                    }
                    return (false, validationMessage, null);
                }
            }

            // This inner try lets the finally remove the temp copy on every exit: early return,
            // success, or an exception that then continues to the outer catch.
            try
            {
                // Replaces nulls with empty strings because StringContent rejects a null string.
                // The property names double as form field names through nameof.
                var sendPayload = new
                {
                    restaurantName = request.RestaurantName ?? string.Empty,
                    rfc = request.Rfc ?? string.Empty,
                    destinationNumber = request.DestinationNumber ?? string.Empty,
                    note = request.Note ?? string.Empty,
                    messageType = request.MessageType ?? string.Empty,
                    twilioAuthToken = request.TwilioAuthToken ?? string.Empty,
                    twilioSID = request.TwilioSid ?? string.Empty,
                    twilioPhone = request.TwilioPhone ?? string.Empty,
                    fileName = originalFileName
                };

                // The with expression copies the anonymous object with the token replaced by
                // "***". Only that copy is serialized for the log; the form below still gets the
                // real token. Serialization runs even when Information logging is off.
                var remoteRequestJson = System.Text.Json.JsonSerializer.Serialize(sendPayload with { twilioAuthToken = "***" });

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("RemoteRequestJson: {RemoteRequestJson}", remoteRequestJson);
                }

                // nameof makes each field name match the property exactly, so the SID field goes
                // out as twilioSID with capital letters.
                form.Add(new StringContent(sendPayload.restaurantName, System.Text.Encoding.UTF8), nameof(sendPayload.restaurantName));
                form.Add(new StringContent(sendPayload.rfc, System.Text.Encoding.UTF8), nameof(sendPayload.rfc));
                form.Add(new StringContent(sendPayload.destinationNumber, System.Text.Encoding.UTF8), nameof(sendPayload.destinationNumber));
                form.Add(new StringContent(sendPayload.note, System.Text.Encoding.UTF8), nameof(sendPayload.note));
                form.Add(new StringContent(sendPayload.messageType, System.Text.Encoding.UTF8), nameof(sendPayload.messageType));
                form.Add(new StringContent(sendPayload.twilioAuthToken, System.Text.Encoding.UTF8), nameof(sendPayload.twilioAuthToken));
                form.Add(new StringContent(sendPayload.twilioSID, System.Text.Encoding.UTF8), nameof(sendPayload.twilioSID));
                form.Add(new StringContent(sendPayload.twilioPhone, System.Text.Encoding.UTF8), nameof(sendPayload.twilioPhone));
                
                // The existence check comes after the text parts are added. A missing file returns
                // here, and disposing the form discards those parts.
                if (!string.IsNullOrWhiteSpace(finalFilePath))
                {
                    // Checks the temp path for a copied file and the caller's path otherwise.
                    if (!File.Exists(finalFilePath))
                    {
                        var errorMessage = "El archivo adjunto no existe o no hay permisos en red. Path=" + finalFilePath;
                        if (_logger.IsEnabled(LogLevel.Warning))
                        {
                            _logger.LogWarning(errorMessage);
                        }
                        return (false, errorMessage, null);
                    }

                    // This branch and the else each add one fileName part, so the form always
                    // carries exactly one, empty when there is no attachment.
                    form.Add(new StringContent(originalFileName, System.Text.Encoding.UTF8), nameof(sendPayload.fileName));

                    // Reads the whole file into memory and always labels it application/pdf,
                    // whatever its extension.
                    var bytes = await File.ReadAllBytesAsync(finalFilePath, cancellationToken);
                    var fileContent = new ByteArrayContent(bytes);
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
                    // The file part is named "file" and carries the caller's file name, not the
                    // temp name.
                    form.Add(fileContent, "file", originalFileName);
                }
                else
                {
                    form.Add(new StringContent(string.Empty, System.Text.Encoding.UTF8), nameof(sendPayload.fileName));
                }

                // A non-2xx status does not throw; it is handled below. Network errors and
                // cancellation throw, run the finally cleanup, and end in the outer catch.
                using var httpResponse = await client.PostAsync(endpoint, form, cancellationToken);
                // Read as text whatever the status, so the same body can be logged, parsed, or
                // quoted in the fallback message.
                var rawBody = await httpResponse.Content.ReadAsStringAsync(cancellationToken);

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation(
                        "Remote API respondi HTTP {StatusCode} ({ReasonPhrase}). Body={Body}",
                        (int)httpResponse.StatusCode,
                        httpResponse.ReasonPhrase,
                        rawBody);
                }

                MessagingResponse? responsePayload = null;

                // Parsing is tried only when the first non-blank character is "{". A
                // deserialization failure is only logged and leaves responsePayload null, so
                // classification continues on the raw body.
                if (!string.IsNullOrWhiteSpace(rawBody))
                {
                    if (rawBody.TrimStart().StartsWith("{"))
                    {
                        try
                        {
                            responsePayload = System.Text.Json.JsonSerializer.Deserialize<MessagingResponse>(rawBody);
                        }
                        catch (Exception ex)
                        {
                            if (_logger.IsEnabled(LogLevel.Warning))
                            {
                                _logger.LogWarning(ex, "No se pudo deserializar la respuesta remota a MessagingResponse.");
                            }
                        }
                    }
                    else
                    {
                        if (_logger.IsEnabled(LogLevel.Warning))
                        {
                            _logger.LogWarning("El servidor externo no retornó un JSON válido. Cuerpo raw: {Body}", rawBody);
                        }
                    }
                }

                if (responsePayload is not null && _logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation(
                        "Remote API payload deserializado: Success={Success}, Code={Code}, Message={Message}, TwilioSid={Sid}, TwilioStatus={Status}, TwilioErrorCode={ErrorCode}, TwilioErrorType={ErrorType}, TwilioErrorMessage={ErrorMessage}",
                        responsePayload.Success,
                        responsePayload.Code,
                        responsePayload.Message,
                        responsePayload.TwilioSid,
                        responsePayload.TwilioStatus,
                        responsePayload.TwilioErrorCode,
                        responsePayload.TwilioErrorType,
                        responsePayload.TwilioErrorMessage);
                }
                // For a non-2xx status, the parsed payload decides the message when present. For
                // example, HTTP 400 with a plain-text body returns "HTTP 400: " followed by that
                // body, with a null response.
                if (!httpResponse.IsSuccessStatusCode)
                {
                    if (responsePayload is not null)
                    {
                        // Takes the first non-null of Message and TwilioErrorMessage, otherwise a
                        // text with the status code; an empty string is kept because ?? skips only
                        // null.
                        var apiErrorMessage = responsePayload.Message
                            ?? responsePayload.TwilioErrorMessage
                            ?? $"Remote API devolvi HTTP {(int)httpResponse.StatusCode}";

                        if (_logger.IsEnabled(LogLevel.Warning))
                        {
                            _logger.LogWarning(
                                "Remote API devolvi cdigo no exitoso. StatusCode={StatusCode}, Message={Message}",
                                (int)httpResponse.StatusCode,
                                apiErrorMessage);
                        }

                        return (false, apiErrorMessage, responsePayload);
                    }

                    var fallbackMessage = $"HTTP {(int)httpResponse.StatusCode}: {rawBody}";
                    if (_logger.IsEnabled(LogLevel.Warning))
                    {
                        _logger.LogWarning("Remote API devolvi cdigo no exitoso sin JSON parseable. {Message}", fallbackMessage);
                    }

                    return (false, fallbackMessage, null);
                }

                // Reached only for 2xx statuses. A null payload from an empty, non-JSON or
                // unparsable body also fails here: HTTP 200 with body "OK" gives (false, "Remote
                // API did not acknowledge success.", null).
                if (responsePayload?.Success != true)
                {
                    var apiLogicalError = responsePayload?.Message
                        ?? "Remote API did not acknowledge success.";

                    if (_logger.IsEnabled(LogLevel.Warning))
                    {
                        _logger.LogWarning(
                            "Remote API report fallo lgico. Code={Code}, Message={Message}, TwilioErrorType={ErrorType}, TwilioErrorMessage={ErrorMessage}",
                            responsePayload?.Code,
                            apiLogicalError,
                            responsePayload?.TwilioErrorType,
                            responsePayload?.TwilioErrorMessage);
                    }

                    return (false, apiLogicalError, responsePayload);
                }

                // The only success exit; ErrorMessage is null and the parsed payload is returned.
                return (true, null, responsePayload);
            }
            finally
            {
                // Existence is rechecked before deleting, and delete errors are swallowed so
                // cleanup never replaces the method's result or its exception.
                if (needsTempCleanup && !string.IsNullOrWhiteSpace(finalFilePath) && File.Exists(finalFilePath))
                {
                    try
                    {
                        File.Delete(finalFilePath);
                    }
                    catch
                    {
                        // Ignorar fallo de limpieza del temporal
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception from building the form, reading the file or posting, including
            // OperationCanceledException on cancellation, becomes (false, ex.Message, null) after
            // the inner finally has run.
            if (_logger.IsEnabled(LogLevel.Error))
            {
                _logger.LogError(ex, "Failed to send messaging request to remote API.");
            }

            return (false, ex.Message, null);
        }
    }

    /// <summary>
    /// Follows SendAsync step by step but sends folio, numero and correoElectronico instead of the
    /// restaurant fields, note and messageType. version chooses which endpoint pair is used.
    /// </summary>
    public async Task<(bool Success, string? ErrorMessage, MessagingResponse? Response)> SendAsyncv2(MessagingRequestv2 request, string? file = null, bool useMock = false, int version = 2, CancellationToken cancellationToken = default)
    {
        var client = _httpClientFactory.CreateClient("MessagingApi");
        var realEndpoint = _configuration["MessagingApi:EndpointUrl"] ?? "https://orders.example/api_pedidos/api/twilio/send-pdf";
        var mockEndpoint = _configuration["MessagingApi:MockEndpointUrl"] ?? "http://localhost:6055/api_pedidos/api/twilio/send-pdf";
        var forcedMode = _configuration["MessagingApi:Mode"];

        // Only 2, the default, switches to the send-template endpoints read from the v2 keys. Any
        // other value keeps the v1 send-pdf endpoints while still sending the v2 fields; for
        // example, version 1 with Mode unset posts to EndpointUrl.
        if (version == 2)
        {
            realEndpoint = _configuration["MessagingApi:EndpointUrlv2"] ?? "https://orders.example/api_pedidos/api/twilio/send-template";
            mockEndpoint = _configuration["MessagingApi:MockEndpointUrlv2"] ?? "http://localhost:6055/api_pedidos/api/twilio/send-template";
        }

        string endpoint;
        string resolutionReason;

        // Same precedence as SendAsync. Only the Mode-based reasons mention v2, and only when
        // version is 2.
        if (useMock)
        {
            endpoint = !string.IsNullOrWhiteSpace(mockEndpoint) ? mockEndpoint : realEndpoint;
            resolutionReason = "UseMock=true";
        }
        else if (string.Equals(forcedMode, "Mock", StringComparison.OrdinalIgnoreCase))
        {
            endpoint = !string.IsNullOrWhiteSpace(mockEndpoint) ? mockEndpoint : realEndpoint;
            resolutionReason = version == 2 ? "MessagingApi:Mode=Mock (v2)" : "MessagingApi:Mode=Mock";
        }
        else if (string.Equals(forcedMode, "Real", StringComparison.OrdinalIgnoreCase))
        {
            endpoint = realEndpoint;
            resolutionReason = version == 2 ? "MessagingApi:Mode=Real (v2)" : "MessagingApi:Mode=Real";
        }
        else
        {
            endpoint = realEndpoint;
            resolutionReason = version == 2 ? "MessagingApi:Mode no configurado, usando endpoint real v2" : "MessagingApi:Mode no configurado, usando endpoint real";
        }

        // Same log line as SendAsync, so version is visible only through the endpoint and the
        // resolution reason.
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation(
                "Enviando MessagingRequest al endpoint {Endpoint}. ResolutionReason={ResolutionReason}, ForcedMode={ForcedMode}, UseMock={UseMock}, To={To}, HasPdf={HasPdf}",
                endpoint,
                resolutionReason,
                forcedMode ?? "(none)",
                useMock,
                request.DestinationNumber,
                !string.IsNullOrWhiteSpace(file) && File.Exists(file));
        }

        try
        {
            using var form = new MultipartFormDataContent();

            var originalFileName = !string.IsNullOrWhiteSpace(file) ? Path.GetFileName(file) : string.Empty;
            var finalFilePath = !string.IsNullOrWhiteSpace(file) ? file : string.Empty;
            var needsTempCleanup = false;

            // Same copy through the local service as in SendAsync, with the same early failures
            // before any remote call.
            if (!string.IsNullOrWhiteSpace(file) && file.StartsWith(@"\\"))
            {
                try
                {
                    using var localHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                    var ipcContent = new StringContent(file, System.Text.Encoding.UTF8, "text/plain");
                    
                    using var ipcResponse = await localHttpClient.PostAsync("http://127.0.0.1:6060/copiar/", ipcContent, cancellationToken);
                    if (ipcResponse.IsSuccessStatusCode)
                    {
                        // The returned body becomes the attachment path as-is; a blank body means
                        // the form goes out without a file part.
                        finalFilePath = await ipcResponse.Content.ReadAsStringAsync(cancellationToken);
                        needsTempCleanup = true;
                        if (_logger.IsEnabled(LogLevel.Information))
                        {
                            _logger.LogInformation("Archivo de red transferido al temporal local mediante IPC Monitor v2: {TempPath}", finalFilePath);
                        }
                    }
                    else
                    {
                        var validationMessage = $"No se logró transferir el archivo adjunto desde la red. Asegúrese de tener el Monitor de Mensajería abierto. HTTP {(int)ipcResponse.StatusCode}";
                        if (_logger.IsEnabled(LogLevel.Warning))
                        {
                            _logger.LogWarning(validationMessage);
                        }
                        return (false, validationMessage, null);
                    }
                }
                catch (Exception ex)
                {
                    var validationMessage = "No se logró transferir el archivo adjunto desde la red. Asegúrese de tener el Monitor de Mensajería abierto en la PC.";
                    if (_logger.IsEnabled(LogLevel.Warning))
                    {
                        _logger.LogWarning(ex, validationMessage);
                    }
                    return (false, validationMessage, null);
                }
            }

            try
            {
                // Request.Phone becomes numero and Email becomes correoElectronico; nulls become
                // empty strings as in SendAsync.
                var sendPayload = new
                {
                    folio = request.Folio ?? string.Empty,
                    numero = request.Phone ?? string.Empty,
                    correoElectronico = request.Email ?? string.Empty,
                    destinationNumber = request.DestinationNumber ?? string.Empty,
                    twilioSID = request.TwilioSid ?? string.Empty,
                    twilioAuthToken = request.TwilioAuthToken ?? string.Empty,
                    twilioPhone = request.TwilioPhone ?? string.Empty,
                    fileName = originalFileName
                };

                // Only the masked copy is logged; the real token is added to the form below.
                var remoteRequestJson = System.Text.Json.JsonSerializer.Serialize(sendPayload with { twilioAuthToken = "***" });

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("RemoteRequestJson: {RemoteRequestJson}", remoteRequestJson);
                }

                // The parts are added in a different order from SendAsync, and nameof again ties
                // each field name to its property.
                form.Add(new StringContent(sendPayload.folio, System.Text.Encoding.UTF8), nameof(sendPayload.folio));
                form.Add(new StringContent(sendPayload.numero, System.Text.Encoding.UTF8), nameof(sendPayload.numero));
                form.Add(new StringContent(sendPayload.correoElectronico, System.Text.Encoding.UTF8), nameof(sendPayload.correoElectronico));
                form.Add(new StringContent(sendPayload.destinationNumber, System.Text.Encoding.UTF8), nameof(sendPayload.destinationNumber));
                form.Add(new StringContent(sendPayload.twilioSID, System.Text.Encoding.UTF8), nameof(sendPayload.twilioSID));
                form.Add(new StringContent(sendPayload.twilioAuthToken, System.Text.Encoding.UTF8), nameof(sendPayload.twilioAuthToken));
                form.Add(new StringContent(sendPayload.twilioPhone, System.Text.Encoding.UTF8), nameof(sendPayload.twilioPhone));
                
                // Same attachment handling: a missing file returns early, otherwise the PDF part
                // is named "file" with the caller's file name.
                if (!string.IsNullOrWhiteSpace(finalFilePath))
                {
                    if (!File.Exists(finalFilePath))
                    {
                        var errorMessage = "El archivo adjunto no existe o no hay permisos locales. Path=" + finalFilePath;
                        if (_logger.IsEnabled(LogLevel.Warning))
                        {
                            _logger.LogWarning(errorMessage);
                        }
                        return (false, errorMessage, null);
                    }

                    form.Add(new StringContent(originalFileName, System.Text.Encoding.UTF8), nameof(sendPayload.fileName));

                    var bytes = await File.ReadAllBytesAsync(finalFilePath, cancellationToken);
                    var fileContent = new ByteArrayContent(bytes);
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
                    form.Add(fileContent, "file", originalFileName);
                }
                else
                {
                    form.Add(new StringContent(string.Empty, System.Text.Encoding.UTF8), nameof(sendPayload.fileName));
                }

                // As in SendAsync, a non-2xx status is classified below, while transport errors
                // and cancellation reach the outer catch after cleanup.
                using var httpResponse = await client.PostAsync(endpoint, form, cancellationToken);
                var rawBody = await httpResponse.Content.ReadAsStringAsync(cancellationToken);

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation(
                        "Remote API respondio HTTP {StatusCode} ({ReasonPhrase}). Body={Body}",
                        (int)httpResponse.StatusCode,
                        httpResponse.ReasonPhrase,
                        rawBody);
                }

                MessagingResponse? responsePayload = null;

                // Parses only bodies starting with "{"; a parse failure leaves the payload null.
                if (!string.IsNullOrWhiteSpace(rawBody))
                {
                    if (rawBody.TrimStart().StartsWith("{"))
                    {
                        try
                        {
                            responsePayload = System.Text.Json.JsonSerializer.Deserialize<MessagingResponse>(rawBody);
                        }
                        catch (Exception ex)
                        {
                            if (_logger.IsEnabled(LogLevel.Warning))
                            {
                                _logger.LogWarning(ex, "No se pudo deserializar la respuesta remota a MessagingResponse.");
                            }
                        }
                    }
                    else
                    {
                        if (_logger.IsEnabled(LogLevel.Warning))
                        {
                            _logger.LogWarning("El servidor externo no retornó un JSON válido. Cuerpo raw: {Body}", rawBody);
                        }
                    }
                }

                if (responsePayload is not null && _logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation(
                        "Remote API payload deserializado: Success={Success}, Code={Code}, Message={Message}, TwilioSid={Sid}, TwilioStatus={Status}, TwilioErrorCode={ErrorCode}, TwilioErrorType={ErrorType}, TwilioErrorMessage={ErrorMessage}",
                        responsePayload.Success,
                        responsePayload.Code,
                        responsePayload.Message,
                        responsePayload.TwilioSid,
                        responsePayload.TwilioStatus,
                        responsePayload.TwilioErrorCode,
                        responsePayload.TwilioErrorType,
                        responsePayload.TwilioErrorMessage);
                }
                // Non-2xx statuses use the payload's messages when it parsed, otherwise "HTTP "
                // plus the status and the raw body.
                if (!httpResponse.IsSuccessStatusCode)
                {
                    if (responsePayload is not null)
                    {
                        var apiErrorMessage = responsePayload.Message
                            ?? responsePayload.TwilioErrorMessage
                            ?? $"Remote API devolvi� HTTP {(int)httpResponse.StatusCode}";

                        if (_logger.IsEnabled(LogLevel.Warning))
                        {
                            _logger.LogWarning(
                                "Remote API devolvi� c�digo no exitoso. StatusCode={StatusCode}, Message={Message}",
                                (int)httpResponse.StatusCode,
                                apiErrorMessage);
                        }

                        return (false, apiErrorMessage, responsePayload);
                    }

                    var fallbackMessage = $"HTTP {(int)httpResponse.StatusCode}: {rawBody}";
                    if (_logger.IsEnabled(LogLevel.Warning))
                    {
                        _logger.LogWarning("Remote API devolvi� c�digo no exitoso sin JSON parseable. {Message}", fallbackMessage);
                    }

                    return (false, fallbackMessage, null);
                }

                // A 2xx response without a parsed payload whose Success is true is still a
                // failure.
                if (responsePayload?.Success != true)
                {
                    var apiLogicalError = responsePayload?.Message
                        ?? "Remote API did not acknowledge success.";

                    if (_logger.IsEnabled(LogLevel.Warning))
                    {
                        _logger.LogWarning(
                            "Remote API report� fallo l�gico. Code={Code}, Message={Message}, TwilioErrorType={ErrorType}, TwilioErrorMessage={ErrorMessage}",
                            responsePayload?.Code,
                            apiLogicalError,
                            responsePayload?.TwilioErrorType,
                            responsePayload?.TwilioErrorMessage);
                    }

                    return (false, apiLogicalError, responsePayload);
                }

                return (true, null, responsePayload);
            }
            finally
            {
                // Deletes only a temp copy obtained through the local service; delete errors are
                // ignored.
                if (needsTempCleanup && !string.IsNullOrWhiteSpace(finalFilePath) && File.Exists(finalFilePath))
                {
                    try
                    {
                        File.Delete(finalFilePath);
                    }
                    catch
                    {
                        // Ignorar fallo de limpieza
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Turns any uncaught exception into (false, ex.Message, null).
            if (_logger.IsEnabled(LogLevel.Error))
            {
                _logger.LogError(ex, "Failed to send messaging request to remote API.");
            }

            return (false, ex.Message, null);
        }
    }
}
