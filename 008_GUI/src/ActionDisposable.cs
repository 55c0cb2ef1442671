using System;

/// <summary>
/// Runs an action once when disposed; the static helpers dispose a field and clear it.
/// </summary>
public class ActionDisposable : IDisposable
{
	Action _Action;

	public ActionDisposable(Action action)
	{
		_Action = action;
	}

	public void Dispose()
	{
		var action = _Action;
		_Action = null;
		action?.Invoke();
	}

	public static void Dispose<T>(ref T field) where T : class
	{
		var value = field;
		field = null;
		(value as IDisposable)?.Dispose();
	}

	/// <summary>
	/// Disposes the old value of the field and stores the new one.
	/// </summary>
	public static void Replace<T>(ref T field, T newValue) where T : class
	{
		Dispose(ref field);
		field = newValue;
	}
}
