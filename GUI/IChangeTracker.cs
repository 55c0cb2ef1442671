public interface IChangeTracker
{
	int Version { get; }
	event MeldeTia.Tools.TypedEventHandler<IChangeTracker, GridEventArgs> Changed;
	ILayoutElementSource GetItem(NavigationTarget target);
	/// <summary>
	/// Takes a snapshot of the given viewport range.
	/// </summary>
	ScrollSlice CreateSnapshot(bool flag, ViewportRange range);
}
