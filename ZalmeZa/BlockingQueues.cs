/*
 * Bounded producer/consumer queue built on two semaphores: mCapacity counts free slots and mSync
 * counts items ready for consumers. Enqueue takes a slot, buffers the item and signals mSync;
 * Dequeue waits on mSync, removes an item and gives its slot back. Shutdown sets a flag and
 * releases one of each semaphore, so blocked threads wake and throw QueueShutdownException.
 * Dispose then waits for mWaiters to reach zero before closing the semaphores. CompleteAdding
 * releases mSync once, so a consumer that finds the buffer empty sets IsCompleted.
 */
using System;
using System.Collections.Generic;
using System.Threading;

public class BlockingQueue<T1> : IDisposable
{
	readonly int mSize;
	Semaphore mCapacity, mSync;
	int mCount;
	int mWaiters, mOverflow;
	bool isClosing;
	bool mQueueClosed;
	bool mCompleted;

	/// <summary>True once adding has been completed and all queued items have been dequeued.</summary>
	public bool IsCompleted
	{
		get { return mCompleted; }
		private set { mCompleted = value; }
	}

	Queue<T1> mBuffer;

	public BlockingQueue(int size)
	{
		mSize = size;
		mCapacity = new Semaphore(size, int.MaxValue);
		mSync = new Semaphore(0, int.MaxValue);
		mBuffer = new Queue<T1>();
	}

	public void Enqueue(T1 item)
	{
		Enqueue(item, false);
	}

	public void TryEnqueue(T1 item)
	{
		Enqueue(item, true);
	}

	void Enqueue(T1 item, bool nonblocking = false)
	{
		Interlocked.Increment(ref mWaiters);
		try
		{
			bool took;
			if (nonblocking)
				took = mCapacity.WaitOne(0);
			else
				took = mCapacity.WaitOne();

			if (isClosing)
			{
				// Passes the wakeup on so the next blocked producer also sees the shutdown and
				// throws.
				mCapacity.Release();
				throw new QueueShutdownException();
			}
			lock (mBuffer)
			{
				mBuffer.Enqueue(item);
				if (!took)
					mOverflow++;
				mCount = mBuffer.Count;
			}
			mSync.Release();
		}
		finally
		{
			Interlocked.Decrement(ref mWaiters);
		}
	}

	/// <summary>Dequeues the item waiting up to the specified number of milliseconds for it.</summary>
	/// <remarks>Threads calling this will be blocked.</remarks>
	public T1 Dequeue(int millisecondsTimeout = int.MaxValue)
	{
		Interlocked.Increment(ref mWaiters);
		try
		{
			if (millisecondsTimeout == int.MaxValue)
			{
				// A timeout returns default(T1), the same value a queued default item would give.
				if (!mSync.WaitOne())
					return default(T1);
			}
			else if (!mSync.WaitOne(millisecondsTimeout))
				return default(T1);
			if (isClosing)
			{
				mSync.Release();
				throw new QueueShutdownException();
			}
			T1 ret = default(T1);
			lock (mBuffer)
			{
				if (mBuffer.Count > 0)
				{
					ret = mBuffer.Dequeue();
					if (mOverflow > 0)
						mOverflow--;
					else
						mCapacity.Release();
				}
				else if (mQueueClosed)
				{
					IsCompleted = true;
					// Re-releasing lets every other waiting consumer also wake and see completion.
					mSync.Release();
				}
				mCount = mBuffer.Count;
			}
			return ret;
		}
		finally
		{
			Interlocked.Decrement(ref mWaiters);
		}
	}

	public override string ToString() { return string.Format("({0}/{1} items queued)", mCount, mSize); }

	public void Dispose()
	{
		Shutdown();
		SpinWait.SpinUntil(() => Interlocked.CompareExchange(ref mWaiters, 0, 0) == 0);
		mCapacity.Close();
		mSync.Close();
	}

	public void Shutdown()
	{
		isClosing = true;
		mCapacity.Release();
		mSync.Release();
	}

	public void CompleteAdding()
	{
		try
		{
			mQueueClosed = true;
			mSync.Release();
		}
		catch { }
	}
}

///<summary>Exception thrown when trying to use a blocking queue that has been shut down.</summary>
public class QueueShutdownException : Exception
{
	public QueueShutdownException() : base("The queue has been shut down") { }
}
