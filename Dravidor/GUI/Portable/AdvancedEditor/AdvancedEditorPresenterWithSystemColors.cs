/*
 * Presenter variant that reuses regular text box colors and hides the line-number bar.
 */
namespace Dravidor.GUI.Portable.AdvancedEditor
{
	public sealed class AdvancedEditorPresenterWithSystemColors : AdvancedEditorPresenter
	{
		public AdvancedEditorPresenterWithSystemColors() : base (null, AdvancedEditorPresenterFlags.ReuseRegularTextBoxColors)
		{
			ShowLineNumberBar = false;
		}
	}
}
