/*
 * Two queue-backed workers run ThreadStart items one at a time, in enqueue order, away from the
 * caller's thread. OnDemandWorker starts a thread only when an item arrives and none is running,
 * and that thread exits once the queue is empty, so an idle worker holds no thread.
 * DedicatedWorker keeps one thread from construction, blocked on a semaphore whose count tracks
 * the queued entries, and stops when it dequeues a null entry. In both classes syncRoot guards the
 * queue, so callers may enqueue from any thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;


public class OnDemandWorker : IDisposable
{
    Thread m_Thread;

    protected Queue<ThreadStart> workItems = new Queue<ThreadStart>();
    protected object syncRoot = new object();
    readonly string m_StoppingDescription;
    /// <summary>
    /// Set by Shutdown and never cleared; once true, Enqueue throws and the worker thread exits
    /// before taking its next item.
    /// </summary>
    bool m_DenyNewItems;
    public OnDemandWorker(string stoppingDescription = null)
    {
        m_StoppingDescription = stoppingDescription;
    }

    protected virtual void ProcessWorkItems()
    {
        while (true)
        {
            ThreadStart toExecute;
            lock (syncRoot)
            {
                // m_Thread is cleared inside the same lock that Enqueue uses to test it, so an
                // item added after this check starts a fresh thread instead of waiting in the
                // queue with no thread to run it. When m_DenyNewItems is set, any items still
                // queued are left unrun.
                if (workItems.Count == 0 || m_DenyNewItems)
                {
                    m_Thread = null;
                    break;
                }
                toExecute = workItems.Dequeue();
            }
            try
            {
                toExecute?.Invoke();
            }
            catch (Exception)
            {
                // One failing item must not stop the remaining items from running.
            }
        }
    }

    public void Enqueue(ThreadStart workItem)
    {
        if (workItem == null)
            throw new ArgumentException("workItem");

        lock (syncRoot)
        {
            if (m_DenyNewItems)
                throw new InvalidOperationException("The on-demand worker thread object is being shut down");

            workItems.Enqueue(workItem);
            // A thread is started only when none is running; otherwise the running loop picks the
            // item up on a later pass.
            if (m_Thread == null)
            {
                m_Thread = new Thread(ProcessWorkItems);
                m_Thread.Start();
            }
        }
    }


    /// <summary>
    /// Blocks new items, then waits up to millisecondsTimeout (500 by default) for the current item
    /// before aborting the thread. The thread is read under the lock but joined outside it, because
    /// the worker needs that lock to exit.
    /// </summary>
    public void Shutdown(int millisecondsTimeout = 500)
    {
        Thread t;

        lock (syncRoot)
        {
            m_DenyNewItems = true;
            t = m_Thread;
        }

        if (t != null)
            if(!t.Join(millisecondsTimeout))
                t.Abort();
    }

    public void Abort()
    {
        lock (syncRoot)
        {
            if (m_Thread != null)
                m_Thread.Abort();
        }
    }

    public void Dispose()
    {
        Shutdown();
    }
}

public class DedicatedWorker : IDisposable
{
    Thread m_Thread;

    protected Queue<ThreadStart> workItems = new Queue<ThreadStart>();
    protected object syncRoot = new object();
    /// <summary>
    /// Counts the entries in workItems: each Enqueue or EnqueueStop releases once, so every WaitOne
    /// in ProcessQueue matches one queued entry and Dequeue never meets an empty queue.
    /// </summary>
    protected Semaphore signal = new Semaphore(0, int.MaxValue);
    public DedicatedWorker()
    {
        m_Thread = new Thread(ProcessQueue);
        m_Thread.Start();
    }

    public event Action<Exception> ErrorOccurred;

    protected virtual void ProcessQueue()
    {
        while(true)
        {
            signal.WaitOne();

            ThreadStart toExecute;
            lock(syncRoot)
            {
                toExecute = workItems.Dequeue();
            }
            // A null entry is the stop marker from EnqueueStop; items queued after it are never
            // run.
            if (toExecute == null)
                break;
            try
            {
                toExecute();
            }
            catch (Exception ex)
            {
                // An item's exception goes to ErrorOccurred and the loop goes on; with no
                // subscriber the exception is dropped.
                ErrorOccurred?.Invoke(ex);
            }
        }
    }

    public void Enqueue(ThreadStart workItem)
    {
        if (workItem == null)
            throw new InvalidOperationException();

        lock(syncRoot)
        {
            workItems.Enqueue(workItem);
        }
        // Released only after the item is queued, so the worker cannot wake before its item is
        // there.
        signal.Release();
    }

    public void EnqueueStop()
    {
        lock(syncRoot)
        {
            workItems.Enqueue(null);
        }
        signal.Release();
    }

    public void AbortThread()
    {
        m_Thread.Abort();
    }

    /// <summary>
    /// Only queues the stop marker: items already queued still run first, and the call does not
    /// wait for the thread.
    /// </summary>
    public void Dispose()
    {
        EnqueueStop();
    }
}
