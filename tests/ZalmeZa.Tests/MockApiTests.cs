/*
 * Calls the mock API process directly through a host shared by the class. It checks the root
 * banner, the JSON shape of send-pdf answers, how modes given in the header and the query combine
 * with a forced status, and that send-template echoes the correlation header.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace ZalmeZa.Tests;

public class MockApiTests(MockApiHost mock) : IClassFixture<MockApiHost>
{
    private const string SendPdf = "/api_pedidos/api/twilio/send-pdf";
    private const string SendTemplate = "/api_pedidos/api/twilio/send-template";

    [Fact]
    public async Task Root_AnswersBanner()
    {
        var banner = await mock.Client.GetStringAsync("/");

        Assert.Contains("ZalmeZa Mock API is running", banner);
    }

    [Fact]
    public async Task SendPdf_AnswersTwilioLikeJson_ModeForcesOutcome_AndDelayMsDelays()
    {
        var stopwatch = Stopwatch.StartNew();
        // The header asks for failure and no query mode is given, so the mock reports failure
        // inside the JSON while the HTTP status still passes PostAsync's EnsureSuccessStatusCode.
        // delayMs=300 must hold the answer back for at least 300 ms.
        var ok = await PostAsync($"{SendPdf}?delayMs=300", header: "fail", query: null);
        stopwatch.Stop();

        Assert.False(ok.GetProperty("success").GetBoolean());
        Assert.Equal(500, ok.GetProperty("code").GetInt32());
        Assert.Equal(30003, ok.GetProperty("twilioErrorCode").GetInt32());
        Assert.True(stopwatch.ElapsedMilliseconds >= 300);

        // A mode in the query overrides the header: with header fail and mode=success, the answer
        // succeeds.
        var forced = await PostAsync(SendPdf, header: "fail", query: "success");
        Assert.True(forced.GetProperty("success").GetBoolean());
        Assert.Equal("queued", forced.GetProperty("twilioStatus").GetString());
        Assert.Equal("whatsapp:+5215512345678", forced.GetProperty("twilio").GetProperty("to").GetString());
        // The message body is built from the restaurantName and fileName form fields.
        Assert.Equal("PDF - Vireo Demo Bar (ticket.pdf)", forced.GetProperty("twilio").GetProperty("body").GetString());
    }

    [Fact]
    public async Task SendTemplate_EchoesCorrelationId_AndStatusCodeForcesHttpStatus()
    {
        // statusCode=503 sets the HTTP status and mode=fail gives a failure body. The body text
        // comes from the folio field and the account id from twilioSID.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{SendTemplate}?statusCode=503&mode=fail")
        {
            Content = new MultipartFormDataContent { { new StringContent("F-7"), "folio" }, { new StringContent("AC99"), "twilioSID" } }
        };
        request.Headers.Add("x-correlation-id", "corr-42");

        using var response = await mock.Client.SendAsync(request);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        Assert.Equal("corr-42", response.Headers.GetValues("x-correlation-id").Single());
        Assert.False(body.GetProperty("success").GetBoolean());
        Assert.Equal("V2 - F-7", body.GetProperty("twilio").GetProperty("body").GetString());
        Assert.Equal("AC99", body.GetProperty("twilio").GetProperty("account_sid").GetString());
    }

    private async Task<JsonElement> PostAsync(string path, string? header, string? query)
    {
        // A null query leaves the path as given, so a query string already in it is kept.
        var uri = query is null ? path : $"{path}?mode={query}";
        var form = new MultipartFormDataContent
        {
            { new StringContent("Vireo Demo Bar"), "restaurantName" },
            { new StringContent("5512345678"), "destinationNumber" },
            { new StringContent("ticket.pdf"), "fileName" }
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = form };
        if (header is not null)
            request.Headers.Add("X-Mock-Mode", header);
        using var response = await mock.Client.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }
}
