/*
 * Counts diff items as warnings when their hunk has length on the B side and as errors when it has
 * length on the A side, and builds a summary text from the two counts. Items are kept in sets, so
 * each one counts once per kind, and one item may count as both.
 */
using System;
using System.Collections.Generic;
using MeldeTia.Text;
using MeldeTia.Tools;
using System.Linq;

public class ReferenceSummary
{
	public ColoredTextBlockCollection BuildSummaryText() => SemanticOutlinePresenter.BuildDiffSummary(_WarningCounter.Count, _ErrorCounter.Count);
	private HashSet<ISelectionState> _WarningCounter = new HashSet<ISelectionState>();
	private HashSet<ISelectionState> _ErrorCounter   = new HashSet<ISelectionState>();

	public ReferenceSummary()
	{
	}

	public event EventHandler Changed;
	public bool HasItems => _WarningCounter.Count > 0 || _ErrorCounter.Count > 0;

	public ReferenceSummary(TextDiffer differ)
	{
		foreach (var item in differ.EnumerateItems(false))
		{
			var change = item as TextDiffer.DiffChange;
			if (change != null)
			{
				if (change.Hunk.LengthB > 0)
					_WarningCounter.Add(item);
				if (change.Hunk.LengthA > 0)
					_ErrorCounter.Add(item);
			}
			else
			{
				var edit = item as TextDiffer.LineChange.CharacterEdit;
				if (edit != null)
				{
					if (edit.Hunk.LengthB > 0)
						_WarningCounter.Add(item);
					if (edit.Hunk.LengthA > 0)
						_ErrorCounter.Add(item);
				}
			}

			var controller = item.Anchor;
			if (controller != null)
				controller.Saved += OnAnchorSaved;
		}
	}

	/// <summary>
	/// Unsubscribes itself, removes the controller's state from both sets and raises Changed so the
	/// summary can be rebuilt.
	/// </summary>
	private void OnAnchorSaved(IDocumentController sender, DiffEventArgs args)
	{
		sender.Saved -= OnAnchorSaved;
		_WarningCounter.Remove(sender.State);
		_ErrorCounter.Remove(sender.State);
		Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Only whether each count is above zero matters, and Changed is not raised here.
	/// </summary>
	public void AddItem(ISelectionState item, int warningCount, int errorCount)
	{
		if (warningCount > 0)
			_WarningCounter.Add(item);
		if (errorCount > 0)
			_ErrorCounter.Add(item);
	}
}
