/*
 * Checks how the template proxy answers when forwarding fails. Each case points the forward
 * endpoint at a failing mock, a slow mock, a closed port or the service's own proxy route, with a
 * one-second proxy timeout. The service must pass through the remote 503 or produce 504, 502 or
 * 508 itself, and always echo the correlation ID.
 */
using System.Net;
using Xunit;

namespace ZalmeZa.Tests;

public class ProxyFailureTests(MockApiHost mock) : IClassFixture<MockApiHost>
{
    private const string Template = "/api_pedidos/api/twilio/send-template";

    [Theory]
    [InlineData("{mock}" + Template + "?statusCode=503&mode=fail", 503, "Mock Twilio API V2 failed to create message.")]
    [InlineData("{mock}" + Template + "?delayMs=4000", 504, "El endpoint remoto no respondió dentro de 1 segundos.")]
    [InlineData("http://127.0.0.1:{closed}" + Template, 502, "No se pudo contactar el endpoint remoto")]
    [InlineData("{self}/bridge/twilio/send-template", 508, "se evita el reenvío recursivo")]
    public async Task SendTemplateProxy_AnswersRemoteStatusOrGatewayError(string endpoint, int status, string message)
    {
        // Only {mock} and {closed} are replaced here; {closed} takes a port that was free a moment
        // ago, so nothing should be listening on it.
        endpoint = endpoint.Replace("{mock}", mock.Url).Replace("{closed}", ProgramProcess.FreePort().ToString());
        using var service = new ServiceHost(mock.Url,
            $"--MessagingApi:MockEndpointUrlv2={endpoint}", "--MessagingApi:ProxyTimeoutSeconds=1");
        using var request = new HttpRequestMessage(HttpMethod.Post, "/bridge/twilio/send-template") { Content = ServiceHost.TemplateForm() };
        request.Headers.Add("x-correlation-id", "fallo-1");

        using var response = await service.Client.SendAsync(request);

        Assert.Equal(status, (int)response.StatusCode);
        Assert.Contains(message, await response.Content.ReadAsStringAsync());
        Assert.Equal("fallo-1", response.Headers.GetValues("x-correlation-id").Single());
        // Only the passed-through remote reply keeps the mock's JSON type; the gateway errors the
        // service builds itself are plain text.
        Assert.Equal(status == 503 ? "application/json" : "text/plain", response.Content.Headers.ContentType?.MediaType);
    }
}
