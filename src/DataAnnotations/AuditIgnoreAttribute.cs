/*
 * A property that carries this attribute is left out of its entry's audit event.
 */
using System;

namespace Dalrimex.Audit.DataAnnotations;

[AttributeUsage(AttributeTargets.Property)]
public class AuditIgnoreAttribute : Attribute
{
}
