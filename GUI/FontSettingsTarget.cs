using System;

/// <summary>
/// The style enum of colored text blocks whose font runs ThemeManager.GetFontSettings supplies:
/// the bits pick bold and underline, so the value indexes the four runs.
/// </summary>
[Flags]
public enum FontSettingsTarget
{
	Plain = 0,
	Bold = 1,
	Underline = 2,
}
