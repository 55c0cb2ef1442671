using System;

public interface IObjectCollection : IDisposable
{
	bool Add(ILayoutElementSource source, bool flag);
	void RemoveWhere(ILayoutElementSource source, Predicate<object> predicate, bool flag);
	bool Contains(ILayoutElementSource source);
	void Clear();
	object[] Items { get; }
}
