using ZalmeZa.Service.Domain;

namespace ZalmeZa.Service.Services;

/// <summary>
/// Repositorio de auditoría proxy sin efecto, usado cuando AuditPostgres:Enabled=false.
/// </summary>
public class NullProxyAuditRepository : IProxyAuditRepository
{
    /// <summary>
    /// Both methods finish at once and store nothing, so every proxy audit record is dropped.
    /// </summary>
    public Task CreateAsync(ProxyMessageAudit audit, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task UpdateAsync(ProxyMessageAudit audit, CancellationToken cancellationToken = default) => Task.CompletedTask;
}
