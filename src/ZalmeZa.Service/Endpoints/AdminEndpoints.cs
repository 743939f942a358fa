/*
 * Handlers for the admin routes: a status summary, the notification list, requeueing one
 * notification, and pausing or resuming processing. They work only through the injected
 * MessagingDbContext and the ProcessingState flag. Pause and resume flip that flag, and GetStatus
 * reports it together with per-status counts.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using ZalmeZa.Service.Data;
using ZalmeZa.Service.Domain;
using ZalmeZa.Service.Services;

namespace ZalmeZa.Service.Endpoints;

public static class AdminEndpoints
{
    public static async Task<Ok<StatusResponse>> GetStatus(
        MessagingDbContext db,
        ProcessingState processingState,
        CancellationToken cancellationToken)
    {
        // Counting is grouped in the database, so only statuses that have rows come back; for
        // example, three Failed rows and one Sent row give {Failed: 3, Sent: 1}.
        var counts = await db.Notifications
            .GroupBy(n => n.Status)
            .Select(g => new { Status = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Status, x => x.Count, cancellationToken);

        // Each enum value is then listed by name, with zero when it has no rows, so the response
        // always carries the same keys and a client can read any status without checking that it
        // exists.
        var notifications = Enum.GetValues<NotificationStatus>()
            .ToDictionary(status => status.ToString(), status => counts.GetValueOrDefault(status));

        return TypedResults.Ok(new StatusResponse(processingState.IsPaused, notifications));
    }

    public static async Task<Ok<List<Notification>>> ListNotifications(
        MessagingDbContext db,
        CancellationToken cancellationToken)
    {
        // Returns every row, newest CreatedAtUtc first, with no paging.
        var notifications = await db.Notifications
            .OrderByDescending(n => n.CreatedAtUtc)
            .ToListAsync(cancellationToken);

        return TypedResults.Ok(notifications);
    }

    public static async Task<Results<Ok<Notification>, NotFound<string>>> RetryNotification(
        Guid id,
        MessagingDbContext db,
        ILogger<BridgeEndpointsLog> logger,
        CancellationToken cancellationToken)
    {
        // FindAsync looks the id up by primary key; an unknown id answers 404 with a message and
        // changes nothing.
        var notification = await db.Notifications.FindAsync([id], cancellationToken);
        if (notification is null)
            return TypedResults.NotFound($"Notification {id} no encontrada.");

        // Only the status is reset to Queued and saved; the other fields stay as they were, so
        // processing can pick the row up again.
        notification.Status = NotificationStatus.Queued;
        await db.SaveChangesAsync(cancellationToken);

        logger.LogInformation("Notification {NotificationId} reencolada para reintento.", id);
        return TypedResults.Ok(notification);
    }

    public static Ok<ProcessingStateResponse> PauseProcessing(ProcessingState processingState, ILogger<BridgeEndpointsLog> logger)
    {
        // Pausing twice leaves the flag true and returns the same response.
        processingState.IsPaused = true;
        logger.LogInformation("⏸️ Procesamiento pausado.");
        return TypedResults.Ok(new ProcessingStateResponse(processingState.IsPaused));
    }

    public static Ok<ProcessingStateResponse> ResumeProcessing(ProcessingState processingState, ILogger<BridgeEndpointsLog> logger)
    {
        processingState.IsPaused = false;
        logger.LogInformation("▶️ Procesamiento reanudado.");
        return TypedResults.Ok(new ProcessingStateResponse(processingState.IsPaused));
    }

    public record StatusResponse(bool IsPaused, Dictionary<string, int> Notifications);

    public record ProcessingStateResponse(bool IsPaused);
}
