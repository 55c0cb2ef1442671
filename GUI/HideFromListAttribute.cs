using System;

/// <summary>
/// Marks an enum value that EnumValueFetcher leaves out of the values it lists. Written from that
/// caller: it carries no data.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class HideFromListAttribute : Attribute
{
}
