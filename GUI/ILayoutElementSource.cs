public interface ILayoutElementSource
{
	IChangeTracker Element { get; }
	object Tag { get; }
	bool IsActive { get; }
	/// <summary>
	/// Returns a source for the given state; whether the instance is copied or changed is up to the
	/// implementation.
	/// </summary>
	ILayoutElementSource WithState(bool state);
	ISuspendScope Resolve(FocusState state, string key);
	IObjectCollection Snapshot();
}
