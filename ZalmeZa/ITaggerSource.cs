using System;

/// <summary>
/// A source of the tags that a scroll bar shows.
/// </summary>
public interface ITaggerSource<T> where T : struct, Enum
{
}
