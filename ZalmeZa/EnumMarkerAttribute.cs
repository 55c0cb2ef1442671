using System;

/// <summary>
/// A marker on enums; it carries no data.
/// </summary>
[AttributeUsage(AttributeTargets.Enum)]
public sealed class EnumMarkerAttribute : Attribute
{
}
