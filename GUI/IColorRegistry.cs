using System;

/// <summary>
/// A place where an enum's colors can be registered as a named set.
/// </summary>
public interface IColorRegistry
{
	void AddColorSet<TColorCode>(string name, RegistrationFlags flags) where TColorCode : Enum;
}
