namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// Why the editor hands the focus to its top-right overlay: when the overlay is first shown, or
	/// when the editor itself is focused again.
	/// </summary>
	public enum FocusRequestOptions
	{
		Initial,
		Restore,
	}

	/// <summary>
	/// A top-right overlay of the editor that the user can widen by dragging its left edge and that
	/// can take the focus. Written from the editor's calls.
	/// </summary>
	public interface IResizableOverlay : IPresentableItem
	{
		/// <summary>
		/// True when the overlay took the focus.
		/// </summary>
		bool RequestFocus(FocusRequestOptions options);

		void SetWidth(double width);
	}
}
