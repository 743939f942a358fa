using ZalmeZa.Monitor.Models;

namespace ZalmeZa.Monitor.Infrastructure;

public class TaskSchedulerService : IDisposable
{
    private readonly AppSettings _settings;
    private readonly Func<Task> _taskToRun;
    private CancellationTokenSource? _cts;
    private Task? _timerTask;

    public TaskSchedulerService(AppSettings settings, Func<Task> taskToRun)
    {
        _settings = settings;
        _taskToRun = taskToRun;
    }

    public void Start()
    {
        // Cancelling any previous loop first keeps only one scheduler loop running per instance.
        Stop();
        _cts = new CancellationTokenSource();
        _timerTask = RunSchedulerAsync(_cts.Token);
    }

    public void Stop()
    {
        // Cancelling wakes a pending Task.Delay with OperationCanceledException, which ends the
        // loop quietly.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    private async Task RunSchedulerAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Check if new scheduling is enabled. If not, sleep briefly and check again
                if (!_settings.IsAutoUpdateEnabled)
                {
                    // Settings are reread on each pass, so enabling takes effect within five
                    // minutes.
                    await Task.Delay(TimeSpan.FromMinutes(5), ct);
                    continue;
                }

                // Calculate time until the target hour
                if (!TimeSpan.TryParse(_settings.UpdateScheduleTime, out var scheduledTime))
                {
                    // Empty or unparseable values fall back to 06:00.
                    scheduledTime = new TimeSpan(6, 0, 0); // Default 6:00 AM
                }

                var now = DateTime.Now;
                var target = now.Date.Add(scheduledTime);

                // If target time for today has passed, schedule for tomorrow
                if (now >= target)
                {
                    // A time already reached today rolls to tomorrow: at 07:30 with 06:00
                    // scheduled, the delay is 22h30m.
                    target = target.AddDays(1);
                }

                var delay = target - now;
                if (delay.TotalMilliseconds > 0)
                {
                    await Task.Delay(delay, ct);
                }

                if (ct.IsCancellationRequested) break;

                try
                {
                    // A failing run is swallowed so the schedule carries on to the next day.
                    await _taskToRun();
                }
                catch (Exception)
                {
                }

                // Sleep 1 minute so we don't run twice at the exact same second
                await Task.Delay(TimeSpan.FromMinutes(1), ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            if (!ct.IsCancellationRequested)
            {
                // Fallback delay and restart on catastrophic error to prevent dropping out
                await Task.Delay(TimeSpan.FromMinutes(1), ct);
                // Start replaces the token source, so the restarted loop runs under a fresh token.
                Start();
            }
        }
    }

    public void Dispose()
    {
        Stop();
        GC.SuppressFinalize(this);
    }
}
