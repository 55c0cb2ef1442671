using System;

/// <summary>
/// Event arguments carrying a key, a value and a context; key and value share type T1, and the
/// constructor takes them in the order key, context, value.
/// </summary>
public class SelectionChangedArgs<T1, T2> : EventArgs
{
	public readonly T1 Value;

	public readonly T1 Key;

	public readonly T2 Context;

	public SelectionChangedArgs(T1 key, T2 context, T1 value)
	{
		this.Key = key;
		this.Value = value;
		this.Context = context;
	}
}
