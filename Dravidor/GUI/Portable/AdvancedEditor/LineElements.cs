namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// A line element that the editor draws as a marker around a label: Tag is what the marker
	/// shows, Shape and Label the padding before and after it in pixels. Written from the editor's
	/// calls (LineLayoutPass.CreateInlinePresenter); the 003 line elements have no such kind.
	/// </summary>
	public interface DecoratedElement : IModelHolder
	{
		IPresentable GetTokenStyle();
		object Tag { get; }
		int Shape { get; }
		int Label { get; }
	}

	/// <summary>
	/// A line element that the editor draws as a drop-down arrow; the arrow opens the menu of its
	/// state when that is an IMenuSource. Written from the editor's calls.
	/// </summary>
	public interface OverlayElement : IModelHolder
	{
		IPresentable GetTokenStyle();
		object GetArrowState();
	}
}
