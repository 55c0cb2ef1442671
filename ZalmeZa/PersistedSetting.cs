/*
 * Class attribute whose only code forwards its string to VisibleChunkAttribute.
 */
using System;

[AttributeUsage(AttributeTargets.Class)]
[Transient]
public class PersistedSetting : VisibleChunkAttribute
{
	public PersistedSetting(string value) : base(value)
	{
	}
}
