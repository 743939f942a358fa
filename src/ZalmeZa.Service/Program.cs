/*
 * Starts a web host that exposes the messaging bridge and admin HTTP endpoints and runs a
 * background notification worker. It does this either as a Windows Service or as a console
 * process. Startup reads a few global settings, builds a Serilog logger that writes to the console
 * and to daily rolling files, and layers a per-machine settings.json over the configuration. It
 * registers a local SQLite store and, only when enabled, a PostgreSQL audit store, then brings
 * both schemas up to date before the host runs. Any startup exception is logged as fatal, and the
 * log is always flushed on the way out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZalmeZa.Service.Workers;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Sqlite;
using ZalmeZa.Service.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Scalar.AspNetCore;
using Serilog;
using Serilog.Events;
using System.Net;
using ZalmeZa.Service.Services;
using Microsoft.Extensions.Hosting.WindowsServices;
using Npgsql.EntityFrameworkCore.PostgreSQL;
using ZalmeZa.Service.Endpoints;

public class Program
{
    static void Main(string[] args)
    {

        // Every item in this list is disposed in the finally block after the host has returned or
        // failed.
        var toDispose = new List<IDisposable>();

        // A service process does not start in the application folder, so the executable's
        // directory is used as content root there; a console run keeps the current directory.
        var contentRoot = WindowsServiceHelpers.IsWindowsService()
            ? AppContext.BaseDirectory
            : Directory.GetCurrentDirectory();

        var options = new WebApplicationOptions()
        {
            Args = args,
            ContentRootPath = contentRoot
        };

        var isService = WindowsServiceHelpers.IsWindowsService();
        // Declared outside the try so the catch and finally blocks can log it; it stays empty if
        // startup fails before the name is read.
        var appName = string.Empty;

        try
        {
            var builder = WebApplication.CreateBuilder(options);
            // Relative configuration files such as appsettings.json are resolved next to the
            // executable, whatever the content root is.
            builder.Configuration.SetBasePath(AppContext.BaseDirectory);


            // ---------------------------
            // Settings globales (antes de Serilog)
            // ---------------------------
            string serviceName = builder.Configuration["ServiceName"] ?? "WebApiMessaging";
            // These three values are read before settings.json is added below, so they can only
            // come from the default sources (appsettings, environment, command line), never from
            // the per-machine settings file.
            var databaseName = builder.Configuration["DatabaseName"] ?? "messaging.db";
            var rootDataPath = builder.Configuration["RootDataPath"] ?? "C:\\VireoDocs\\Webapi_Messaging";
            // CreateDirectory does nothing when the folder already exists, so this is safe on
            // every start; it runs before the logger and database use these paths.
            Directory.CreateDirectory(Path.Combine(rootDataPath, "Data"));
            Directory.CreateDirectory(Path.Combine(rootDataPath, "Logs"));

            //
            // Config Serilog
            //
            Log.Logger = new LoggerConfiguration()
    .MinimumLevel.Verbose()
    .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
    .MinimumLevel.Override("System", LogEventLevel.Warning)
    .MinimumLevel.Override("Microsoft.EntityFrameworkCore", LogEventLevel.Error)
    .Enrich.FromLogContext()
    .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
    .WriteTo.File(
    Path.Combine(rootDataPath, "Logs", "messaging_.log"),
    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
    fileSizeLimitBytes: 10_000_000,
    shared: true,
    rollingInterval: RollingInterval.Day,
    rollOnFileSizeLimit: true,
    retainedFileCountLimit: 100,
    retainedFileTimeLimit: TimeSpan.FromDays(21)
    )
    .Filter.ByExcluding("RequestPath like '/admin/status%'")
    .CreateLogger();

            // Falls back to the executable's file name without extension when AppName is not
            // configured.
            appName = builder.Configuration["AppName"] ?? Path.GetFileNameWithoutExtension(Environment.ProcessPath);
            // GetBuildVersionData is split on '|', with part 0 shown as the version and part 1 as
            // the build date. The string needs at least two parts, otherwise indexing [1] throws.
            Log.Information("////===-===-=== Starting {AppName} v{Version} {BuildDate} ===-===-===\\\\\\\\",
                appName,
                new BuildVersion().GetBuildVersionData().Split('|')[0],
                new BuildVersion().GetBuildVersionData().Split('|')[1]
            );

            Log.Information("🚀 Vireo Messaging iniciando...");
            Log.Information("🔧 Modo de ejecución: {Mode}", isService ? "Windows Service" : "Consola");
            Log.Information("📂 ContentRoot: {ContentRoot}", options.ContentRootPath);


            //
            // Settings Local
            //
            var dbPath = Path.Combine(rootDataPath, "Data", databaseName);

            string hostname = String.Empty;
            bool newSettingsFile = false;
            string errorMessage = String.Empty;
            // The per-machine settings file is only seeded when it is missing, so local edits
            // survive restarts.
            if (!File.Exists(Path.Combine(rootDataPath, "Data", "settings.json")))
            {
                newSettingsFile = true;

                try
                {
                    // AppContext.BaseDirectory is a rooted path, so Path.Combine discards
                    // rootDataPath and the source is the settings.json shipped next to the
                    // executable. The false argument makes the copy fail rather than overwrite.
                    File.Copy(
                        Path.Combine(rootDataPath, AppContext.BaseDirectory, "settings.json"),
                        Path.Combine(rootDataPath, "Data", "settings.json")
                        , false);// no sobrescribir si existe

                    hostname = Dns.GetHostName();
                }
                catch (Exception ex)
                {
                    // A failed copy is only logged. Startup continues, and the optional JSON
                    // source below then simply finds no file.
                    errorMessage = ex.Message;
                    Log.Warning("⚠️ No se pudo copiar settings.json a {RootDataPath}: {ErrorMessage}", rootDataPath, errorMessage);
                }

            }
            // Load settings.json
            builder.Configuration.AddJsonFile(Path.Combine(rootDataPath, "Data", "settings.json"), optional: true, reloadOnChange: true);

            // ---------------------------
            // Modo servicio o consola
            // ---------------------------
            if (WindowsServiceHelpers.IsWindowsService())
            {
                Log.Information("🖥️ Registrando host como Windows Service...");
                // The service name comes from the ServiceName setting read earlier, or
                // WebApiMessaging by default.
                builder.Host.UseWindowsService(o => o.ServiceName = serviceName);
            }
            else
            {
                Log.Information("🖥️ Ejecutando con UseConsoleLifetime (modo consola)...");
                builder.Host.UseConsoleLifetime();
            }

            // Routes host and framework logging through the static Serilog logger configured
            // above.
            builder.Host.UseSerilog();

            builder.Services.AddOpenApi();


            // Configuración de PostgreSQL para auditoría proxy
            builder.Services.Configure<AuditPostgresOptions>(
                builder.Configuration.GetSection("AuditPostgres"));

            // ---------------------------
            // Registrar SQLite
            // ---------------------------
            builder.Services.AddDbContext<MessagingDbContext>(options =>
                options.UseSqlite($"Data Source={dbPath}"),
                ServiceLifetime.Scoped,
                ServiceLifetime.Scoped);

            // GetValue<bool> yields false when the key is absent, so auditing is off unless
            // explicitly enabled.
            var auditEnabled = builder.Configuration.GetValue<bool>("AuditPostgres:Enabled");
            var auditConnectionString = builder.Configuration["AuditPostgres:ConnectionString"];
            var auditSchema = builder.Configuration["AuditPostgres:Schema"];

            if (auditEnabled)
            {
                if (string.IsNullOrWhiteSpace(auditConnectionString))
                {
                    // This exception is caught by the outer handler, logged as fatal, and the host
                    // never runs.
                    throw new InvalidOperationException(
                        "AuditPostgres:ConnectionString es requerido cuando AuditPostgres:Enabled=true.");
                }

                builder.Services.AddDbContext<ProxyAuditDbContext>(options =>
                {
                    options.UseNpgsql(auditConnectionString, npgsqlOptions =>
                    {
                        // The schema only places the migrations history table. With no schema,
                        // null is passed and the provider's default schema is used.
                        if (!string.IsNullOrWhiteSpace(auditSchema))
                        {
                            npgsqlOptions.MigrationsHistoryTable("__EFMigrationsHistory_ProxyAudit", auditSchema);
                        }
                        else
                        {
                            npgsqlOptions.MigrationsHistoryTable("__EFMigrationsHistory_ProxyAudit", null);
                        }
                    });
                },
                ServiceLifetime.Scoped,
                ServiceLifetime.Scoped);

                // Registered only when auditing is enabled; otherwise the no-op repository below
                // takes its place, so IProxyAuditRepository resolves either way.
                builder.Services.AddScoped<IProxyAuditRepository, ProxyAuditRepository>();
            }
            else
            {
                // Si está disabled, registrar un repositorio null (no-op)
                builder.Services.AddScoped<IProxyAuditRepository, NullProxyAuditRepository>();
            }
            // A singleton, so every consumer resolves the same instance for the lifetime of the
            // process.
            builder.Services.AddSingleton<ProcessingState>();

            // ---------------------------
            // Worker que envía las notificaciones a la API de mensajería
            // ---------------------------
            builder.Services.AddHostedService<NotificationWorker>();

            // The named client is created through IHttpClientFactory with a 30-second timeout per
            // request.
            builder.Services.AddHttpClient("MessagingApi", client =>
            {
                client.Timeout = TimeSpan.FromSeconds(30);
            });

            builder.Services.AddScoped<IMessagingApiClient, MessagingApiClient>();
            // ---------------------------
            // Build App
            // ---------------------------
            var app = builder.Build();

            // Middleware para request logging (excluyendo /admin/status)
            app.UseSerilogRequestLogging();
            // Aplicar migraciones
            using (var scope = app.Services.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<MessagingDbContext>();
                Log.Information("📦 Verificando base de datos SQLite...");
                Log.Information("📦 Usando base de datos SQLite en: {DbPath}", dbPath);


                // Pending migrations are those defined in the assembly but not yet recorded in the
                // history table. When none are pending, EnsureCreated builds the schema from the
                // model only if the database does not exist, and otherwise does nothing.
                if (db.Database.GetPendingMigrations().Any())
                {
                    Log.Information("🔁 Aplicando migraciones pendientes...");
                    db.Database.Migrate();
                }
                else
                {
                    Log.Information("🆕 Sin migraciones. Asegurando creación de la base de datos...");
                    db.Database.EnsureCreated();
                }

                Log.Information("📚 Base de datos ok. Archivo: {DbPath}", databaseName);

                if (auditEnabled)
                {
                    // Resolvable only because the audit context is registered under the same
                    // Enabled flag.
                    var auditDb = scope.ServiceProvider.GetRequiredService<ProxyAuditDbContext>();
                    Log.Information("📦 Verificando base de datos PostgreSQL para auditoría proxy...");
                    if (auditDb.Database.GetPendingMigrations().Any())
                    {
                        Log.Information("🔁 Aplicando migraciones pendientes de auditoría proxy...");
                        auditDb.Database.Migrate();
                    }
                    else
                    {
                        Log.Information("🆕 Sin migraciones pendientes de auditoría proxy. Asegurando creación...");
                        auditDb.Database.EnsureCreated();
                    }

                    // The "audit" text only appears in this log line when no schema is configured;
                    // it is not passed to the database.
                    Log.Information("📚 Base de datos de auditoría proxy lista. Schema={Schema}", auditSchema ?? "audit");
                }
                else
                {
                    Log.Information("📦 Auditoría PostgreSQL deshabilitada.");
                }

            }

            // Listening addresses are known only once the server has started, so they are read in
            // this callback. Exceptions are caught so a failure here cannot disturb the running
            // host.
            app.Lifetime.ApplicationStarted.Register(() =>
            {
                try
                {
                    var server = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>();
                    var addresses = server.Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>();

                    if (addresses?.Addresses != null)
                    {
                        foreach (var address in addresses.Addresses)
                        {
                            Log.Information("🌐 Aplicación escuchando en: {Address}", address);
                        }
                    }
                    else
                    {
                        Log.Warning("🌐 Aplicación iniciada, pero no hay direcciones configuradas en IServerAddressesFeature.");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error al obtener las direcciones de escucha.");
                }
            });

            // These two callbacks only log the shutdown phases, in order: stopping, then stopped.
            app.Lifetime.ApplicationStopping.Register(() =>
            {
                Log.Information("🛑 Host ASP.NET se está deteniendo (ApplicationStopping)...");
            });

            app.Lifetime.ApplicationStopped.Register(() =>
            {
                Log.Information("✅ Host ASP.NET detenido (ApplicationStopped).");
            });


            // Each route binds a handler in BridgeEndpoints. The plain /bridge/twilio/send route
            // and /bridge/twilio/sendv2 share the same v2 handler.
            app.MapPost(
         "/bridge/messages/send",                      // ✅ ruta exacta que te llega hoy
         BridgeEndpoints.SendMessage);

            app.MapPost(
         "/bridge/twilio/send",                      // ✅ ruta exacta que te llega hoy
         BridgeEndpoints.SendTwilioMessagev2);

            app.MapPost(
         "/bridge/twilio/sendv1",                      // ✅ ruta exacta que te llega hoy
         BridgeEndpoints.SendTwilioMessage);

            app.MapPost(
         "/bridge/twilio/sendv2",                      // ✅ ruta exacta que te llega hoy
         BridgeEndpoints.SendTwilioMessagev2);

            app.MapPost(
         "/bridge/twilio/send-template",
         BridgeEndpoints.SendTwilioTemplateProxy);



            

            // Admin/status endpoints
            app.MapGet("/admin/status", AdminEndpoints.GetStatus);
            // The {id:guid} constraint rejects non-GUID ids with a 404 before RetryNotification is
            // called.
            app.MapGet("/admin/notifications", AdminEndpoints.ListNotifications);
            app.MapPost("/admin/notifications/{id:guid}/retry", AdminEndpoints.RetryNotification);
            app.MapPost("/admin/pause", AdminEndpoints.PauseProcessing);
            app.MapPost("/admin/resume", AdminEndpoints.ResumeProcessing);

            // Habilitar OpenAPI + Scalar
            app.MapOpenApi("/openapi/{documentName}.json");

            // Serves an interactive reference UI, with a sidebar, over the OpenAPI document mapped
            // above.
            app.MapScalarApiReference(options =>

                options
                      .WithTitle("Vireo Messaging")
                      .ShowSidebar = true);

            // These values are read here only to be logged; each falls back to a built-in default
            // when its key is missing.
            var messagingApiUrl = builder.Configuration["MessagingApi:EndpointUrl"] ?? "https://demo.vireo-erp.example/api_pedidos/api/twilio/send-pdf";

            var messagingApiUrlv2 = builder.Configuration["MessagingApi:EndpointUrlv2"] ?? "https://demo.vireo-erp.example/api_pedidos/api/twilio/send-template";
            
            var messagingApiRestaurantName = builder.Configuration["MessagingApi:RestaurantName"] ?? "Vireo Demo Bar";

             var messagingApiRestaurantRfc = builder.Configuration["MessagingApi:RestaurantRfc"] ?? "XAXX010101AAA";

            string messagingApiClient = builder.Configuration["MessagingApi:Client"] ?? "000999";

            string messagingApiSite = builder.Configuration["MessagingApi:Site"] ?? "01";

            // Reads the same RestaurantName key as messagingApiRestaurantName, so both log lines
            // show the same value.
            string messagingApiclientName = builder.Configuration["MessagingApi:RestaurantName"] ?? "Vireo Demo Bar";

            // Log de configuración para debugging
        Log.Information("🔧 Configuración Messaging API:");
        Log.Information("   EndpointUrl: {EndpointUrl}", messagingApiUrl);
        Log.Information(" EndpointUrlv2: {EndpointUrlv2}", messagingApiUrlv2);
        Log.Information("RestaurantName: {RestaurantName}", messagingApiRestaurantName);
        Log.Information(" RestaurantRfc: {RestaurantRfc}", messagingApiRestaurantRfc);
        Log.Information("        Client: {client}", messagingApiClient);
        Log.Information("          Site: {site}", messagingApiSite);
        Log.Information("    ClientName: {clientName}", messagingApiclientName);
        // ✅ Verificar que la configuración de Twilio se está cargando
            if (app.Environment.IsDevelopment())
        {
            // Only in the Development environment. The AuthToken is masked or shown as empty,
            // while AccountSid and the WhatsApp number are logged as they are. The lines use
            // Verbose, which the minimum level lets through.
            var twilioAccountSid = builder.Configuration["Twilio:AccountSid"];
            var twilioAuthToken = builder.Configuration["Twilio:AuthToken"];
            var twilioWhatsAppPhoneNumber = builder.Configuration["Twilio:WhatsAppPhoneNumber"];

            Log.Verbose("🖥️ Credenciales Twilio:");
            Log.Verbose("         AccountSid: " + twilioAccountSid);
            Log.Verbose("          AuthToken: " + (string.IsNullOrEmpty(twilioAuthToken) ? "(vacío)" : "********"));
            Log.Verbose("WhatsAppPhoneNumber: " + twilioWhatsAppPhoneNumber);
        }

            // Mensaje final
            if (isService)
            {
                Log.Information("🖥️ Ejecutando como {serviceName} (modo Windows Service)...", serviceName);
            }
            else
            {
                Log.Information("🖥️ Ejecutando con UseConsoleLifetime (modo consola)...");
            }

            // Run host (bloqueante)
            app.Run();
        }
        catch (Exception ex)
        {
            // Catches every startup and run failure, including the missing audit connection
            // string. Main still returns normally afterwards.
            Log.Fatal(ex, "❌ Error crítico al iniciar {AppName}", appName);
        }
        finally
        {
            // Disponer de servicios IDisposable
            foreach (var d in toDispose)
            {
                d.Dispose();
            }

            // Logged after the host has ended or failed; the same two '|'-separated parts are
            // needed here as at startup.
            Log.Information("////===-===-=== Closing {AppName} v{Version} {BuildDate} ===-===-===\\\\\\\\",
                           appName,
                            new BuildVersion().GetBuildVersionData().Split('|')[0],
                            new BuildVersion().GetBuildVersionData().Split('|')[1]
                       );

            // Flushes buffered file output and resets the static logger, so later Log calls write
            // nothing.
            Log.CloseAndFlush();
        }

        Console.CancelKeyPress += (_, e) => { e.Cancel = true; };
    }
}
