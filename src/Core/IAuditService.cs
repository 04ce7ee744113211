/*
 * The type of AuditDbContext's audit service field; nothing calls a member of it.
 */
namespace Dalrimex.Audit.Core;

public interface IAuditService
{
}
