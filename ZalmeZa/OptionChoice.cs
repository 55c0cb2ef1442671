/*
 * Pairs an enum option with its description text; both are fixed at construction.
 */
using System;

public class OptionChoice
{
	readonly Enum _Option;
	readonly string _Description;

	public Enum Option => _Option;
	public string Description => _Description;

	public OptionChoice(Enum option, string description)
	{
		_Option = option;
		_Description = description;
	}
}
