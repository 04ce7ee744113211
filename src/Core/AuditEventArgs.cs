/*
 * Carries the audit events of one save to SavingChanges subscribers.
 */
using System;
using System.Collections.Generic;

namespace Dalrimex.Audit.Core;

public class AuditEventArgs : EventArgs
{
    public AuditEventArgs(AuditEvent[] auditEvents)
    {
        AuditEvents = auditEvents;
    }

    public IReadOnlyList<AuditEvent> AuditEvents { get; }
}
