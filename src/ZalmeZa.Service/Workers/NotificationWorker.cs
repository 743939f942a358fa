/*
 * Runs a background loop that sends queued notifications one at a time and records each try. On
 * each pass, unless ProcessingState reports a pause, it opens a fresh DI scope and takes the
 * oldest Queued row from MessagingDbContext. It marks that row Sending, hands its payload and file
 * path to IMessagingApiClient, then stores the final status and a NotificationAttempt row holding
 * the request and response JSON. Errors inside a pass are logged and retried after a delay, and
 * shutdown ends the loop through the cancellation token.
 */
using Microsoft.EntityFrameworkCore;
using ZalmeZa.Service.Data;
using ZalmeZa.Service.Domain;
using ZalmeZa.Service.Services;
using System.Text.Json;

namespace ZalmeZa.Service.Workers;

public class NotificationWorker : BackgroundService
{
    /// <summary>
    /// Root provider used only to create a scope per pass, since the DbContext and API client are
    /// resolved from that scope.
    /// </summary>
    private readonly IServiceProvider _sp;
    private readonly ILogger<NotificationWorker> _logger;
    private readonly ProcessingState _processingState;

    public NotificationWorker(IServiceProvider sp, ILogger<NotificationWorker> logger, ProcessingState processingState)
    {
        _sp = sp;
        _logger = logger;
        _processingState = processingState;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("NotificationWorker started.");

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // While paused, the loop checks the flag every five seconds and touches
                    // neither the database nor the API.
                    if (_processingState.IsPaused)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
                        continue;
                    }

                    // The scope is disposed at the end of each pass, so every notification gets
                    // its own DbContext and tracked entities do not pile up across iterations.
                    using var scope = _sp.CreateScope();
                    var db = scope.ServiceProvider.GetRequiredService<MessagingDbContext>();

                    // pick the oldest queued notification
                    var next = await db.Notifications
                        .Where(n => n.Status == NotificationStatus.Queued)
                        .OrderBy(n => n.CreatedAtUtc)
                        .FirstOrDefaultAsync(stoppingToken);

                    // With no queued work, the loop waits two seconds before querying again.
                    if (next is null)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
                        continue;
                    }

                    using (_logger.BeginScope(new Dictionary<string, object>
                    {
                        ["NotificationId"] = next.Id,
                        ["Channel"] = next.Channel,
                        ["To"] = next.To
                    }))
                    {
                        if (_logger.IsEnabled(LogLevel.Information))
                        {
                            _logger.LogInformation("Procesando notificación {Id} ({Channel}) para {To}", next.Id, next.Channel, next.To);
                        }

                        // Mark as Sending (InProgress)
                        next.Status = NotificationStatus.Sending;
                        // Saving Sending before the remote call takes the row out of the Queued
                        // query, so a later pass does not pick it again. If the process dies
                        // mid-send, the row stays Sending.
                        await db.SaveChangesAsync(stoppingToken);

                        // Attempt to send via remote API (respect UseMock per notification)
                        bool success = false;
                        string? lastError = null;
                        var client = scope.ServiceProvider.GetRequiredService<IMessagingApiClient>();
                        var payload = client.CreatePayload(next.To, next.Text, next.Subject);

                        MessagingResponse? apiResponse = null;
                        // Prepare remote request JSON (we send the message JSON plus the file path to be attached)
                        var remoteRequestJson = JsonSerializer.Serialize(new { Message = payload, File = next.File });
                        if (_logger.IsEnabled(LogLevel.Debug))
                        {
                            _logger.LogDebug("Remote request JSON para Notification {NotificationId}: {RemoteRequestJson}", next.Id, remoteRequestJson);
                        }

                        try
                        {
                            // A blank File fails the notification without calling the API.
                            if (string.IsNullOrWhiteSpace(next.File))
                            {
                                success = false;
                                lastError = "Notification sin File configurado.";
                            }
                            else
                            {
                                var (ok, err, resp) = await client.SendAsync(payload, next.File, next.UseMock, stoppingToken);
                                success = ok;
                                lastError = err;
                                apiResponse = resp;
                            }
                        }
                        catch (Exception ex)
                        {
                            success = false;
                            lastError = ex.Message;
                            if (_logger.IsEnabled(LogLevel.Error))
                            {
                                _logger.LogError(ex, "Failed to send notification {Id}", next.Id);
                            }
                        }

                        if (success && _logger.IsEnabled(LogLevel.Information))
                        {
                            _logger.LogInformation("Notification {Id} sent successfully with SID {Sid}", next.Id, apiResponse?.TwilioSid);
                        }

                        // Update notification status and save an attempt record
                        next.LastAttemptAtUtc = DateTime.UtcNow;
                        // Interrumpido por el apagado del host: vuelve a la cola para reintentarse al reiniciar
                        next.Status = success ? NotificationStatus.Sent : stoppingToken.IsCancellationRequested ? NotificationStatus.Queued : NotificationStatus.Failed;
                        // Example: if the host stops while SendAsync is running, the caught
                        // exception sets success to false while the token is cancelled, so the row
                        // goes back to Queued and this error is kept.
                        next.LastError = lastError;

                        // serialize responses for audit (safe JSON)
                        var remoteResponseJson = apiResponse is not null ? JsonSerializer.Serialize(apiResponse) : null;
                        if (apiResponse is not null && _logger.IsEnabled(LogLevel.Debug))
                        {
                            _logger.LogDebug("Remote response JSON para Notification {NotificationId}: {RemoteResponseJson}", next.Id, remoteResponseJson);
                        }

                        // One attempt row is written per pass, whether the notification was sent,
                        // failed or requeued. The Twilio fields stay null when no response came
                        // back.
                        db.Attempts.Add(new NotificationAttempt
                        {
                            NotificationId = next.Id,
                            AttemptAtUtc = DateTime.UtcNow,
                            Success = success,
                            ErrorMessage = lastError,
                            RemoteCode = apiResponse?.Code,
                            TwilioSid = apiResponse?.TwilioSid,
                            TwilioStatus = apiResponse?.TwilioStatus,
                            TwilioErrorCode = apiResponse?.TwilioErrorCode,
                            TwilioErrorType = apiResponse?.TwilioErrorType,
                            TwilioErrorMessage = apiResponse?.TwilioErrorMessage,
                            RemoteRequestJson = remoteRequestJson,
                            RemoteResponseJson = remoteResponseJson,
                            ClientResponseJson = null
                        });
                        // CancellationToken.None lets the final status and attempt be saved even
                        // after shutdown has begun, so a requeued or sent state is not lost.
                        await db.SaveChangesAsync(CancellationToken.None);
                        // Explicit cleanup to help GC of large JSON strings and objects in long loops
                        apiResponse = null;
                    }
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    // Un error transitorio (p. ej. base de datos bloqueada) no detiene el worker
                    _logger.LogError(ex, "Error en el ciclo de NotificationWorker; se reintentará.");
                    // This catch runs only while not stopping, so an error during shutdown skips
                    // it and reaches the outer handlers. The five-second delay also throws on
                    // cancellation, which ends the loop there.
                    await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            _logger.LogInformation("NotificationWorker canceled by host.");
        }
        catch (TaskCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            _logger.LogInformation("NotificationWorker task canceled by host.");
        }
        catch (Exception ex)
        {
            // Any other exception that escapes the loop is logged, and ExecuteAsync then returns,
            // ending the worker.
            _logger.LogError(ex, "Unexpected error in NotificationWorker.");
        }

        _logger.LogInformation("NotificationWorker stopping.");
    }
}
