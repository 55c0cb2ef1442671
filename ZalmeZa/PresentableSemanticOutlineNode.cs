using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Tools;

/// <summary>
/// A row of the outline view over one RootedSemanticOutlineNode. Its children are the inner node's
/// visible children, built on first use; with a child differ (a comparison session) they are the
/// diffed children, new and removed ones included. The patches are the changed text ranges that
/// fall inside the node.
/// </summary>
public class PresentableSemanticOutlineNode : TreeNodeBase<PresentableSemanticOutlineNode>, INodeView
{
	public readonly PresentableSemanticOutlineNode Parent;
	public readonly RootedSemanticOutlineNode InnerNode;
	readonly SemanticOutlinePresenter _Presenter;
	readonly OutlineDiffer _ChildDiffer;
	readonly List<SemanticPatch> _InsertedPatches = new List<SemanticPatch>();
	readonly List<SemanticPatch> _DeletedPatches = new List<SemanticPatch>();

	internal PresentableSemanticOutlineNode(PresentableSemanticOutlineNode parent, SemanticOutlinePresenter presenter, RootedSemanticOutlineNode innerNode, OutlineDiffer childDiffer)
		: base(innerNode?.ToString())
	{
		Parent = parent;
		_Presenter = presenter;
		InnerNode = innerNode;
		_ChildDiffer = childDiffer;
	}

	/// <summary>
	/// The matching node of the outline before the change, in a comparison session.
	/// </summary>
	public RootedSemanticOutlineNode PreviousVersionNode { get; set; }

	public DiffTextKind DiffState { get; set; }

	public new IObservableList<PresentableSemanticOutlineNode> Children => base.Children;

	public IObservableList<PresentableSemanticOutlineNode> ChildrenIfCanRecurse => (InnerNode.Flags & SemanticOutlineNodeFlags.DoNotRecurse) != 0 ? null : Children;

	protected override void LoadInitialChildren(IObservableList<PresentableSemanticOutlineNode> source)
	{
		var children = SemanticOutlinePresenter.FlattenVisible(InnerNode.ChildNodes.AllNodes);
		if (_ChildDiffer != null)
			source.AddRange(_ChildDiffer.BuildPresentableNodes(children, this));
		else
			source.AddRange(children.Select(n => new PresentableSemanticOutlineNode(this, _Presenter, n, null)));
	}

	public IEnumerable<PresentableSemanticOutlineNode> WalkParentChain(bool includeSelf)
	{
		for (var node = includeSelf ? this : Parent; node != null; node = node.Parent)
			yield return node;
	}

	internal void AttachPatch(SemanticPatch patch, bool inserted)
	{
		(inserted ? _InsertedPatches : _DeletedPatches).Add(patch);
	}

	/// <summary>
	/// Only children that were built are visited; the others have no patches yet.
	/// </summary>
	public void ResetAttachedPatchesRecursively()
	{
		_InsertedPatches.Clear();
		_DeletedPatches.Clear();
		foreach (var child in GetChildItems().EnsureNotNull())
			child.ResetAttachedPatchesRecursively();
	}

	public void StripComparisonHighlightsRecursively()
	{
		DiffState = DiffTextKind.Normal;
		PreviousVersionNode = null;
		_InsertedPatches.Clear();
		_DeletedPatches.Clear();
		foreach (var child in GetChildItems().EnsureNotNull())
			child.StripComparisonHighlightsRecursively();
	}

	public string PersistentID => InnerNode.GetPersistentIDForNonCriticalTasks();

	public IPersistentNode ParentExpandableNode => Parent;

	public bool IsDefaultExpanded => (InnerNode.Flags & SemanticOutlineNodeFlags.DefaultExpanded) != 0;

	public event TypedEventHandler<INodeView, EventArgs> NodeExpandedChangedByUser;

	/// <summary>
	/// ExpansionChangeSource.User marks a change the user made, which the expansion store remembers.
	/// </summary>
	public override void SetIsExpandedFromGUIThread(bool value, ExpansionChangeSource state)
	{
		bool changed = value != IsExpanded;
		base.SetIsExpandedFromGUIThread(value, state);
		if (changed && state == ExpansionChangeSource.User)
			NodeExpandedChangedByUser?.Invoke(this, EventArgs.Empty);
	}

	public override string ToString() => InnerNode?.ToString();
}
