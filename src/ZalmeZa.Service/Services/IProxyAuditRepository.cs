/*
 * Declares storage for proxy message audits, with one cancellable call to add a new record and one
 * to update an existing one.
 */
using Microsoft.EntityFrameworkCore;
using ZalmeZa.Service.Data;
using ZalmeZa.Service.Domain;

namespace ZalmeZa.Service.Services;

public interface IProxyAuditRepository
{
    Task CreateAsync(ProxyMessageAudit audit, CancellationToken cancellationToken = default);
    Task UpdateAsync(ProxyMessageAudit audit, CancellationToken cancellationToken = default);
}
