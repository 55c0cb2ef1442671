/*
 * Attribute that takes a name, but no member keeps that argument.
 */
using System;

public class OptionAttribute : Attribute
{
	public OptionAttribute(string name)
	{
	}
}
