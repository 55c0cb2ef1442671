/*
 * Reference-counts expansion requests: each scope from NameDocument can add nodes, and a node that
 * was collapsed when first added is expanded. When the last scope holding it is disposed, it is
 * collapsed again. The manager's m_Groups holds one ExpansionGroup per node, shared by all scopes
 * that added it.
 */
using System;
using System.Collections.Generic;

public class ExpansionScopeManager : IDocumentNamer
{
	public IMarkerSet NameDocument(string name = null)
	{
		return new ExpansionScope(this);
	}

	readonly Dictionary<IPersistentNode, ExpansionGroup> m_Groups = new Dictionary<IPersistentNode, ExpansionGroup>();

	class ExpansionGroup
	{
		public readonly bool KeepExpanded;
		readonly HashSet<ExpansionScope> m_Scopes = new HashSet<ExpansionScope>();

		public ExpansionGroup(bool keepExpanded)
		{
			KeepExpanded = keepExpanded;
		}

		public void AddScope(ExpansionScope scope)
		{
			m_Scopes.Add(scope);
		}

		public void RemoveScope(ExpansionScope scope, IPersistentNode node, ExpansionScopeManager manager)
		{
			m_Scopes.Remove(scope);
			// Only the last scope's removal drops the group.
			if (m_Scopes.Count == 0)
			{
				manager.m_Groups.Remove(node);
				if (!KeepExpanded)
					node.SetIsExpandedFromGUIThread(false, ExpansionChangeSource.Program);
			}
		}
	}

	class ExpansionScope : IMarkerSet, IDisposable
	{
		readonly ExpansionScopeManager m_Manager;
		bool m_Disposed;
		readonly Dictionary<IPersistentNode, ExpansionGroup> m_Groups = new Dictionary<IPersistentNode, ExpansionGroup>();

		public ExpansionScope(ExpansionScopeManager manager)
		{
			m_Manager = manager;
		}

		public void Add3(IPersistentNode node)
		{
			// Repeated adds from one scope are ignored, so a group counts scopes, not calls.
			if (m_Disposed || m_Groups.ContainsKey(node))
				return;

			ExpansionGroup group;
			if (!m_Manager.m_Groups.TryGetValue(node, out group))
			{
				// KeepExpanded records whether the node was already expanded before any scope
				// touched it.
				group = new ExpansionGroup(node.IsExpanded);
				m_Manager.m_Groups.Add(node, group);
				if (!group.KeepExpanded)
					node.SetIsExpandedFromGUIThread(true, ExpansionChangeSource.Program);
			}
			group.AddScope(this);
			m_Groups.Add(node, group);
		}

		public bool Contains2(IPersistentNode node)
		{
			return m_Groups.ContainsKey(node);
		}

		public void Dispose()
		{
			// A second Dispose does nothing.
			if (m_Disposed)
				return;
			foreach (var kv in m_Groups)
				kv.Value.RemoveScope(this, kv.Key, m_Manager);
			m_Groups.Clear();
			m_Disposed = true;
		}
	}
}
