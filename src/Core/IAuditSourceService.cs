/*
 * A source of audit events: an AuditDbContext subclass registered as this interface, so that
 * whoever resolves it can subscribe to the events of each save.
 */
using System;

namespace Dalrimex.Audit.Core;

public interface IAuditSourceService
{
    event EventHandler<AuditEventArgs>? SavingChanges;
}
