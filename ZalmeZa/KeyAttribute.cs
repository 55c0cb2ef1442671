/*
 * Declares an attribute that stores one read-only string key.
 */
using System;

public class KeyAttribute : Attribute
{
	public readonly string Key;

	public KeyAttribute(string _attr)
	{
		Key = _attr;
	}
}
