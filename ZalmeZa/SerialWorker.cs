/*
 * Runs jobs one at a time on a background thread that Submit starts when none is running. Replace
 * makes the job current and cancels the previous one. IgnoreIfBusy drops and disposes the job when
 * one is current. Defer appends to a list that is drained before the current item runs and when a
 * non-deferred item calls OnFinished. Finished jobs are disposed on the worker thread or, when
 * NeedsGUIThreadCompletion, completed and disposed through the dispatcher. Exceptions from jobs go
 * to the error callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using System.Windows;
using System.Threading;
using System.Runtime.ConstrainedExecution;

public class SerialWorker
{
	object mLock = new object();
	List<WorkItem> mQueued = new List<WorkItem>();
	WorkItem mCurrent;
	bool mThreadRunning;
	TaskDispatcher mDispatcher; Action<Exception> mOnError;
	public SerialWorker(TaskDispatcher dispatcher, Action<Exception> onErrorCallback) { mDispatcher = dispatcher; mOnError = onErrorCallback; }

	public void Cancel()
	{
		lock (mLock)
		{
			mCurrent?.Cancel();
			mCurrent = null;
		}
	}

	public delegate void WorkItemCallback(IGuiDispatchJob job, IRunnable item);
	public enum SubmitMode
	{
		Replace = 0,
		IgnoreIfBusy = 1,
		Defer = 2
	}


	public bool Submit(IGuiDispatchJob job, SubmitMode mode = SubmitMode.Replace)
	{
		lock (mLock)
		{
			bool already_running = mCurrent != null;
			if (already_running && mode == SubmitMode.IgnoreIfBusy) { job?.Dispose(); return false; }
			if (mode == SubmitMode.Defer)
				mQueued.Add(new WorkItem(this, job, true, false));
			else
			{
				// hadPredecessor is true only when this item replaced one that was still current.
				WorkItem old = mCurrent; mCurrent = new WorkItem(this, job, false, already_running == true);
				if (old != null)
				{
					old.Cancel();
					// A job already executing is left for ThreadFunc to dispose once its Execute
					// returns.
					if (!old.IsRunning)
						old.Job?.Dispose();
				}
			}
			if (!mThreadRunning)
			{
				mThreadRunning = true;
				new Thread(ThreadFunc).Start();
			}
		}
		return true;

	}

	void UnqueueNext()
	{
		WorkItem[] snapshot;
		lock (mLock)
		{
			if (mQueued.Count == 0) return;
			snapshot = mQueued.ToArray(); mQueued.Clear();
		}
		foreach (WorkItem t in snapshot)
			try
			{
				t.Execute();
			}
			catch (Exception ex)
			{ mOnError?.Invoke(ex); }
			finally
			{
				// GUI-completing jobs skip disposal here; the dispatcher callback below disposes
				// them after CompleteFromGUIThread.
				try { if (t.Job?.NeedsGUIThreadCompletion != true) t.Job?.Dispose(); }
				catch { }
			}
		var gui_threaded = snapshot.Where(a => a.Job.NeedsGUIThreadCompletion).ToArray();
		if (gui_threaded.Length == 0) return;
		mDispatcher.InvokeOrDispatch(delegate { foreach (var r in gui_threaded) using (r.Job) r.Job.CompleteFromGUIThread(); }, ViewMode.Default);
	}

	void ThreadFunc()
	{
		while (true)
		{
			WorkItem th;
			lock (mLock)
				if ((th = mCurrent) != null) th.IsRunning = true;

			UnqueueNext();
			try { th?.Execute(); }
			catch (Exception ex) { mOnError?.Invoke(ex); }
			// If Submit replaced mCurrent while th ran, only th's job is disposed and the loop
			// continues with the new current item.
			lock (mLock) if (mCurrent == th || mCurrent == null)
				{
					mCurrent = null;
					if (th?.Job.NeedsGUIThreadCompletion == true)
						mDispatcher.InvokeOrDispatch(delegate { using (th.Job) th.Job.CompleteFromGUIThread(); }, ViewMode.Default);
					else th?.Job.Dispose();
					// mThreadRunning is cleared under the same lock Submit checks, so a later
					// Submit starts a fresh thread.
					if (mQueued.Count == 0) { mThreadRunning = false; break; }
				}
				else th?.Job.Dispose();
		}
	}

	class WorkItem : IRunnable, ICancellationFlag
	{
		readonly SerialWorker mOwner; public readonly IGuiDispatchJob Job; readonly bool mQueued; readonly bool mHadPredecessor;
		bool mCancelled, mRunning;
		public WorkItem(SerialWorker owner, IGuiDispatchJob job, bool queued, bool hadPredecessor) { mOwner = owner; Job = job; mQueued = queued; mHadPredecessor = hadPredecessor; }
		public bool HadPredecessor { get { return mHadPredecessor; } }
		public bool IsCancelled { get { return mCancelled; } private set { mCancelled = value; } }
		public bool IsRunning { get { return mRunning; } internal set { mRunning = value; } }
		public void Cancel() { IsCancelled = true; }
		public void Execute()
		{
			Job.Run(this);
		}
		public void OnFinished()
		{
			// Only non-deferred items drain the deferred list when they finish.
			if (!mQueued)
				mOwner.UnqueueNext();
		}
	}
}
