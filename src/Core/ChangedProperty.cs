/*
 * A property of an audited entry with its old and new value; either may be null.
 */
namespace Dalrimex.Audit.Core;

public class ChangedProperty
{
    public string Name { get; set; } = string.Empty;

    public object? NewData { get; set; }

    public object? OldData { get; set; }
}
