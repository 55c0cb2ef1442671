using System;

/// <summary>
/// Holds several section locks at once and releases them all when disposed.
/// </summary>
public class SectionLock : IDisposable
{
	readonly IDisposable[] _Holds;

	public SectionLock(IDisposable[] holds)
	{
		_Holds = holds;
	}

	public void Dispose()
	{
		DisposeHelper.DisposeEach(_Holds);
	}
}
