/*
 * Declares an attribute that stores one read-only string tag.
 */
using System;

public class TagAttribute : System.Attribute
{
	public readonly string Tag;

	public TagAttribute(string id)
	{
		Tag = id;
	}
}
