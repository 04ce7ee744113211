/*
 * A property that carries this attribute shows ReplaceValue as both its old and its new value in
 * the audit event, so the real values are never handed on.
 */
using System;

namespace Dalrimex.Audit.DataAnnotations;

[AttributeUsage(AttributeTargets.Property)]
public class AuditHideAttribute : Attribute
{
    public AuditHideAttribute(string replaceValue)
    {
        ReplaceValue = replaceValue;
    }

    public string ReplaceValue { get; }
}
