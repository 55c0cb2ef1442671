/*
 * Class attribute holding one string, set by the constructor and exposed as Value.
 */
using System;

[AttributeUsage(AttributeTargets.Class)]
[Transient]
public class VisibleChunkAttribute : Attribute
{
	public readonly string Value;
	

	public VisibleChunkAttribute(string value)
	{
		Value = value;
	}
}
