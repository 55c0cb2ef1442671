/*
 * Keeps per-ID expansion records that combine a user override with the set of tracking scopes
 * currently holding the node. ApplyState expands a node from its record, using the override first
 * and otherwise whether any scope is active, or from the node's default when there is no record.
 * It also listens for user changes, which are kept only when they differ from the default. Scopes
 * from NameDocument expand the nodes they add and, when disposed, collapse those left with no
 * scope and no override. ExpandedStates exports and restores the overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using MeldeTia.Trees.Presentable;

public class ExpansionStateStore : IDocumentNamer
{
	public void ApplyState(INodeView node)
	{
		string id = node.PersistentID;
		if (id != null)
		{
			node.NodeExpandedChangedByUser += OnNodeExpandedChangedByUser;
			ExpansionRecord record = DataExtensions.GetOrDefault(m_Records, id);
			// EffectiveExpanded is never null, so the default is used only when no record exists.
			node.SetIsExpandedFromGUIThread(record?.EffectiveExpanded ?? node.IsDefaultExpanded, ExpansionChangeSource.Program);
			return;
		}
		node.SetIsExpandedFromGUIThread(node.IsDefaultExpanded, ExpansionChangeSource.Program);
	}

	void OnNodeExpandedChangedByUser(INodeView node, EventArgs e)
	{
		string id = node?.PersistentID;
		if (id == null)
			return;

		// Example: with the default collapsed, a user expand makes the override true; collapsing
		// again makes it null, and the record is removed if no scope holds it.
		bool? userOverride = node.IsExpanded == node.IsDefaultExpanded ? null : node.IsExpanded;
		ExpansionRecord record;
		if (m_Records.TryGetValue(id, out record))
		{
			record.UserOverride = userOverride;
			if (record.IsEmpty)
				m_Records.Remove(id);
		}
		else if (userOverride.HasValue)
			m_Records[id] = new ExpansionRecord { UserOverride = userOverride };
	}

	public IMarkerSet NameDocument(string name = null)
	{
		return new TrackingScope(this, name);
	}

	public void ClearOverrides()
	{
		// Only drops node references; overrides and scopes are kept.
		foreach (var record in m_Records.Values)
			record.Node = null;
	}

	public ExpandableNodeState[] ExpandedStates
	{
		get
		{
			return DataExtensions.ArraySelect(m_Records.Where(kv => kv.Value.UserOverride.HasValue),
				kv => new ExpandableNodeState { ID = kv.Key, IsExpanded = kv.Value.UserOverride.Value });
		}
		set
		{
			// Existing overrides are cleared before the new ones are applied; records are left in
			// place even if that makes them empty.
			foreach (var kv in m_Records)
				kv.Value.UserOverride = null;
			foreach (var state in DataExtensions.EnsureNotNull(value))
				DataExtensions.GetOrInsertNew(m_Records, state.ID).UserOverride = state.IsExpanded;
		}
	}

	Dictionary<string, ExpansionRecord> m_Records = new Dictionary<string, ExpansionRecord>();

	class ExpansionRecord
	{
		public bool? UserOverride;
		public HashSet<TrackingScope> ActiveScopes;
		public IPersistentNode Node;

		public bool? EffectiveExpanded
		{
			get { return UserOverride ?? (ActiveScopes != null && ActiveScopes.Count > 0); }
		}

		public bool IsEmpty
		{
			get { return !UserOverride.HasValue && (ActiveScopes == null || ActiveScopes.Count == 0); }
		}

		public override string ToString()
		{
			return Node?.ToString() ?? "???";
		}
	}

	class TrackingScope : IMarkerSet, IDisposable
	{
		ExpansionStateStore m_Owner;
		readonly string m_Name;
		bool m_Disposed;
		List<ExpansionRecord> m_Records = new List<ExpansionRecord>();

		public TrackingScope(ExpansionStateStore owner, string name)
		{
			m_Owner = owner;
			m_Name = name;
		}

		public override string ToString()
		{
			return string.Format("{0} : {1} nodes [{2}]", m_Name, m_Records.Count, m_Disposed ? "Disposed" : "Active");
		}

		public void Add3(IPersistentNode node)
		{
			string id = node.PersistentID;
			if (id == null)
				return;

			ExpansionRecord record = DataExtensions.GetOrInsertNew(m_Owner.m_Records, id);
			// HashSet.Add returns false when this scope already holds the record, so repeat adds
			// change nothing.
			if (!(record.ActiveScopes ?? (record.ActiveScopes = new HashSet<TrackingScope>())).Add(this))
				return;

			m_Records.Add(record);
			record.Node = node;
			if (!node.IsExpanded)
				node.SetIsExpandedFromGUIThread(true, ExpansionChangeSource.Program);
		}

		public bool Contains2(IPersistentNode node)
		{
			string id = node?.PersistentID;
			if (id == null)
				return false;
			return DataExtensions.GetOrInsertNew(m_Owner.m_Records, id).ActiveScopes?.Contains(this) ?? false;
		}

		public void Dispose()
		{
			m_Disposed = true;
			foreach (var record in m_Records)
			{
				record.ActiveScopes?.Remove(this);
				if ((record.ActiveScopes?.Count ?? 0) == 0 && !record.UserOverride.HasValue)
				{
					// Collapses only nodes whose default is collapsed; a node that is not an
					// INodeView is never collapsed here.
					if ((record.Node as INodeView)?.IsDefaultExpanded == false)
						record.Node?.SetIsExpandedFromGUIThread(false, ExpansionChangeSource.Program);
				}

				if (record.IsEmpty)
				{
					string id = record.Node?.PersistentID;
					if (id != null)
						m_Owner.m_Records.Remove(id);
				}
			}
		}
	}
}
