/*
 * Attribute holding a display name and an optional description, null by default.
 */
using System;

public class DisplayInfoAttribute : Attribute
{
	public readonly string Name;
	public readonly string Description;

	public DisplayInfoAttribute(string name, string description = null)
	{
		Name = name;
		Description = description;
	}
}
