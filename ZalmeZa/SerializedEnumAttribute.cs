using System;

/// <summary>
/// A marker on enums that are serialized; it carries no data.
/// </summary>
[AttributeUsage(AttributeTargets.Enum)]
public sealed class SerializedEnumAttribute : Attribute
{
}
