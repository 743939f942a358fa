/*
 * Exercises the admin routes against one service process shared by every test in the class, so the
 * tests see each other's notifications. The pause test checks that sends are refused and queued
 * work waits. The retry test checks that a failed notification gets a second attempt. The status
 * test checks that the counts match the database and that the list is newest first.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using ZalmeZa.Service.Domain;

namespace ZalmeZa.Tests;

public class AdminTests(ServiceFixture fixture) : IClassFixture<ServiceFixture>
{
    private readonly ServiceHost _service = fixture.Service;
    private HttpClient Client => _service.Client;

    [Fact]
    public async Task Pause_Refuses409_AndIdlesWorker_UntilResume()
    {
        // Pausing answers with the new flag in a JSON body under isPaused.
        var paused = await Client.PostAsync("/admin/pause", null);
        Assert.True((await paused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("isPaused").GetBoolean());

        // Each of the three direct send routes must answer 409 Conflict while processing is
        // paused.
        foreach (var path in new[] { "/bridge/twilio/sendv1", "/bridge/twilio/sendv2", "/bridge/twilio/send" })
        {
            using var refused = await Client.PostAsJsonAsync(path, new { To = "5512345678", Text = "hola", Subject = "F-1" });
            Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);
        }

        var pdf = Path.Combine(_service.RootDataPath, "pausa.pdf");
        File.WriteAllText(pdf, "%PDF-1.4 pausa");
        var queued = await _service.QueueAsync(new { Channel = "whatsapp", To = "5512345678", Text = "en pausa", File = pdf });
        // The three-second wait gives the worker time to act; a Queued count of one shows it left
        // the new notification alone while paused.
        await Task.Delay(TimeSpan.FromSeconds(3));
        var status = await Client.GetFromJsonAsync<JsonElement>("/admin/status");
        Assert.True(status.GetProperty("isPaused").GetBoolean());
        Assert.Equal(1, status.GetProperty("notifications").GetProperty("Queued").GetInt32());

        var resumed = await Client.PostAsync("/admin/resume", null);
        Assert.False((await resumed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("isPaused").GetBoolean());
        // After resuming, the same notification must reach Sent.
        await _service.WaitForStatusAsync(queued, NotificationStatus.Sent);
    }

    [Fact]
    public async Task Retry_RequeuesNotificationForTheWorker_UnknownIdIs404()
    {
        // A whatsapp-channel notification without a file ends up Failed, which gives a row to
        // retry.
        var queued = await _service.QueueAsync(new { Channel = "whatsapp", To = "5512345678", Text = "sin archivo" });
        await _service.WaitForStatusAsync(queued, NotificationStatus.Failed);

        using var retry = await Client.PostAsync($"/admin/notifications/{queued}/retry", null);
        Assert.Equal(HttpStatusCode.OK, retry.StatusCode);
        // The retry body is the updated notification, whose status serializes as its enum number.
        Assert.Equal((int)NotificationStatus.Queued, (await retry.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetInt32());

        // A second attempt row shows that the worker processed the requeued notification; it then
        // fails again for the same reason.
        await _service.Process.WaitUntilAsync(() => _service.Attempts(queued).Count == 2, "a second attempt");
        await _service.WaitForStatusAsync(queued, NotificationStatus.Failed);

        using var unknown = await Client.PostAsync($"/admin/notifications/{Guid.NewGuid()}/retry", null);
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task Status_CountsEachStatus_AndNotificationsListNewestFirst()
    {
        var first = await _service.QueueAsync(new { Channel = "whatsapp", To = "5510000001", Text = "primera" });
        var second = await _service.QueueAsync(new { Channel = "whatsapp", To = "5510000002", Text = "segunda" });
        await _service.WaitForStatusAsync(second, NotificationStatus.Failed);

        var list = await Client.GetFromJsonAsync<JsonElement[]>("/admin/notifications");
        var ids = list!.Select(n => n.GetProperty("id").GetGuid()).ToList();
        // The second notification was queued after the first, so newest-first ordering puts it at
        // a lower index.
        Assert.True(ids.IndexOf(second) < ids.IndexOf(first));

        using var db = _service.OpenDatabase();
        var counts = (await Client.GetFromJsonAsync<JsonElement>("/admin/status")).GetProperty("notifications");
        // Every enum name must be present in the status body, zero counts included, and must equal
        // the database count.
        foreach (var status in Enum.GetValues<NotificationStatus>())
            Assert.Equal(db.Notifications.Count(n => n.Status == status), counts.GetProperty(status.ToString()).GetInt32());
    }
}
