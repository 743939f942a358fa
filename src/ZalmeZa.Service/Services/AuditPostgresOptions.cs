/*
 * Holds settings for a Postgres audit store: an enable flag, a connection string and a schema
 * name.
 */
namespace ZalmeZa.Service.Services;

public class AuditPostgresOptions
{
    public bool Enabled { get; set; } = false;
    public string ConnectionString { get; set; } = "";
    public string Schema { get; set; } = "audit";
}
