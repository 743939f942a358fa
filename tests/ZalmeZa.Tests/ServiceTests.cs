/*
 * Tests the running service end to end against a mock API process: startup effects, the queue and
 * its background worker, the direct send bridges, the multipart template proxy and its validation,
 * the OpenAPI document, and worker recovery. ServiceFixture starts one mock and one service with a
 * 1024-byte proxy file limit, shared by every ServiceTests case. Those cases therefore see each
 * other's database rows and mock output, and they pick rows by unique values or compare log counts
 * before and after. NotificationWorkerRecoveryTests start their own service per test because they
 * pause the worker, lock the database or restart the process.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Xunit;
using ZalmeZa.Service.Domain;

namespace ZalmeZa.Tests;

public sealed class ServiceFixture : IDisposable
{
    /// <summary>
    /// Initialized before the constructor body runs, so its URL is ready when the service is
    /// created.
    /// </summary>
    public MockApiHost Mock { get; } = new();
    public ServiceHost Service { get; }

    /// <summary>
    /// The 1024-byte limit is the one the large-file case exceeds by a single byte.
    /// </summary>
    public ServiceFixture() => Service = new ServiceHost(Mock.Url, "--MessagingApi:ProxyMaxFileSizeBytes=1024");

    public void Dispose()
    {
        // Disposed in reverse order of creation.
        Service.Dispose();
        Mock.Dispose();
    }
}

public class ServiceTests(ServiceFixture fixture) : IClassFixture<ServiceFixture>
{
    private readonly ServiceHost _service = fixture.Service;
    private HttpClient Client => _service.Client;

    [Fact]
    public async Task Startup_CopiesSettings_CreatesDatabase_AndLogsMessagingApiSettings()
    {
        // The shipped file is taken from the service's build output for the same configuration as
        // the tests.
        var shipped = Path.Combine(ProgramProcess.BuildOutput("src/ZalmeZa.Service"), "settings.json");
        var copied = Path.Combine(_service.RootDataPath, "Data", "settings.json");

        Assert.Equal(File.ReadAllText(shipped), File.ReadAllText(copied));
        Assert.True(File.Exists(Path.Combine(_service.RootDataPath, "Data", "messaging.db")));
        // Startup log lines are checked in the collected process output, which holds stdout and
        // stderr together.
        Assert.Contains("Client: 000999", _service.Process.Output);
        Assert.Contains($"Aplicación escuchando en: {_service.Url}", _service.Process.Output);
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(_service.RootDataPath, "Logs")));
        Assert.Equal(HttpStatusCode.OK, (await Client.GetAsync("/admin/status")).StatusCode);
    }

    [Fact]
    public async Task QueuedNotification_IsSentByWorkerThroughSendPdf_WithItsAttempt()
    {
        // Written under the service's data folder so the worker can open it as a local path.
        var pdf = Path.Combine(_service.RootDataPath, "ticket.pdf");
        File.WriteAllText(pdf, "%PDF-1.4 ticket");

        var queued = await _service.QueueAsync(new { Channel = "whatsapp", To = "5512345678", Subject = "Ticket", Text = "Gracias", File = pdf });
        var sent = await _service.WaitForStatusAsync(queued, NotificationStatus.Sent);

        // A retry would add a second attempt and fail Assert.Single.
        var attempt = Assert.Single(_service.Attempts(queued));
        Assert.True(attempt.Success);
        Assert.StartsWith("SM", attempt.TwilioSid);
        Assert.Null(sent.LastError);
        // The mock logs the received file name, which shows the file was actually forwarded.
        Assert.Contains("Archivo recibido: ticket.pdf", fixture.Mock.Process.Output);
    }

    [Fact]
    public async Task QueuedNotification_WithoutFile_IsFailed()
    {
        var queued = await _service.QueueAsync(new { Channel = "whatsapp", To = "5512345678", Text = "sin archivo" });
        // With no file the worker fails the notification instead of sending it, but still records
        // one failed attempt.
        var failed = await _service.WaitForStatusAsync(queued, NotificationStatus.Failed);

        Assert.Equal("Notification sin File configurado.", failed.LastError);
        Assert.False(Assert.Single(_service.Attempts(queued)).Success);
    }

    /// <summary>
    /// A whitespace-only To counts as missing, like an empty Channel. For sendv2, Text carries the
    /// e-mail and Subject the folio, as the success test below shows.
    /// </summary>
    [Theory]
    [InlineData("/bridge/messages/send", """{"Channel":"","To":"5512345678","Text":"x"}""", "Channel y To son requeridos.")]
    [InlineData("/bridge/messages/send", """{"Channel":"whatsapp","To":" ","Text":"x"}""", "Channel y To son requeridos.")]
    [InlineData("/bridge/twilio/sendv1", """{"To":"5512345678","Text":""}""", "Los campos To y Text son requeridos.")]
    [InlineData("/bridge/twilio/sendv2", """{"To":"5512345678","Text":"a@b.com"}""", "Los campos To y Subject (Folio) son requeridos.")]
    public async Task Bridge_RejectsMissingRequiredFields(string path, string json, string message)
    {
        using var response = await Client.PostAsync(path, new StringContent(json, System.Text.Encoding.UTF8, "application/json"));

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        // The error is read as a JSON string, not as raw text.
        Assert.Equal(message, await response.Content.ReadFromJsonAsync<string>());
    }

    [Fact]
    public async Task SendV1_SendsThroughSendPdf_AndStoresNotificationWithAttempt()
    {
        var pdf = Path.Combine(_service.RootDataPath, "directo.pdf");
        File.WriteAllText(pdf, "%PDF-1.4 directo");

        using var response = await Client.PostAsJsonAsync("/bridge/twilio/sendv1",
            new { To = "5512345678", Text = "hola", Subject = "Ticket", File = pdf });
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.True(body.GetProperty("success").GetBoolean());
        Assert.Equal("Message created and queued by mock Twilio API.", body.GetProperty("message").GetString());
        using var db = _service.OpenDatabase();
        // File names are unique to each test, so the shared database gives exactly one match.
        var notification = db.Notifications.Single(n => n.File == pdf);
        Assert.Equal(NotificationStatus.Sent, notification.Status);
        // The sid in the HTTP reply must be the one stored on the attempt, which ties the reply to
        // the database row.
        Assert.Equal(body.GetProperty("sid").GetString(), Assert.Single(_service.Attempts(notification.Id)).TwilioSid);
    }

    [Theory]
    [InlineData("/bridge/twilio/sendv2")]
    [InlineData("/bridge/twilio/send")]
    public async Task SendV2_SendsThroughSendTemplate_AndStoresNotificationWithAttempt(string path)
    {
        // The path doubles as Subject, which gives each case a unique key in the shared database
        // and a folio the mock echoes in its log.
        using var response = await Client.PostAsJsonAsync(path,
            new { To = "5512345678", Text = "cliente@example.com", Subject = path, From = "5511111111" });
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The V2 message shows these routes forward to send-template, while sendv1 reaches
        // send-pdf.
        Assert.Equal("Message created and queued by mock Twilio API V2.", body.GetProperty("message").GetString());
        using var db = _service.OpenDatabase();
        var notification = db.Notifications.Single(n => n.Subject == path);
        Assert.Equal(NotificationStatus.Sent, notification.Status);
        Assert.Equal(body.GetProperty("sid").GetString(), Assert.Single(_service.Attempts(notification.Id)).TwilioSid);
        Assert.Contains("folio: " + path, fixture.Mock.Process.Output);
    }

    [Fact]
    public async Task SendTemplateProxy_ForwardsFormAndFile_AndEchoesCorrelationId()
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/bridge/twilio/send-template") { Content = ServiceHost.TemplateForm() };
        // The same header value has to reach the mock and come back on the response.
        request.Headers.Add("x-correlation-id", "proxy-corr-1");

        using var response = await Client.SendAsync(request);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("proxy-corr-1", response.Headers.GetValues("x-correlation-id").Single());
        Assert.Equal("AC-test-sid", body.GetProperty("twilio").GetProperty("account_sid").GetString());
        Assert.Equal("V2 - F-100", body.GetProperty("twilio").GetProperty("body").GetString());
        Assert.Contains("x-correlation-id: proxy-corr-1", fixture.Mock.Process.Output);
        Assert.Contains("Archivo recibido: ticket.pdf (15 bytes)", fixture.Mock.Process.Output);

        // Without the header the service generates an ID of 32 lowercase hex digits, the shape of
        // a Guid formatted with N.
        using var withoutId = await Client.PostAsync("/bridge/twilio/send-template", ServiceHost.TemplateForm());
        Assert.Equal(HttpStatusCode.OK, withoutId.StatusCode);
        Assert.Matches("^[0-9a-f]{32}$", withoutId.Headers.GetValues("x-correlation-id").Single());
    }

    [Theory]
    [InlineData("omit:twilioAuthToken", 400, "Faltan campos requeridos: twilioAuthToken.")]
    [InlineData("email:no-es-correo", 400, "El campo correoElectronico no tiene un formato válido.")]
    [InlineData("file:empty", 400, "El archivo adjunto está vacío.")]
    [InlineData("file:large", 413, "El archivo adjunto excede el tamaño máximo permitido de 1024 bytes.")]
    [InlineData("file:text", 400, "El archivo adjunto no cumple con los tipos permitidos. ContentType=text/plain, Extension=.txt.")]
    public async Task SendTemplateProxy_RejectsInvalidForm_WithoutForwarding(string change, int status, string message)
    {
        // Each case is written as kind:value; the default arm below covers file:text.
        var (kind, value) = (change.Split(':')[0], change.Split(':')[1]);
        // For file:large, 1025 bytes is one over the fixture's limit and must give 413 rather than
        // 400.
        var form = kind switch
        {
            "omit" => ServiceHost.TemplateForm(omit: value),
            "email" => ServiceHost.TemplateForm(correoElectronico: value),
            "file" when value == "empty" => ServiceHost.TemplateForm(file: []),
            "file" when value == "large" => ServiceHost.TemplateForm(file: new byte[1025]),
            _ => ServiceHost.TemplateForm(fileName: "nota.txt", fileType: "text/plain")
        };
        // Taken before and after the call; equal counts show the invalid form never reached the
        // mock.
        var forwardedBefore = Forwarded();

        using var response = await Client.PostAsync("/bridge/twilio/send-template", form);

        Assert.Equal(status, (int)response.StatusCode);
        // The exact match on ReadAsStringAsync shows that proxy validation errors are plain text,
        // unlike the bridge errors above, which are JSON strings.
        Assert.Equal(message, await response.Content.ReadAsStringAsync());
        Assert.True(response.Headers.Contains("x-correlation-id"));
        Assert.Equal(forwardedBefore, Forwarded());
    }

    [Fact]
    public async Task SendTemplateProxy_AcceptsAllowedExtensionWhateverItsContentType()
    {
        // The default file keeps its .pdf name; only a generic content type is sent. It must still
        // pass, while the text case above fails on both type and extension.
        using var response = await Client.PostAsync("/bridge/twilio/send-template",
            ServiceHost.TemplateForm(fileType: "application/octet-stream"));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    }

    [Fact]
    public async Task OpenApi_DescribesTheEndpoints_AndScalarServesItsPage()
    {
        var document = await Client.GetFromJsonAsync<JsonElement>("/openapi/v1.json");
        var paths = document.GetProperty("paths");

        foreach (var path in new[] { "/bridge/messages/send", "/bridge/twilio/send-template", "/admin/status", "/admin/notifications/{id}/retry" })
            Assert.True(paths.TryGetProperty(path, out _), path);
        // The reference page under /scalar/ has to carry the API document's title.
        Assert.Contains("Vireo Messaging", await Client.GetStringAsync("/scalar/"));
    }

    [Fact]
    public async Task NetworkShareAttachment_WithoutMonitor_FailsWithMonitorMessage()
    {
        // A network-share path is refused with a message that asks for the monitor application to
        // be open.
        using var response = await Client.PostAsJsonAsync("/bridge/twilio/sendv1",
            new { To = "5512345678", Text = "hola", File = @"\\servidor\tickets\t.pdf" });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("Asegúrese de tener el Monitor de Mensajería abierto", await response.Content.ReadFromJsonAsync<string>());
    }

    /// <summary>
    /// Split yields one more piece than there are matches, so two logged requests give 3; only the
    /// difference between two calls is used.
    /// </summary>
    private int Forwarded() => fixture.Mock.Process.Output.Split("Nueva Peticion V2").Length;
}

/// <summary>
/// Each test here starts its own service, because pausing the worker, locking the database and
/// restarting would disturb the shared fixture.
/// </summary>
public class NotificationWorkerRecoveryTests(MockApiHost mock) : IClassFixture<MockApiHost>
{
    /// <summary>
    /// The mock's send-pdf route, to which query options such as delayMs are appended.
    /// </summary>
    private string SendPdf => mock.Url + "/api_pedidos/api/twilio/send-pdf";

    [Fact]
    public async Task Worker_KeepsSending_AfterTransientDatabaseError()
    {
        using var service = new ServiceHost(mock.Url);
        var pdf = Path.Combine(service.RootDataPath, "bloqueo.pdf");
        File.WriteAllText(pdf, "%PDF-1.4 bloqueo");
        // Pausing keeps the worker from sending before the lock is taken.
        await service.Client.PostAsync("/admin/pause", null);
        var queued = await service.QueueAsync(new { Channel = "whatsapp", To = "5512345678", Text = "bloqueo", File = pdf });

        using (var db = service.OpenDatabase())
        {
            db.Database.OpenConnection();
            // An exclusive transaction on an explicitly opened connection blocks the service's
            // database access until the rollback below.
            db.Database.ExecuteSqlRaw("BEGIN EXCLUSIVE");
            await service.Client.PostAsync("/admin/resume", null);
            // The lock error in the output shows the worker hit it; up to 90 seconds are allowed
            // for it to appear.
            await service.Process.WaitForOutputAsync("database is locked", 90);
            // Releasing the lock lets the later Sent status prove the worker kept running after
            // the error.
            db.Database.ExecuteSqlRaw("ROLLBACK");
        }

        await service.WaitForStatusAsync(queued, NotificationStatus.Sent);
    }

    [Fact]
    public async Task Worker_RequeuesSendInterruptedByShutdown_AndSendsItAfterRestart()
    {
        // A 30-second mock delay keeps the send in flight, so the restart interrupts it.
        using var service = new ServiceHost(mock.Url, $"--MessagingApi:MockEndpointUrl={SendPdf}?delayMs=30000");
        var pdf = Path.Combine(service.RootDataPath, "apagado.pdf");
        File.WriteAllText(pdf, "%PDF-1.4 apagado");
        var queued = await service.QueueAsync(new { Channel = "whatsapp", To = "5512345678", Text = "apagado", File = pdf });
        // Waiting for Sending makes sure the attempt has begun before the restart.
        await service.WaitForStatusAsync(queued, NotificationStatus.Sending);

        // The restarted service runs without the delay, and the test then finds the same
        // notification in its database.
        service.Restart($"--MessagingApi:MockEndpointUrl={SendPdf}");

        await service.WaitForStatusAsync(queued, NotificationStatus.Sent);
        // The interrupted attempt is recorded as failed and the requeued one as successful, in
        // that time order.
        Assert.Equal([false, true], service.Attempts(queued).OrderBy(a => a.AttemptAtUtc).Select(a => a.Success));
    }
}
