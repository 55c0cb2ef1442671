/*
 * Wraps tree nodes as checkable items whose state is seeded from a shared set of selected kinds
 * and later gathered back into a dictionary keyed by kind; expanded nodes act as groups with no
 * check state of their own.
 */
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

public class CheckableNode : HighlightedNode<CheckableNode>
{
	private readonly ITreeNode m_ni;
	private readonly HashSet<string> m_SelectedDocuments;
	private bool? m_IsChecked = false;

	public CheckableNode(ITreeNode ni, HashSet<string> selectedDocuments) : base(ni.Label)
	{
		m_ni = ni;
		m_SelectedDocuments = selectedDocuments;
		if (!ni.IsExpanded)
			m_IsChecked = selectedDocuments?.Contains(ni.Kind) == true;
	}
	public string Type { get { return m_ni.Path; } }

	/// <summary>
	/// Expanded nodes report null and ignore assignments, so only leaves hold a true or false
	/// state.
	/// </summary>
	public bool? IsChecked
	{
		get
		{
			if (m_ni.IsExpanded)
				return null;
			return m_IsChecked;
		}

		set
		{
			if (m_ni.IsExpanded)
				return;
			m_IsChecked = value;
			OnPropertyChanged(nameof(IsChecked));
		}
	}

	public override bool HasChildren => m_ni.IsExpanded;

	public void CollectCheckedNodes(Dictionary<string, CheckedNode> allSelections)
	{
		if (!m_ni.IsExpanded)
		{
			allSelections[m_ni.Kind] = m_IsChecked == true ? (CheckedNode)m_ni : null;
		}

		// Only children already created by LoadInitialChildren are visited, so a branch that was
		// never opened adds nothing.
		if (m_DidLoadChildren)
			foreach (var child in Children)
				child.CollectCheckedNodes(allSelections);
	}

	bool m_DidLoadChildren;
	protected override void LoadInitialChildren(IObservableList<CheckableNode> token)
	{
		m_DidLoadChildren = true;
		base.LoadInitialChildren(token);
		token.AddRange(m_ni.GetChildren().EnsureNotNull().Select(x=>new CheckableNode(x, m_SelectedDocuments)));
	}
}
