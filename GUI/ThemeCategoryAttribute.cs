using System;

/// <summary>
/// Names the group that a theme class (AdvancedEditorTheme, ScrollBarTheme) stands under among
/// the theme's settings.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class ThemeCategoryAttribute : Attribute
{
	public readonly string Name;

	public ThemeCategoryAttribute(string name)
	{
		Name = name;
	}
}
