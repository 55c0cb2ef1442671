using System;

/// <summary>
/// How ThemeColorGroup.AddColorSet registers an enum's colors.
/// </summary>
[Flags]
public enum RegistrationFlags
{
	None = 0,
	SkipZeroValue = 1,
	AllowExisting = 2,
}
