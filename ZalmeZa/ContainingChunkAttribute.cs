/*
 * Class-only attribute that records one Type, exposed as TargetType.
 */
using System;

[AttributeUsage(AttributeTargets.Class)]
[Transient]
public class ContainingChunkAttribute : Attribute
{
	public readonly Type TargetType;
	public ContainingChunkAttribute(Type type)
	{
		TargetType = type;
	}
}
