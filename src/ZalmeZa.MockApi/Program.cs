using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http.Json;
using Serilog;

public class Program
{
    static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Clearing the sources drops the default providers, such as appsettings files and
        // unprefixed environment variables. Only SMB_ variables, with the prefix stripped, and
        // command-line arguments are read, so SMB_Port=7000 becomes the key Port. The command line
        // is added last, so it overrides the environment.
        builder.Configuration.Sources.Clear();
        builder.Configuration
            .AddEnvironmentVariables(prefix: "SMB_")
            .AddCommandLine(args);

        // The logger is built before Build so that UseSerilog can route every ILogger through it.
        // The Information minimum level is fixed here and is not read from configuration.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .Enrich.FromLogContext()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}")
            .CreateLogger();
        builder.Host.UseSerilog();

        // These options shape every Results.Json reply. The explicit JsonPropertyName attributes
        // on the DTOs take precedence over the camelCase policy, so the snake_case names in
        // TwilioMessageMock survive. Null properties are left out, so a successful reply has no
        // error_code and a failed one has no date_sent.
        builder.Services.ConfigureHttpJsonOptions(options =>
        {
            options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
            options.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        });

        var port = builder.Configuration.GetValue<int>("Port", 6055);
        // The null-coalescing fallback covers a key that is present but empty. The value is
        // lower-cased once here, because the handlers compare modes in lower case.
        var defaultMode = builder.Configuration.GetValue<string>("DefaultMode", "random")?.ToLowerInvariant() ?? "random";
        var successRate = builder.Configuration.GetValue<double>("SuccessRate", 0.8);
        // An out-of-range rate is reset to 0.8, not clamped, so 1.5 becomes 0.8 rather than 1.
        // Because NextDouble returns values in [0,1), a rate of 1 makes random mode always succeed
        // and a rate of 0 makes it always fail.
        if (successRate < 0 || successRate > 1)
        {
            successRate = 0.8;
        }

        var app = builder.Build();

        // Forzar binding en todas las interfaces
        app.Urls.Clear();
        // The wildcard host listens on every interface, and clearing first leaves this port as the
        // only binding.
        app.Urls.Add($"http://*:{port}");

        // A plain-text root route gives a quick check that the process is listening.
        app.MapGet("/", () => Results.Text(
                "ZalmeZa Mock API is running. POST /api_pedidos/api/twilio/send-pdf"));

        app.MapPost("/api_pedidos/api/twilio/send-pdf", async (HttpRequest http, ILoggerFactory loggerFactory) =>
        {
            var logger = loggerFactory.CreateLogger("MockMessagingApi");
            // Precedence is query string, then the X-Mock-Mode header, then the configured
            // default. A present but empty query value such as ?mode= yields an empty string, not
            // null, so it falls through to the random branch below.
            var mode = http.Query["mode"].FirstOrDefault() ?? http.Headers["X-Mock-Mode"].FirstOrDefault() ?? defaultMode;
            mode = mode.ToLowerInvariant();

            // simula latencia opcional
            if (int.TryParse(http.Query["delayMs"].FirstOrDefault(), out var delayMs) && delayMs > 0)
            {
                // The delay runs before the form is read. A missing, non-numeric, zero or negative
                // delayMs is ignored.
                await Task.Delay(delayMs);
            }

            // Leer formulario (multipart). No exigimos archivo: solo logueamos campos.
            string? restaurantName = null;
            string? destinationNumber = null;
            string? note = null;
            string? messageType = null;
            string? twilioPhone = null;
            string? fileName = null;

            // HasFormContentType is true for both multipart and urlencoded bodies. Any other body
            // is never read, so every field stays null and the reply is built from fallbacks.
            if (http.HasFormContentType)
            {
                var form = await http.ReadFormAsync();
                restaurantName = form["restaurantName"].FirstOrDefault();
                destinationNumber = form["destinationNumber"].FirstOrDefault();
                note = form["note"].FirstOrDefault();
                messageType = form["messageType"].FirstOrDefault();
                twilioPhone = form["twilioPhone"].FirstOrDefault();
                fileName = form["fileName"].FirstOrDefault();

                // The guard skips building the log calls when Information is disabled.
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("<<===================== Nueva Peticion =====================>>");
                    logger.LogInformation("Mock recibió petición:");
                    logger.LogInformation("     restaurantName: {Nombre}", restaurantName);
                    logger.LogInformation("  destinationNumber: {Tel}", destinationNumber);
                    logger.LogInformation("        messageType: {messageType}", messageType);
                    logger.LogInformation("               note: {Nota}", note);
                    logger.LogInformation("        twilioPhone: {TwilioTel}", twilioPhone);
                    logger.LogInformation("           fileName: {fileName}", fileName);
                }

                // The uploaded part is matched by the form name "file", ignoring case. Only its
                // name and length are logged and its content is never read. Its FileName is
                // separate from the fileName text field that feeds the message body.
                var file = form.Files.FirstOrDefault(f => string.Equals(f.Name, "file", StringComparison.OrdinalIgnoreCase));
                if (file != null)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("  Archivo recibido: {FileName} ({Length} bytes)", file.FileName, file.Length);
                    }
                }
            }
            else
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Mock recibió contenido no form-data.");
                }
            }

            // Only "success", "fail" and "error" force an outcome. Any other value, including
            // "random" or a typo, draws a random number, so with the 0.8 default about eight of
            // ten such requests succeed.
            bool success = mode switch
            {
                "success" => true,
                "fail" or "error" => false,
                _ => Random.Shared.NextDouble() < successRate
            };

            var now = DateTimeOffset.UtcNow;
            // With a UTC DateTimeOffset, the K specifier writes the offset as +00:00, and the
            // invariant culture keeps day and month names in English.
            var dateStr = now.ToString("ddd, dd MMM yyyy HH':'mm':'ss K", System.Globalization.CultureInfo.InvariantCulture);
            // The "N" format is already 32 hex characters, so the slice keeps all of them and the
            // SID is 34 characters long. A new account SID is drawn on every request.
            var accountSid = "AC" + Guid.NewGuid().ToString("N")[..32];
            var messageSid = "SM" + Guid.NewGuid().ToString("N")[..32];
            // The number is appended as received, with no normalisation, so "5512345678" becomes
            // "whatsapp:+5215512345678". A blank or whitespace value gives null, and To is then
            // omitted from the JSON.
            var toNumber = !string.IsNullOrWhiteSpace(destinationNumber) ? $"whatsapp:+521{destinationNumber}" : null;
            // With no messageType, restaurantName "Casa" and fileName "a.pdf", the body is "PDF -
            // Casa (a.pdf)". Without fileName the parenthesised part is dropped.
            var body = fileName != null
                ? $"{messageType ?? "PDF"} - {restaurantName ?? "Restaurante sin nombre"} ({fileName})"
                : $"{messageType ?? "PDF"} - {restaurantName ?? "Restaurante sin nombre"}";
            var status = success ? "queued" : "failed";

            // DateSent is filled only on success, and ErrorCode and ErrorMessage only on failure.
            // NumMedia is "1" whether or not a file part arrived.
            var twilioMessage = new TwilioMessageMock
            {
                Sid = messageSid,
                Status = status,
                To = toNumber,
                From = twilioPhone,
                Body = body,
                NumSegments = "1",
                NumMedia = "1",
                AccountSid = accountSid,
                MessagingServiceSid = "MG" + Guid.NewGuid().ToString("N")[..32],
                Direction = "outbound-api",
                ApiVersion = "2010-04-01",
                DateCreated = dateStr,
                DateUpdated = dateStr,
                DateSent = success ? dateStr : null,
                ErrorCode = success ? null : 30003,
                ErrorMessage = success ? null : "Unreachable destination handset",
                Uri = $"/2010-04-01/Accounts/{accountSid}/Messages/{messageSid}.json",
                SubresourceUris = new Dictionary<string, string>
                {
                    ["media"] = $"/2010-04-01/Accounts/{accountSid}/Messages/{messageSid}/Media.json",
                    ["feedback"] = $"/2010-04-01/Accounts/{accountSid}/Messages/{messageSid}/Feedback.json"
                }
            };

            // Code reports 200 or 500 inside the body only. The flat twilio* fields copy values
            // from the nested record, so the two never disagree.
            var response = new MessagingResponse
            {
                Success = success,
                Code = success ? StatusCodes.Status200OK : StatusCodes.Status500InternalServerError,
                Message = success
                    ? "Message created and queued by mock Twilio API."
                    : "Mock Twilio API failed to create message.",
                Twilio = twilioMessage,
                MissingFields = new List<string>(),
                TwilioSid = twilioMessage.Sid,
                TwilioStatus = twilioMessage.Status,
                TwilioErrorCode = twilioMessage.ErrorCode,
                TwilioErrorType = twilioMessage.ErrorCode.HasValue ? "TwilioRestException" : null,
                TwilioErrorMessage = twilioMessage.ErrorMessage
            };

            if (logger.IsEnabled(LogLevel.Information))
            {
                // A separate serializer is used because the HTTP options are not indented. It
                // repeats the naming and null rules, so the logged text has the same shape as the
                // body that is sent.
                var pretty = JsonSerializer.Serialize(response, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                });
                logger.LogInformation("Respuesta (pretty):\n{Json}", pretty);
            }

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation(">>==========================================================<<");
            }
            // This endpoint always answers with HTTP 200, even when the body reports failure.
            return Results.Json(response);
        });

        // This endpoint follows the same flow as the one above. It adds an echoed correlation
        // header and an optional forced HTTP status, reads a different set of fields and can take
        // the account SID from the form.
        app.MapPost("/api_pedidos/api/twilio/send-template", async (HttpRequest http, ILoggerFactory loggerFactory) =>
        {
            var logger = loggerFactory.CreateLogger("MockMessagingApiV2");
            // Header lookup ignores case, so X-Correlation-Id matches too.
            var correlationId = http.Headers["x-correlation-id"].FirstOrDefault();
            var mode = http.Query["mode"].FirstOrDefault() ?? http.Headers["X-Mock-Mode"].FirstOrDefault() ?? defaultMode;
            mode = mode.ToLowerInvariant();

            // simula latencia opcional
            if (int.TryParse(http.Query["delayMs"].FirstOrDefault(), out var delayMs) && delayMs > 0)
            {
                await Task.Delay(delayMs);
            }

            // Permitir forzar status code vía param statusCode=123
            int forcedStatusCode = 0;
            // Any integer parses here; the range check happens only when the response is returned.
            if (int.TryParse(http.Query["statusCode"].FirstOrDefault(), out var fStatus))
            {
                forcedStatusCode = fStatus;
            }

            string? folio = null;
            string? numero = null;
            string? correoElectronico = null;
            string? destinationNumber = null;
            string? twilioSID = null;
            string? twilioAuthToken = null;
            string? twilioPhone = null;
            string? fileName = null;

            if (http.HasFormContentType)
            {
                var form = await http.ReadFormAsync();
                folio = form["folio"].FirstOrDefault();
                numero = form["numero"].FirstOrDefault();
                correoElectronico = form["correoElectronico"].FirstOrDefault();
                destinationNumber = form["destinationNumber"].FirstOrDefault();
                twilioSID = form["twilioSID"].FirstOrDefault();
                twilioAuthToken = form["twilioAuthToken"].FirstOrDefault();
                twilioPhone = form["twilioPhone"].FirstOrDefault();
                fileName = form["fileName"].FirstOrDefault();

                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("<<===================== Nueva Peticion V2 =====================>>");
                    logger.LogInformation("Mock recibió petición V2:");
                    logger.LogInformation("      x-correlation-id: {CorrelationId}", correlationId ?? "(null)");
                    logger.LogInformation("               folio: {Folio}", folio);
                    logger.LogInformation("              numero: {Num}", numero);
                    logger.LogInformation("   correoElectronico: {Email}", correoElectronico);
                    logger.LogInformation("   destinationNumber: {Dest}", destinationNumber);
                    logger.LogInformation("           twilioSID: {Sid}", twilioSID);
                    // A non-empty token is logged only as asterisks, while a null or empty one is
                    // logged as it is.
                    logger.LogInformation("     twilioAuthToken: {Token}", string.IsNullOrEmpty(twilioAuthToken) ? twilioAuthToken : "***");
                    logger.LogInformation("         twilioPhone: {TwilioTel}", twilioPhone);
                    logger.LogInformation("            fileName: {fileName}", fileName);
                }

                var file = form.Files.FirstOrDefault(f => string.Equals(f.Name, "file", StringComparison.OrdinalIgnoreCase));
                if (file != null)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("  Archivo recibido: {FileName} ({Length} bytes)", file.FileName, file.Length);
                    }
                }
            }
            else
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Mock V2 recibió contenido no form-data.");
                }
            }

            bool success = mode switch
            {
                "success" => true,
                "fail" or "error" => false,
                _ => Random.Shared.NextDouble() < successRate
            };

            var now = DateTimeOffset.UtcNow;
            var dateStr = now.ToString("ddd, dd MMM yyyy HH':'mm':'ss K", System.Globalization.CultureInfo.InvariantCulture);
            // The ?? operator replaces only null, so an empty twilioSID is kept as the account
            // SID. The uri then contains an empty segment, as in /Accounts//Messages.
            var accountSid = twilioSID ?? "AC" + Guid.NewGuid().ToString("N")[..32];
            var messageSid = "SM" + Guid.NewGuid().ToString("N")[..32];
            var toNumber = !string.IsNullOrWhiteSpace(destinationNumber) ? $"whatsapp:+521{destinationNumber}" : null;
            // The body uses only the folio, for example "V2 - F-10 (a.pdf)", or "V2 - Sin folio"
            // when neither field is sent.
            var body = fileName != null
                ? $"V2 - {folio ?? "Sin folio"} ({fileName})"
                : $"V2 - {folio ?? "Sin folio"}";
            var status = success ? "queued" : "failed";

            var twilioMessage = new TwilioMessageMock
            {
                Sid = messageSid,
                Status = status,
                To = toNumber,
                From = twilioPhone,
                Body = body,
                NumSegments = "1",
                NumMedia = "1",
                AccountSid = accountSid,
                MessagingServiceSid = "MG" + Guid.NewGuid().ToString("N")[..32],
                Direction = "outbound-api",
                ApiVersion = "2010-04-01",
                DateCreated = dateStr,
                DateUpdated = dateStr,
                DateSent = success ? dateStr : null,
                ErrorCode = success ? null : 30003,
                ErrorMessage = success ? null : "Unreachable destination handset",
                Uri = $"/2010-04-01/Accounts/{accountSid}/Messages/{messageSid}.json",
                SubresourceUris = new Dictionary<string, string>
                {
                    ["media"] = $"/2010-04-01/Accounts/{accountSid}/Messages/{messageSid}/Media.json",
                    ["feedback"] = $"/2010-04-01/Accounts/{accountSid}/Messages/{messageSid}/Feedback.json"
                }
            };

            // Code still follows the success flag, not any forced status. With mode=success and
            // statusCode=503 the reply is HTTP 503 with code 200 in the body.
            var response = new MessagingResponse
            {
                Success = success,
                Code = success ? StatusCodes.Status200OK : StatusCodes.Status500InternalServerError,
                Message = success
                    ? "Message created and queued by mock Twilio API V2."
                    : "Mock Twilio API V2 failed to create message.",
                Twilio = twilioMessage,
                MissingFields = new List<string>(),
                TwilioSid = twilioMessage.Sid,
                TwilioStatus = twilioMessage.Status,
                TwilioErrorCode = twilioMessage.ErrorCode,
                TwilioErrorType = twilioMessage.ErrorCode.HasValue ? "TwilioRestException" : null,
                TwilioErrorMessage = twilioMessage.ErrorMessage
            };

            if (logger.IsEnabled(LogLevel.Information))
            {
                var pretty = JsonSerializer.Serialize(response, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                });
                logger.LogInformation("Respuesta V2 (pretty):\n{Json}", pretty);
                logger.LogInformation(">>==========================================================<<");
            }

            // Echo correlation id header if present
            if (!string.IsNullOrWhiteSpace(correlationId))
            {
                // The header is set on the live response before the result executes, so it is sent
                // with either return path below.
                http.HttpContext.Response.Headers["x-correlation-id"] = correlationId;
            }

            // Only values from 100 to 599 are used. For example, 0, an absent parameter or 700
            // falls back to the default 200.
            if (forcedStatusCode >= 100 && forcedStatusCode <= 599)
            {
                return Results.Json(response, statusCode: forcedStatusCode);
            }

            return Results.Json(response);
        });

        // Run blocks until the host shuts down.
        app.Run();
    }
}

/// <summary>
/// Flat reply envelope returned by both endpoints. Its JSON names are fixed by attributes, and
/// Twilio starts as an empty record until a handler assigns a filled one.
/// </summary>
public class MessagingResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("code")]
    public int Code { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("missingFields")]
    public List<string>? MissingFields { get; set; }

    [JsonPropertyName("twilioSid")]
    public string? TwilioSid { get; set; }

    [JsonPropertyName("twilioStatus")]
    public string? TwilioStatus { get; set; }

    [JsonPropertyName("twilioErrorCode")]
    public int? TwilioErrorCode { get; set; }

    [JsonPropertyName("twilioErrorType")]
    public string? TwilioErrorType { get; set; }

    [JsonPropertyName("twilioErrorMessage")]
    public string? TwilioErrorMessage { get; set; }

    [JsonPropertyName("twilio")]
    public TwilioMessageMock? Twilio { get; set; } = new TwilioMessageMock();
}

/// <summary>
/// Message record shaped like the provider's JSON, with snake_case names fixed by attributes. The
/// nullable members are dropped from output when null. The non-nullable members have defaults, so
/// they are always written, with empty strings when unset.
/// </summary>
public class TwilioMessageMock
{
    [JsonPropertyName("sid")]
    public string? Sid { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("to")]
    public string? To { get; set; }

    [JsonPropertyName("from")]
    public string? From { get; set; }

    [JsonPropertyName("body")]
    public string? Body { get; set; }

    [JsonPropertyName("date_created")]
    public string? DateCreated { get; set; }

    [JsonPropertyName("date_updated")]
    public string? DateUpdated { get; set; }

    [JsonPropertyName("date_sent")]
    public string? DateSent { get; set; }

    [JsonPropertyName("error_code")]
    public int? ErrorCode { get; set; }

    [JsonPropertyName("error_message")]
    public string? ErrorMessage { get; set; }

    [JsonPropertyName("uri")]
    public string? Uri { get; set; }

    /// <summary>
    /// The segment and media counts are strings, not numbers, so they serialise in quotes.
    /// </summary>
    [JsonPropertyName("num_segments")]
    public string NumSegments { get; set; } = "1";

    [JsonPropertyName("num_media")]
    public string NumMedia { get; set; } = "1";

    [JsonPropertyName("account_sid")]
    public string AccountSid { get; set; } = string.Empty;

    [JsonPropertyName("messaging_service_sid")]
    public string MessagingServiceSid { get; set; } = string.Empty;

    [JsonPropertyName("direction")]
    public string Direction { get; set; } = "outbound-api";

    [JsonPropertyName("api_version")]
    public string ApiVersion { get; set; } = "2010-04-01";

    /// <summary>
    /// The dictionary starts empty, so an unassigned instance writes {} rather than omitting the
    /// key.
    /// </summary>
    [JsonPropertyName("subresource_uris")]
    public Dictionary<string, string> SubresourceUris { get; set; } = new();
}
