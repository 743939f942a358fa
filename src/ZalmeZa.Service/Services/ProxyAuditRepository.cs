/*
 * Stores proxy message audit records through the EF Core context: CreateAsync inserts one, and
 * UpdateAsync saves one, attaching it first when no tracked entity shares its Id.
 */
using Microsoft.EntityFrameworkCore;
using ZalmeZa.Service.Data;
using ZalmeZa.Service.Domain;

namespace ZalmeZa.Service.Services;

public class ProxyAuditRepository : IProxyAuditRepository
{
    private readonly ProxyAuditDbContext _dbContext;

    public ProxyAuditRepository(ProxyAuditDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task CreateAsync(ProxyMessageAudit audit, CancellationToken cancellationToken = default)
    {
        _dbContext.ProxyMessageAudits.Add(audit);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateAsync(ProxyMessageAudit audit, CancellationToken cancellationToken = default)
    {
        // An already-tracked entity with this key is saved through change detection, because
        // attaching a second instance with the same key throws.
        var tracked = _dbContext.ChangeTracker.Entries<ProxyMessageAudit>().Any(entry => entry.Entity.Id == audit.Id);
        if (!tracked)
        {
            _dbContext.ProxyMessageAudits.Attach(audit);
            // A detached entity has no original values, so Modified makes SaveChanges update every
            // column.
            _dbContext.Entry(audit).State = EntityState.Modified;
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
