using System;

/// <summary>
/// A marker on generated members and types; it carries no data.
/// </summary>
[AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
public sealed class FlagAttribute : Attribute
{
}
