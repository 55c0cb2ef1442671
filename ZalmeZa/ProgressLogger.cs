using System;

/// <summary>
/// A scope of a logger's output; disposing it ends the scope.
/// </summary>
public class ProgressLogger : IDisposable
{
	public void Dispose()
	{
	}
}
