using System;

/// <summary>
/// Names the language whose token kinds an enum lists.
/// </summary>
[AttributeUsage(AttributeTargets.Enum)]
public class LanguageNameAttribute : Attribute
{
	public readonly string Name;

	public LanguageNameAttribute(string name)
	{
		Name = name;
	}
}
