/*
 * Starts the mock API and the messaging service as separate dotnet processes on free loopback
 * ports and gives tests an HttpClient for each. Both constructors block until the process prints
 * its listening line, so a test can call it right away. ServiceHost runs the service on its own
 * temporary data root, in Mock mode, pointed at the mock's send-pdf and send-template routes. Its
 * helpers read the service's SQLite database directly to poll notification status and attempts,
 * and TemplateForm builds send-template forms for proxy tests.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Xunit;
using ZalmeZa.Service.Data;
using ZalmeZa.Service.Domain;

namespace ZalmeZa.Tests;

/// <summary>The mock messaging API on a free port.</summary>
public sealed class MockApiHost : IDisposable
{
    public MockApiHost()
    {
        var port = ProgramProcess.FreePort();
        Url = $"http://127.0.0.1:{port}";
        // DefaultMode=success makes the mock succeed unless a request's header or query asks for
        // another mode.
        Process = ProgramProcess.Dotnet("src/ZalmeZa.MockApi", "ZalmeZa.MockApi",
            $"--Port={port}", "--DefaultMode=success");
        Process.WaitForOutputAsync("Now listening on").GetAwaiter().GetResult();
        Client = new HttpClient { BaseAddress = new Uri(Url) };
    }

    public string Url { get; }
    public ProgramProcess Process { get; }
    public HttpClient Client { get; }

    public void Dispose() => Process.Dispose();
}

/// <summary>The messaging service started as Program.cs starts it, against a mock.</summary>
public sealed class ServiceHost : IDisposable
{
    /// <param name="extraArguments">command-line settings; {self} stands for the service's own URL.</param>
    public ServiceHost(string mockUrl, params string[] extraArguments)
    {
        // A fresh directory per host keeps services apart; Dispose deletes it together with
        // everything the service wrote.
        RootDataPath = Directory.CreateTempSubdirectory("zalmeza-service-").FullName;
        Url = $"http://127.0.0.1:{ProgramProcess.FreePort()}";
        // Extra settings are appended last, with {self} replaced by this service's Url, so
        // "--Key={self}/bridge" becomes the Url followed by /bridge.
        _arguments =
        [
            $"--RootDataPath={RootDataPath}",
            $"--urls={Url}",
            "--MessagingApi:Mode=Mock",
            $"--MessagingApi:MockEndpointUrl={mockUrl}/api_pedidos/api/twilio/send-pdf",
            $"--MessagingApi:MockEndpointUrlv2={mockUrl}/api_pedidos/api/twilio/send-template",
            .. extraArguments.Select(argument => argument.Replace("{self}", Url))
        ];
        Process = Start();
        Client = new HttpClient { BaseAddress = new Uri(Url) };
    }

    private string[] _arguments;

    public string RootDataPath { get; }
    public string Url { get; }
    public ProgramProcess Process { get; private set; }
    public HttpClient Client { get; }

    /// <summary>Stops the service as its host does and starts it again on the same data, with further settings.</summary>
    public void Restart(params string[] extraArguments)
    {
        Process.Stop();
        Process.Dispose();
        // New arguments are appended after the old ones, so the restarted service keeps the same
        // data root and URL, and a repeated key takes the later value.
        _arguments = [.. _arguments, .. extraArguments];
        Process = Start();
    }

    private ProgramProcess Start()
    {
        var process = ProgramProcess.Dotnet("src/ZalmeZa.Service", "ZalmeZa.Service", _arguments);
        process.WaitForOutputAsync("Aplicación escuchando en").GetAwaiter().GetResult();
        return process;
    }

    /// <summary>
    /// Pooling=False closes the file when the context is disposed, so no pooled connection stays
    /// open while Dispose deletes the directory.
    /// </summary>
    public MessagingDbContext OpenDatabase() =>
        new(new DbContextOptionsBuilder<MessagingDbContext>()
            .UseSqlite($"Data Source={Path.Combine(RootDataPath, "Data", "messaging.db")};Pooling=False")
            .Options);

    public async Task<Notification> WaitForStatusAsync(Guid id, NotificationStatus status, int timeoutSeconds = 30)
    {
        Notification? notification = null;
        // Each poll opens a fresh untracked context so it sees the service's latest write; Single
        // throws if the id is not in the table.
        await Process.WaitUntilAsync(() =>
        {
            using var db = OpenDatabase();
            notification = db.Notifications.AsNoTracking().Single(n => n.Id == id);
            return notification.Status == status;
        }, $"notification {id} to be {status}", timeoutSeconds);
        // Returns the last row read, which is the one whose status matched.
        return notification!;
    }

    /// <summary>POST /bridge/messages/send; the queued notification's id.</summary>
    public async Task<Guid> QueueAsync(object request)
    {
        using var response = await Client.PostAsJsonAsync("/bridge/messages/send", request);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Queued", body.GetProperty("status").GetString());
        return body.GetProperty("messageId").GetGuid();
    }

    public List<NotificationAttempt> Attempts(Guid notificationId)
    {
        using var db = OpenDatabase();
        return db.Attempts.AsNoTracking().Where(a => a.NotificationId == notificationId).ToList();
    }

    /// <summary>A send-template form with every required field, and a PDF unless told otherwise.</summary>
    public static MultipartFormDataContent TemplateForm(
        string? correoElectronico = "cliente@example.com",
        byte[]? file = null,
        string fileName = "ticket.pdf",
        string fileType = "application/pdf",
        string? omit = null)
    {
        var fields = new Dictionary<string, string?>
        {
            ["folio"] = "F-100",
            ["numero"] = "5511111111",
            ["correoElectronico"] = correoElectronico,
            ["destinationNumber"] = "5512345678",
            ["twilioSID"] = "AC-test-sid",
            ["twilioAuthToken"] = "token-secreto-9876",
            ["twilioPhone"] = "5519999999"
        };
        var form = new MultipartFormDataContent();
        // Omitting a field by name lets a test send a form that lacks exactly that field; a null
        // value is sent as an empty string.
        foreach (var (name, value) in fields.Where(f => f.Key != omit))
            form.Add(new StringContent(value ?? string.Empty), name);

        // Without given bytes, the file part is a short PDF-header text sent under the field name
        // file.
        var fileContent = new ByteArrayContent(file ?? "%PDF-1.4 ticket"u8.ToArray());
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(fileType);
        form.Add(fileContent, "file", fileName);
        return form;
    }

    public void Dispose()
    {
        Process.Dispose();
        Directory.Delete(RootDataPath, recursive: true);
    }
}
