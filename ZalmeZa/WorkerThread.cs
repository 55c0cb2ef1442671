using System.Collections.Generic;
using System.Threading;

/// <summary>
/// A named background thread that runs the work posted to it one item at a time, in order. The
/// thread starts with the first item and ends when the queue is empty.
/// </summary>
public class WorkerThread
{
	readonly string _Name;
	readonly Queue<ThreadStart> _Queue = new Queue<ThreadStart>();
	Thread _Thread;

	public WorkerThread(string name)
	{
		_Name = name;
	}

	public void Post(ThreadStart work)
	{
		lock (_Queue)
		{
			_Queue.Enqueue(work);
			if (_Thread != null)
				return;
			_Thread = new Thread(Run) { Name = _Name, IsBackground = true };
			_Thread.Start();
		}
	}

	void Run()
	{
		for (;;)
		{
			ThreadStart work;
			lock (_Queue)
			{
				if (_Queue.Count == 0)
				{
					_Thread = null;
					return;
				}
				work = _Queue.Dequeue();
			}
			work();
		}
	}
}
