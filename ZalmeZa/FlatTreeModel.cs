/*
 * Flattens a tree of IFlatTreeNode into an array of visible rows plus per-row NodeSlot layout
 * data, and tracks the selected node. Requests from Bind or RequestRebuild rebuild at once when no
 * BeginScope scope is open. Inside scopes they only mark a rebuild pending, which runs when the
 * outermost scope is disposed. Rebuild walks Nodes depth-first through LinearNodeBuilder, entering
 * only expanded nodes, and publishes the array with property change notifications. m_RebuildDepth
 * makes requests raised during a rebuild do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MeldeTia.Collections;
using MeldeTia.Tools;

public class FlatTreeModel<T1> : NotifyPropertyChangedImpl, ISelectable2<T1>, ITreeNode3, IContextHolder, IObjectHolder where T1 : class, IFlatTreeNode
{
	public readonly IObservableList<T1> Nodes;
	T1 m_SelectedNode;
	T1[] linearNodes;
	int m_BatchUpdateCounter;
	CompactArray<NodeSlot> m_Slots;
	object m_Tag;
	int m_ScopeDepth;
	bool m_RebuildPending;
	bool m_ContentChanged;
	int m_RebuildDepth;

	public FlatTreeModel()
	{
		Nodes = new ChildCollection<T1>(this);
	}

	public T1 SelectedNode
	{
		get { return m_SelectedNode; }
		set
		{
			// While SetLinearNodes is raising the LinearNodeCollection change, a selection set by
			// a listener carries ShowAllFilter instead of HideAllFilter.
			SetSelected(value, m_BatchUpdateCounter <= 0 ? HideAllFilter.Instance : ShowAllFilter.Instance);
		}
	}

	public event EventHandler<SelectionChangedArgs<T1, FilterBase>> SelectionChanged;

	public virtual void SetSelected(T1 node, FilterBase filter)
	{
		if (m_SelectedNode == node)
			return;
		var old = m_SelectedNode;
		m_SelectedNode = node;
		OnPropertyChanged(nameof(SelectedNode));
		SelectionChanged?.Invoke(this, new SelectionChangedArgs<T1, FilterBase>(node, filter, old));
	}

	public IEnumerable<IFlatTreeNode> LinearNodeCollection
	{
		get { return linearNodes; }
	}

	public IEnumerable<T1> TypedLinearNodes { get { return linearNodes; } }

	public void MoveSelection(int delta)
	{
		if(linearNodes == null) return;
		// IndexOf gives -1 when the selection is absent, so delta 1 then selects the first row.
		var currentIndex = Array.IndexOf(linearNodes, m_SelectedNode);
		var newNode = linearNodes.TryGet(currentIndex + delta);
		if (newNode != null)
			SelectedNode = newNode;
	}

	protected void SetLinearNodes(T1[] nodesToLock)
	{
		linearNodes = nodesToLock;
		try
		{
			m_BatchUpdateCounter++;
			OnPropertyChanged(nameof(LinearNodeCollection));
		}
		finally
		{
			m_BatchUpdateCounter--;
		}
		OnPropertyChanged(nameof(TypedLinearNodes));
	}

	object IObjectHolder.Item
	{
		get { return m_Tag; }
		set { m_Tag = value; }
	}

	void IContextHolder.Bind(TreeChangedEventArgs args)
	{
		if (args is TreeChangedEventArgs.ContentChangedArgs)
			m_ContentChanged = true;
		RequestRebuild(false);
	}

	protected virtual void OnRebuilding()
	{
	}

	protected virtual void Rebuild()
	{
		m_RebuildDepth++;
		try
		{
			// Runs only when a content change was reported since the last rebuild.
			if (m_ContentChanged)
				OnRebuilding();
			var builder = new LinearNodeBuilder(Nodes.ToArray());
			m_RebuildPending = m_ContentChanged = false;
			m_Slots = builder.slots;
			SetLinearNodes(builder.ToArray());
		}
		finally
		{
			m_RebuildDepth--;
		}
	}

	public IDisposable BeginScope(bool forceUpdate = false)
	{
		return new UpdateScope(this, forceUpdate);
	}

	NodeSlot IContextHolder.GetItem(int index)
	{
		return m_Slots?.TryGet(index) ?? default(NodeSlot);
	}

	public virtual string Id
	{
		get { return null; }
	}

	protected void RequestRebuild(bool contentChanged = false)
	{
		// Requests raised while a rebuild runs, including from OnRebuilding, are dropped and do
		// not set m_ContentChanged.
		if (m_RebuildDepth != 0)
			return;
		if (contentChanged)
			m_ContentChanged = true;
		if (m_ScopeDepth == 0)
		{
			Rebuild();
			return;
		}
		m_RebuildPending = true;
	}

	public IFlatTreeNode GetParent() => SelectedNode;

	public T1[] Items { get; private set; }

	public void SetChildren(object[] items)
	{
		// Keeps only items of type T1; a null array leaves Items null.
		Items = items?.OfType<T1>().ToArray();
	}

	class UpdateScope : IDisposable
	{
		readonly FlatTreeModel<T1> Owner;
		readonly bool m_ForceUpdate;
		public UpdateScope(FlatTreeModel<T1> owner, bool forceUpdate)
		{
			Owner = owner;
			m_ForceUpdate = forceUpdate;
			Interlocked.Increment(ref Owner.m_ScopeDepth);
		}

		public void Dispose()
		{
			// Only the outermost scope rebuilds, and only when a request was deferred or
			// forceUpdate was set.
			if (Interlocked.Decrement(ref Owner.m_ScopeDepth) == 0 && Owner.m_RebuildDepth == 0)
			{
				if (Owner.m_RebuildPending || m_ForceUpdate)
					Owner.Rebuild();
			}
		}
	}

	class LinearNodeBuilder
	{
		public CompactArray<NodeSlot> slots;
		readonly Stack<int> ExpandedParentIndices = new Stack<int>();
		readonly List<T1> unlinearNodes = new List<T1>();
		public LinearNodeBuilder(T1[] arrayInput)
		{
			slots = new CompactArray<NodeSlot>(1024, 4, 3);
			IFlatTreeNode[] arrayInput1 = arrayInput;
			ProcessingRecursionDown(arrayInput1);
		}

		public T1[] ToArray()
		{
			return unlinearNodes.ToArray();
		}

		void ProcessingRecursionDown(IFlatTreeNode[] arrayInput)
		{
			bool isFirstChild = true;
			// find the last node that can be visible for the tree view
			IFlatTreeNode lasNonHiddenNode = null;
			for (int i = arrayInput.Length - 1; i >= 0; i--)
			{
				if (!arrayInput[i].IsPlaceholder2 && !arrayInput[i].IsHidden)
				{
					lasNonHiddenNode = arrayInput[i];
					break;
				}
			}

			foreach (var inode in arrayInput)
			{
				var node = (T1) inode;
				if (node.IsPlaceholder2 || node.IsHidden)
					continue;

				int index = unlinearNodes.Count;
				node.FlatIndex = index;
				slots.ProvideSlot(index) = new NodeSlot
				{
					Node = node,
					ChildN = null,
					HasChildren = node.HasChildren,
					IsFirst = isFirstChild,
					IsLast = node == lasNonHiddenNode,
					RecursionDepth = ExpandedParentIndices.Count,
					IsCollapsed = !node.IsExpanded
				};

				// Each expanded ancestor that is not the last of its siblings adds its depth to
				// this row. Depths below 63 set that bit of HorizontalLinesMask, and deeper ones
				// go to ContinuationIndices. Example: an ancestor at depth 2 sets bit 2, adding 4
				// to the mask.
				foreach (var parent in ExpandedParentIndices)
				{
					if (!slots[parent].IsLast)
					{
						var idx = slots[parent].RecursionDepth;
						if (idx >= 63)
						{
							ref var lst = ref slots[index].ContinuationIndices;
							(lst ?? (lst = new List<int> ())).Add(idx);
						}
						else
							slots[index].HorizontalLinesMask |= (1UL << idx);
					}
				}

				isFirstChild = false;

				unlinearNodes.Add(node);
				// Only expanded nodes are entered, with their row index pushed so descendants see
				// them as ancestors and their depth is the stack size.
				if (node.IsExpanded)
				{
					ExpandedParentIndices.Push(index);
					ProcessingRecursionDown(node.GetChildNodes(true));
					ExpandedParentIndices.Pop();
				}
			}
		}
	}
}
