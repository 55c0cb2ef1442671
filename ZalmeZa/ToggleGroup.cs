/*
 * Keeps a set of members and pushes one shared enabled flag to each of them through the setter
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class ToggleGroup<T>
{
	private readonly Action<T, bool> _Setter;
	private bool _Enabled;
	private readonly HashSet<T> _Members = new HashSet<T>();

	public ToggleGroup(Action<T, bool> setter)
	{
		_Setter = setter;
	}

	public bool Enabled
	{
		get { return _Enabled; }
		set
		{
			// Setting the current value again makes no setter calls.
			if (_Enabled == value)
				return;
			_Enabled = value;
			foreach (T member in _Members)
				_Setter(member, _Enabled);
		}
	}

	public void SetMembers(T[] members)
	{
		if (members == null)
			members = new T[0];

		HashSet<T> newMembers = new HashSet<T>(members);
		// While enabled, only the difference is pushed: going from {a, b} to {b, c} calls
		// setter(a, false) and then setter(c, true). While disabled no calls are made, and
		// NotifyAll resends the current state.
		if (Enabled)
		{
			foreach (T member in _Members)
				if (!newMembers.Contains(member))
					_Setter(member, false);

			foreach (T member in newMembers)
				if (!_Members.Contains(member))
					_Setter(member, true);
		}

		_Members.Clear();
		foreach (T member in newMembers)
			_Members.Add(member);
	}

	public T[] Members
	{
		get { return _Members.ToArray(); }
	}

	public void NotifyAll()
	{
		foreach (T member in _Members)
			_Setter(member, Enabled);
	}
}
