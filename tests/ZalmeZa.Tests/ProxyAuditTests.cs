/*
 * Runs the service against a fresh PostgreSQL database with proxy auditing on, sends one valid and
 * one invalid template form through the proxy, then reads the audit table through the service's
 * design-time context factory. The checks expect exactly one completed row per call, keyed by
 * correlation ID. The success row must hold the forwarded fields, file details and remote reply,
 * and the rejected row the validation message. On every row the auth token may appear only as a
 * masked suffix and a SHA-256 hex hash.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Xunit;
using ZalmeZa.Service.Data;

namespace ZalmeZa.Tests;

/// <summary>The proxy audit against the PostgreSQL that .ci/run starts (ZALMEZA_TEST_POSTGRES).</summary>
public class ProxyAuditTests(MockApiHost mock) : IClassFixture<MockApiHost>
{
    [Fact]
    public async Task SendTemplateProxy_WithAuditOn_LeavesOneCompletedRowPerCall_TokenOnlyMaskedAndHashed()
    {
        // Without the server setting the test fails at once, pointing to the CI script, instead of
        // being skipped.
        var server = Environment.GetEnvironmentVariable("ZALMEZA_TEST_POSTGRES")
            ?? throw new InvalidOperationException("ZALMEZA_TEST_POSTGRES is not set: run the tests with bash .ci/run.");
        // A new database name for each run keeps rows from earlier runs out of the count of two
        // checked below.
        var connectionString = new NpgsqlConnectionStringBuilder(server) { Database = $"zalmeza_audit_{Guid.NewGuid():N}" }.ConnectionString;
        using var service = new ServiceHost(mock.Url, "--AuditPostgres:Enabled=true", $"--AuditPostgres:ConnectionString={connectionString}");

        Assert.Equal(HttpStatusCode.OK, (await Send(service, "audit-ok", ServiceHost.TemplateForm())).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(service, "audit-invalid", ServiceHost.TemplateForm(omit: "numero"))).StatusCode);

        // Set before the factory runs so that it connects to this test's database; the double
        // underscore is the configuration separator for AuditPostgres:ConnectionString.
        Environment.SetEnvironmentVariable("AuditPostgres__ConnectionString", connectionString);
        await using var db = new ProxyAuditDbContextFactory().CreateDbContext([]);
        // Keyed by correlation ID, so two rows for one call would make ToDictionaryAsync throw
        // instead of passing the count check.
        var rows = await db.ProxyMessageAudits.AsNoTracking().ToDictionaryAsync(a => a.CorrelationId);

        Assert.Equal(2, rows.Count);
        var forwarded = rows["audit-ok"];
        Assert.True(forwarded.Success);
        Assert.Equal(200, forwarded.RemoteStatusCode);
        Assert.Contains("V2 - F-100", forwarded.RemoteResponseBody);
        Assert.Equal(mock.Url + "/api_pedidos/api/twilio/send-template", forwarded.ForwardEndpointUrl);
        Assert.Equal(("F-100", "5511111111", "cliente@example.com", "5512345678"),
            (forwarded.Folio, forwarded.Numero, forwarded.CorreoElectronico, forwarded.DestinationNumber));
        Assert.Equal(("ticket.pdf", 15L, true), (forwarded.FileName, forwarded.FileLength, forwarded.HasFile));
        // Only the token's last four characters, 9876, stay readable.
        Assert.Equal("**************9876", forwarded.TwilioAuthTokenMasked);
        Assert.Equal(Convert.ToHexString(SHA256.HashData("token-secreto-9876"u8)), forwarded.TwilioAuthTokenHash);

        var rejected = rows["audit-invalid"];
        Assert.False(rejected.Success);
        Assert.Equal("Faltan campos requeridos: numero.", rejected.ErrorMessage);
        // The form was rejected before forwarding, so no remote status was recorded.
        Assert.Null(rejected.RemoteStatusCode);

        Assert.All(rows.Values, row =>
        {
            Assert.NotNull(row.CompletedAtUtc);
            Assert.NotNull(row.DurationMs);
            // Serializing the whole row checks that no column at all holds the plain token, not
            // only the two token columns.
            Assert.DoesNotContain("token-secreto", JsonSerializer.Serialize(row));
        });
    }

    /// <summary>
    /// Posts the form with a caller-chosen correlation ID so that the row for each call can be
    /// looked up by that key.
    /// </summary>
    private static async Task<HttpResponseMessage> Send(ServiceHost service, string correlationId, HttpContent form)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/bridge/twilio/send-template") { Content = form };
        request.Headers.Add("x-correlation-id", correlationId);
        return await service.Client.SendAsync(request);
    }
}
