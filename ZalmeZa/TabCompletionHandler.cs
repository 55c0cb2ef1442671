/*
 * Handles the tab key during completion. A tab marks the context active so ActiveItem resolves;
 * with no active item the key is not claimed, otherwise it always is.
 */
using System.Windows;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Tools;

public class TabCompletionHandler : DefaultKeyHandler
{
	/// <summary>
	/// Subclasses set handled to take over, and commit to also commit the typed character; the base
	/// leaves both false.
	/// </summary>
	protected virtual void HandleTab(KeyInputContext context, IRecordInfo item, ref bool handled, ref bool commit)
	{
	}
	
	public override bool Matches(KeyInputContext context)
	{
		if (context.Character == '\t')
		{
			context.IsActive = true;
		}
		
		IRecordInfo item = context.ActiveItem;
		if (item == null)
		{
			return false;
		}
		
		bool handled = false;
		bool commit = false;
		HandleTab(context, item, ref handled, ref commit);
		if (handled)
		{
			if (commit)
			{
				context.CommitChar(context.Character);
			}
		}
		else
		{
			// Unhandled tabs insert the item's display text and record it as the selected text.
			DocumentExtensions.InsertCompletionText(context.Editor, item.DisplayText, false, false);
			context.SelectedText = item.DisplayText;
		}
		
		return true;
	}
}
