/*
 * Tree node for a symbol found through a filter holder. It can highlight a filter string inside
 * the node name and reports user expand and collapse actions to an observer. The observer is told
 * whether the expansion needs its children loaded.
 */
using MeldeTia.Text;
using ZalmeZa.Tools;
using System;
using ZalmeZa.SymbolIndexes;

public class DiscoveredSymbolNode : DiscoveredGlobalSymbolNodeBase
{
	public readonly IFilterHolder Source;
	IExpansionObserver _ExpansionObserver;
	bool _ChangedByEnumerationInThread;
	MeldeTia.Text.ColoredTextBlockCollection _HighlightBlocks;

	public DiscoveredSymbolNode(IFilterHolder source, string filter = null) : base(source.Filter)
	{
		Source = source;
		// The Program policy keeps the observer from being notified while the node is being built.
		SetIsExpandedFromGUIThread(false, ExpansionChangeSource.Program);
		if (!string.IsNullOrEmpty(filter))
		{
			// Every case-insensitive match of the filter in Name is highlighted; with no filter,
			// the base blocks are used.
			_HighlightBlocks = MeldeTia.Text.ColoredTextBlockCollection.HighlightAll(Name, filter, StringComparison.CurrentCultureIgnoreCase, TextHighlightKind.Normal);
		}
	}

	public override ColoredTextBlockCollection HighlightBlocks => _HighlightBlocks ?? base.HighlightBlocks;

	public IExpansionObserver ExpansionObserver
	{
		get => _ExpansionObserver;
		set => _ExpansionObserver = value;
	}

	public override void SetIsExpandedFromGUIThread(bool value, ExpansionChangeSource policy)
	{
		base.SetIsExpandedFromGUIThread(value, policy);
		// Only user-driven changes reach the observer. needsUpdate is true only on the first user
		// expansion, then the flag stays set: expand gives Load(true, true), collapse gives
		// Load(false, false), and expanding again gives Load(true, false).
		if (policy == ExpansionChangeSource.User)
		{
			bool needsUpdate = value && !_ChangedByEnumerationInThread;
			_ChangedByEnumerationInThread = _ChangedByEnumerationInThread || needsUpdate;
			ExpansionObserver?.Load(this, value, needsUpdate);
		}
	}

	public override bool HasChildren => Source.IsActive;
}
