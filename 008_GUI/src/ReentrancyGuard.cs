using System;

/// <summary>
/// Counts the scopes that are open on it. A scope tells whether it is the outermost one, so code
/// that a change sets off again can see that it runs inside its own change.
/// </summary>
public class ReentrancyGuard
{
	int _Depth;

	public bool IsActive() => _Depth > 0;

	public Scope Lock() => new Scope(this);

	public Scope ResetValueWithinScope() => new Scope(this);

	public Scope Increment() => new Scope(this);

	public class Scope : IDisposable
	{
		ReentrancyGuard _Guard;

		/// <summary>
		/// True when no other scope was open on the guard.
		/// </summary>
		public readonly bool Acquired;

		public bool ValueWasMissing => Acquired;

		public Scope(ReentrancyGuard guard)
		{
			_Guard = guard;
			Acquired = guard._Depth++ == 0;
		}

		public void Dispose()
		{
			if (_Guard != null)
				_Guard._Depth--;
			_Guard = null;
		}
	}
}
