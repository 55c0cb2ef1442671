using System;

/// <summary>
/// A setting whose current value a document reads; disposing it stops following the setting.
/// </summary>
public abstract class ObservableSetting<T> : IDisposable
{
	public abstract T Value { get; }

	public virtual void Dispose()
	{
	}
}
