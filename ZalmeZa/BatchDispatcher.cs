/*
 * Collects actions queued from any thread and runs them together when a delayed invoker, created
 * from the TaskDispatcher with arguments 300 and 2, fires. All actions in one run share a single
 * BatchContext, which lets them register a disposable resource once per key; every registered
 * resource is disposed when the batch ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using System.Runtime.ConstrainedExecution;
using System.Windows;

public class BatchDispatcher : IDisposable
{
	public readonly TaskDispatcher Scheduler;
	readonly IVisibilityControl mTrigger;
	readonly List<Action<BatchContext>> mPending = new List<Action<BatchContext>>();

	public BatchDispatcher(TaskDispatcher dispatcher)
	{
		Scheduler = dispatcher;
		mTrigger = dispatcher.CreateDelayedInvoker(300, 2,
		delegate
		{
			// The snapshot is taken under the lock and the actions run outside it, so an action
			// can call Schedule without deadlock; anything it schedules goes to the next batch.
			Action<BatchContext>[] runsnapshot;
			lock (mPending)
			{
				if (mPending.Count == 0)
					return;
				runsnapshot = mPending.ToArray();
				mPending.Clear();
			}
			using (BatchContext context = new BatchContext(runsnapshot.Length))
				foreach (var r in runsnapshot)
					r(context);
		});
	}

	public void Schedule(Action<BatchContext> action)
	{
		lock (mPending)
			mPending.Add(action);
		mTrigger.Toggle(false);
	}

	public void Dispose() { mTrigger.Toggle(true); }

}

public class BatchContext : IDisposable
{
	public readonly int ExpectedCount;
	Dictionary<object, IDisposable> map = new Dictionary<object, IDisposable>();
	public BatchContext(int expectedCount) { ExpectedCount = expectedCount; }

	public void AddOnce(object key, Func<IDisposable> factory)
	{
		// A repeated key keeps the first factory's result, and the later factory is never called.
		if (map.ContainsKey(key))
			return;
		map[key] = factory();
	}

	public void Dispose()
	{
		foreach (var v in map.Values.ToArray())
			v.Dispose();
		map.Clear();
	}
}
