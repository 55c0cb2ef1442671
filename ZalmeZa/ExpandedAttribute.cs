/*
 * Field-only attribute with no data beyond its presence on a field.
 */
using System;

[AttributeUsage(AttributeTargets.Field)]
[Transient]
public class ExpandedAttribute : Attribute
{
	public ExpandedAttribute()
	{
	}
}
