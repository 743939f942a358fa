/*
 * Runs a local web host that copies files on request and checks for updates. Main binds
 * AppSettings from the command line and environment. It starts the host on one fixed loopback
 * address before running the startup update check, so the copy endpoint answers while that check
 * runs. Afterwards a TaskSchedulerService repeats the check at the configured time until shutdown.
 * The single UpdateApp built from those settings serves both the startup check and the scheduled
 * callback.
 */
using Serilog;
using ZalmeZa.Monitor.Infrastructure;
using ZalmeZa.Monitor.Models;

public class Program
{
    static async Task Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
        builder.Host.UseSerilog();

        // Falls back to the property defaults when binding returns null.
        var settings = builder.Configuration.Get<AppSettings>() ?? new AppSettings();
        var updateApp = new UpdateApp(settings);

        var app = builder.Build();
        // Clearing first drops any URL given through configuration, so the host listens only on
        // the address added next.
        app.Urls.Clear();
        app.Urls.Add("http://127.0.0.1:6060");

        // Copia un archivo de red a un temporal local para el servicio de mensajería
        app.MapPost("/copiar/", async (HttpRequest request) =>
        {
            using var reader = new StreamReader(request.Body);
            var sourcePath = await reader.ReadToEndAsync();
            try
            {
                // The copy gets a random 32-hex-digit name plus the source's extension, so a
                // share's ticket.pdf becomes a fresh <guid>.pdf in the temp folder and parallel
                // copies get distinct names.
                var tempPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}{Path.GetExtension(sourcePath)}");
                File.Copy(sourcePath, tempPath);
                Log.Information("📄 Archivo copiado: {Source} -> {TempPath}", sourcePath, tempPath);
                return Results.Text(tempPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                Log.Warning("No se pudo copiar el archivo {Source}: {Error}", sourcePath, ex.Message);
                // An empty body makes File.Copy throw ArgumentException. Like a missing or
                // unreadable source, this answers 404 with the error text.
                return Results.Text($"No se pudo copiar el archivo: {ex.Message}", statusCode: StatusCodes.Status404NotFound);
            }
        });

        await app.StartAsync();
        Log.Information("🚀 Monitor de Mensajería escuchando en {Urls}", string.Join(", ", app.Urls));

        // This result is logged before the scheduler line below, so anything waiting for that line
        // already has the startup check's outcome in the output.
        Log.Information("🔎 {Result}", await updateApp.CheckUpdate(startup: true));

        using var scheduler = new TaskSchedulerService(settings, async () =>
            Log.Information("🔄 Actualización programada: {Result}", await updateApp.CheckUpdate()));
        scheduler.Start();
        Log.Information("⏰ Actualización automática: {Enabled}, hora {Time}", settings.IsAutoUpdateEnabled, settings.UpdateScheduleTime);

        await app.WaitForShutdownAsync();
        Log.CloseAndFlush();
    }
}
