/*
 * Queues nodes that need flushing and applies them in batches through a delayed invoker from the
 * dispatcher, or flushes at once when there is no dispatcher or it runs synchronously. RunUpdate
 * drains the queue and flushes every node under the Owner lock inside one forced model scope, so
 * the model rebuilds once. It then applies the latest pending selection and raises Updated. Parent
 * and Owner are the two lock objects nodes use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

public class NodeUpdateBatcher<T1> : FilterBase, IChildCollection<T1>, IDisposable where T1 : class, IFlatTreeNode
{
	TaskDispatcher m_Dispatcher;
	readonly FlatTreeModel<T1> m_Model;
	readonly IEmitter m_Log;
	readonly IVisibilityControl m_Timer;
	const int MinUpdateIntervalMsec = 300;
	int m_UpdateNumber;
	T1 m_PendingSelection;
	HashSet<IFlushable<T1>> m_PendingNodes = new HashSet<IFlushable<T1>>();
	readonly object m_ParentLock = new object();
	readonly object m_OwnerLock = new object();

	public NodeUpdateBatcher(TaskDispatcher dispatcher, FlatTreeModel<T1> model, IEmitter log)
	{
		m_Dispatcher = dispatcher;
		m_Model = model;
		m_Log = log;
		m_Timer = dispatcher?.CreateDelayedInvoker(MinUpdateIntervalMsec, 10, RunUpdate);
	}

	public override string ToString()
	{
		lock (m_PendingNodes)
			return string.Format("[{0} nodes pending]", m_PendingNodes.Count);
	}

	public event EventHandler Updated;

	public void RunUpdate()
	{
		IFlushable<T1>[] nodes;
		DateTime start = DateTime.Now;
		lock (m_PendingNodes)
		{
			nodes = m_PendingNodes.ToArray();
			// Nodes queued during the flush wait for the next run.
			m_PendingNodes.Clear();
		}

		if (nodes.Length == 0)
			return;

		lock (Owner)
		{
			using (m_Model.BeginScope(true))
			{
				foreach (var node in nodes)
					node.Flush();
			}
		}

		int elapsed = (int)(DateTime.Now - start).TotalMilliseconds;
		m_UpdateNumber++;
		T1 selection = Interlocked.Exchange(ref m_PendingSelection, null);
		if (selection != null)
			m_Model.SetSelected(selection, this);

		Updated?.Invoke(this, EventArgs.Empty);

		// The next delay is ten times this run's time, at least 300 ms: 50 ms gives 500, 20 ms
		// gives 300.
		int interval = elapsed * 10;
		if (interval < MinUpdateIntervalMsec)
			interval = MinUpdateIntervalMsec;
		m_Timer.Index = interval;

		m_Log?.Emit(string.Format("[{0}] updated {1} nodes in {2} msec. Got {3} linear nodes.", m_UpdateNumber, nodes.Length, elapsed, m_Model.LinearNodeCollection.Count()));
	}

	public object Parent
	{
		get { return m_ParentLock; }
	}

	public object Owner
	{
		get { return m_OwnerLock; }
	}

	public void Add(IFlushable<T1> node)
	{
		// A missing dispatcher counts as synchronous.
		if (m_Dispatcher?.RunsSynchronously ?? true)
		{
			lock (Owner)
				node.Flush();
			return;
		}

		int pendingCount = 0;
		lock (m_PendingNodes)
		{
			// A HashSet, so a node queued several times is flushed once per batch.
			m_PendingNodes.Add(node);
			pendingCount = m_PendingNodes.Count;
		}

		m_Log?.Emit(string.Format("Update #{0}: requesting GUI update with {1} nodes pending...", m_UpdateNumber, pendingCount));
		m_Timer?.Toggle(false);
	}

	public void Dispose()
	{
	}

	public void Clear()
	{
		m_Dispatcher?.OnUpdate();
	}

	public void Set(T1 node)
	{
		if (m_Dispatcher?.RunsSynchronously ?? true)
		{
			m_Model.SetSelected(node, this);
			return;
		}

		// Only the last selection set before a run is applied.
		m_PendingSelection = node;
		m_Timer?.Toggle(false);
	}

	public bool IsAttached
	{
		get { return m_Dispatcher != null; }
	}

	public bool HasPending
	{
		get
		{
			lock (m_PendingNodes)
				return m_PendingNodes.Count > 0;
		}
	}
}
