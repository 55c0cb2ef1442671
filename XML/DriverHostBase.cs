using System;

public abstract class DriverHostBase : IDisposable
{
	protected readonly object Host;

	protected DriverHostBase(object host)
	{
		Host = host;
	}

	public virtual void Dispose()
	{
	}
}
