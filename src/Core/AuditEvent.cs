/*
 * One audited entry: its state as Action, its entity type name as Model, its changed properties
 * and its primary key values by key property name.
 */
using System.Collections.Generic;

namespace Dalrimex.Audit.Core;

public class AuditEvent
{
    public string Action { get; set; } = string.Empty;

    public string Model { get; set; } = string.Empty;

    public List<ChangedProperty> ChangedProperties { get; set; } = new();

    public Dictionary<string, object> PrimaryKeys { get; set; } = new();
}
