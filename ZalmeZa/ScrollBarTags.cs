using System;

/// <summary>
/// The base of the highlighters whose marks a scroll bar shows, one enum value per line range.
/// </summary>
public abstract class ScrollBarTags<T> where T : struct, Enum
{
}
