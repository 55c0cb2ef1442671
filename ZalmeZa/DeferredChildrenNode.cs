/*
 * Tree node whose children and expansion can be changed from any thread. The changes are buffered
 * and copied into the base node when the update manager calls Flush. Each change goes to
 * m_Intermediate under the Parent lock, which Children enumerates at once. It also goes to
 * m_PendingChildren with a mode under the Owner lock, which Flush applies to base.Children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Threading;

public abstract class DeferredChildrenNode<T1> : TreeNodeBase<T1>, IFlushable<T1> where T1 : class, IFlatTreeNode
{
	readonly IChildCollection<T1> m_UpdateManager;
	ChildUpdateMode m_PendingMode;
	List<T1> m_PendingChildren;
	List<T1> m_Intermediate;
	readonly ChildCollection m_Children;
	/// <summary>
	/// Held as 1 or 0 in an int so Interlocked.Exchange can swap it.
	/// </summary>
	int m_IsExpanded;
	bool m_HasChildren;

	protected DeferredChildrenNode(IChildCollection<T1> updateManager, bool isExpanded, string id = null)
		: base(id)
	{
		m_UpdateManager = updateManager;
		base.IsExpanded = isExpanded;
		m_IsExpanded = base.IsExpanded ? 1 : 0;
		m_Children = new ChildCollection(this);
	}

	public new ChildCollection Children
	{
		get { return m_Children; }
	}

	public new bool IsExpanded
	{
		get
		{
			return m_IsExpanded != 0;
		}
		set
		{
			int newValue = value ? 1 : 0;
			// Exchange returns the old value, so the node is queued only when the value really
			// changes; setting the same value twice queues nothing.
			if (Interlocked.Exchange(ref m_IsExpanded, newValue) != newValue)
				m_UpdateManager.Add(this);
		}
	}

	public override void SetIsExpandedFromGUIThread(bool value, ExpansionChangeSource state)
	{
		base.SetIsExpandedFromGUIThread(value, state);
		// The base already holds the new value here, so only the buffered copy is synced and
		// nothing is queued.
		m_IsExpanded = value ? 1 : 0;
	}

	void ProcessAddition(IEnumerable<T1> children, ChildUpdateMode mode)
	{
		var list = children.ToList();
		lock (m_UpdateManager.Parent)
		{
			if (m_Intermediate == null)
				m_Intermediate = new List<T1>();
			// Replace replaces the children; Append appends.
			if (mode != ChildUpdateMode.Append)
				m_Intermediate.Clear();
			m_Intermediate.AddRange(list);
		}

		lock (m_UpdateManager.Owner)
		{
			// Append adds onto an unflushed batch; any other mode discards the batch and
			// records the new mode.
			if (m_PendingChildren != null && mode == ChildUpdateMode.Append)
			{
				m_PendingChildren.AddRange(list);
			}
			else
			{
				m_PendingChildren = list;
				m_PendingMode = mode;
			}
			if (mode == ChildUpdateMode.Replace && list.Count == 0)
				m_HasChildren = false;
			else if (list.Count > 0)
				m_HasChildren = true;
		}

		m_UpdateManager.Add(this);
	}

	protected void RequestRefresh()
	{
		m_UpdateManager.Add(this);
	}

	protected sealed override void LoadInitialChildren(IObservableList<T1> list)
	{
		base.LoadInitialChildren(list);
	}

	void IFlushable<T1>.Flush()
	{
		base.IsExpanded = IsExpanded;
		if (m_PendingChildren != null)
		{
			if (m_PendingMode == ChildUpdateMode.Replace)
				base.Children.Clear();
			base.Children.AddRange(m_PendingChildren);
			m_PendingChildren = null;
		}
	}

	protected sealed override bool ComputeHidden()
	{
		return false;
	}

	public class ChildCollection : IEnumerable<T1>
	{
		DeferredChildrenNode<T1> m_Owner;

		public ChildCollection(DeferredChildrenNode<T1> owner)
		{
			m_Owner = owner;
		}

		public IEnumerator<T1> GetEnumerator()
		{
			lock (m_Owner.m_UpdateManager.Parent)
			{
				// Copies the buffer under the lock so enumeration is unaffected by later
				// additions; an empty array is returned before any child is added.
				return ((IEnumerable<T1>)(m_Owner.m_Intermediate?.ToArray() ?? new T1[0])).GetEnumerator();
			}
		}

		public override string ToString()
		{
			return string.Format("[{0} nodes]", m_Owner.m_Intermediate?.Count);
		}

		public void Add(T1 childNode)
		{
			m_Owner.ProcessAddition(new T1[] { childNode }, ChildUpdateMode.Append);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		public void Clear()
		{
			m_Owner.ProcessAddition(new T1[0], ChildUpdateMode.Replace);
		}

		public void AddRange(IEnumerable<T1> children)
		{
			m_Owner.ProcessAddition(children, ChildUpdateMode.Append);
		}

		public bool IsEmpty
		{
			get { return !m_Owner.m_HasChildren; }
		}
	}
}
