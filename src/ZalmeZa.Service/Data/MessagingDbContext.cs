/*
 * Maps the notification and notification-attempt entities for Entity Framework Core, setting keys,
 * required columns and length limits. Attempts are tied to a notification only through the indexed
 * NotificationId column, because neither entity declares a navigation property or a foreign key
 * here.
 */
using Microsoft.EntityFrameworkCore;
using ZalmeZa.Service.Domain;

namespace ZalmeZa.Service.Data;

public class MessagingDbContext(DbContextOptions<MessagingDbContext> options) : DbContext(options)
{
    public DbSet<Notification> Notifications => Set<Notification>();
    public DbSet<NotificationAttempt> Attempts => Set<NotificationAttempt>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Notification>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.Property(x => x.Channel).HasMaxLength(50).IsRequired();
            entity.Property(x => x.To).HasMaxLength(200).IsRequired();
            entity.Property(x => x.From).HasMaxLength(200);
            entity.Property(x => x.Subject).HasMaxLength(500);
            entity.Property(x => x.Text).IsRequired();
            entity.Property(x => x.File).HasMaxLength(500);
            // With no length limit, the JSON payload columns keep the provider's default unbounded
            // text type. The same holds for the three payload columns on attempts below.
            entity.Property(x => x.ClientRequestJson);
        });

        modelBuilder.Entity<NotificationAttempt>(entity =>
        {
            entity.HasKey(x => x.Id);
            // This index serves lookups of all attempts that belong to one notification.
            entity.HasIndex(x => x.NotificationId);
            entity.Property(x => x.ErrorMessage).HasMaxLength(2000);

            entity.Property(x => x.TwilioSid).HasMaxLength(200);
            entity.Property(x => x.TwilioStatus).HasMaxLength(100);
            entity.Property(x => x.TwilioErrorType).HasMaxLength(200);
            entity.Property(x => x.TwilioErrorMessage).HasMaxLength(2000);

            entity.Property(x => x.RemoteRequestJson);
            entity.Property(x => x.RemoteResponseJson);
            entity.Property(x => x.ClientResponseJson);
        });
    }
}
