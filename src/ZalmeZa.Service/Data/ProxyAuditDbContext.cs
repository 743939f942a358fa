/*
 * Defines the Entity Framework Core context for proxy message audit rows and a design-time factory
 * that builds the context outside the running host. The context puts its single
 * proxy_message_audits table in a default schema taken from AuditPostgresOptions. It indexes the
 * lookup columns: correlation id, start time, destination number and folio. The factory reads the
 * same settings from JSON files and environment variables and falls back to local defaults. It
 * also records migrations in a history table whose name differs from the default one.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Options;
using ZalmeZa.Service.Domain;
using ZalmeZa.Service.Services;

namespace ZalmeZa.Service.Data;

public class ProxyAuditDbContext(
    DbContextOptions<ProxyAuditDbContext> options,
    IOptions<AuditPostgresOptions> auditOptions) : DbContext(options)
{
    /// <summary>
    /// The options value is read once, when the context is constructed. OnModelCreating then uses
    /// it to pick the schema.
    /// </summary>
    private readonly AuditPostgresOptions _auditOptions = auditOptions.Value;

    public DbSet<ProxyMessageAudit> ProxyMessageAudits => Set<ProxyMessageAudit>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // When Schema is null, empty or whitespace, no default schema is set and the table lands
        // in the provider's default schema.
        if (!string.IsNullOrWhiteSpace(_auditOptions.Schema))
            modelBuilder.HasDefaultSchema(_auditOptions.Schema);

        modelBuilder.Entity<ProxyMessageAudit>(entity =>
        {
            entity.ToTable("proxy_message_audits");
            entity.HasKey(x => x.Id);
            entity.HasIndex(x => x.CorrelationId);
            entity.HasIndex(x => x.StartedAtUtc);
            entity.HasIndex(x => x.DestinationNumber);
            entity.HasIndex(x => x.Folio);
            entity.Property(x => x.CorrelationId).HasMaxLength(100).IsRequired();
            entity.Property(x => x.HttpMethod).HasMaxLength(16).IsRequired();
            entity.Property(x => x.InboundPath).HasMaxLength(500).IsRequired();
            entity.Property(x => x.ForwardEndpointUrl).HasMaxLength(2000);
            entity.Property(x => x.ContentType).HasMaxLength(250);
            entity.Property(x => x.Folio).HasMaxLength(200);
            entity.Property(x => x.Numero).HasMaxLength(100);
            entity.Property(x => x.CorreoElectronico).HasMaxLength(300);
            entity.Property(x => x.DestinationNumber).HasMaxLength(100);
            entity.Property(x => x.TwilioSid).HasMaxLength(200);
            entity.Property(x => x.TwilioAuthTokenMasked).HasMaxLength(200);
            // No column holds the raw token, only its masked form and a hash. The hash column is
            // limited to 128 characters.
            entity.Property(x => x.TwilioAuthTokenHash).HasMaxLength(128);
            entity.Property(x => x.TwilioPhone).HasMaxLength(100);
            entity.Property(x => x.FileName).HasMaxLength(500);
            entity.Property(x => x.RemoteReasonPhrase).HasMaxLength(250);
            entity.Property(x => x.RemoteContentType).HasMaxLength(250);
            entity.Property(x => x.ErrorMessage).HasMaxLength(4000);
            entity.Property(x => x.ExceptionType).HasMaxLength(500);
            entity.Property(x => x.RemoteResponseBody);
        });
    }
}

public class ProxyAuditDbContextFactory : IDesignTimeDbContextFactory<ProxyAuditDbContext>
{
    public ProxyAuditDbContext CreateDbContext(string[] args)
    {
        // The base path is the current working directory, so the JSON files are found only when
        // the tools run from a folder that holds them. Both files are optional, and a missing file
        // is skipped. Later sources override earlier ones: environment variables win over
        // settings.json, which wins over appsettings.json.
        var baseDirectory = Directory.GetCurrentDirectory();
        var root = new ConfigurationBuilder()
            .SetBasePath(baseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddJsonFile("settings.json", optional: true)
            .AddEnvironmentVariables()
            .Build();


        // A fallback applies only when a key is absent. An empty string is kept as is, and an
        // empty Schema then skips the default schema and takes the null branch below.
        var auditOptions = new AuditPostgresOptions
        {
            ConnectionString = root["AuditPostgres:ConnectionString"]
                ?? "Host=localhost;Port=5432;Database=zalmeza_audit;Username=postgres;Password=postgres",
            Schema = root["AuditPostgres:Schema"] ?? "audit"
        };

        var optionsBuilder = new DbContextOptionsBuilder<ProxyAuditDbContext>();
        optionsBuilder.UseNpgsql(
            auditOptions.ConnectionString,
            npgsqlOptions =>
            {
                // Both branches use the same table name. A blank schema passes null, which leaves
                // the history table in the same default schema as the audit table.
                if (!string.IsNullOrWhiteSpace(auditOptions.Schema))
                    npgsqlOptions.MigrationsHistoryTable("__EFMigrationsHistory_ProxyAudit", auditOptions.Schema);
                else
                    npgsqlOptions.MigrationsHistoryTable("__EFMigrationsHistory_ProxyAudit", null);
            });

        // Options.Create wraps the built options, so the context's OnModelCreating sees the same
        // Schema that was used for the history table.
        return new ProxyAuditDbContext(optionsBuilder.Options, Options.Create(auditOptions));
    }
}
