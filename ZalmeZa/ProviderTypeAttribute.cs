using System;

/// <summary>
/// Attribute that takes a Type argument, but no member keeps that argument.
/// </summary>
public class ProviderTypeAttribute : Attribute
{
	public ProviderTypeAttribute(Type type)
	{
	}
}
