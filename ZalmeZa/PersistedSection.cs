/*
 * Class attribute whose only code forwards its string to VisibleChunkAttribute.
 */
using System;
[AttributeUsage(AttributeTargets.Class)]
[Transient]
public class PersistedSection : VisibleChunkAttribute
{
	public PersistedSection(string value) : base(value)
	{
	}
}
