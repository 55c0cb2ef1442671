/*
 * Decides for each trigger whether the update runs, using RateLimiter. Allowed triggers run the
 * update on the dispatcher, while rejected ones only increase SuppressedCount. When a trigger is
 * told to restart, a timer of Index milliseconds is recreated. On its tick, the update runs once
 * more only if suppressions happened since the last tick.
 */
using System;
using System.Windows.Threading;
using System.Windows;


///<summary>Limits how often an update action runs within each interval;
///skipped requests are caught up later by a timer.
///</summary>
public class Throttle : IVisibilityControl
{
	int mIndex; IService mTimer;
	readonly int mMaxRunning; readonly Action mUpdate;
	readonly TaskDispatcher mDispatcher;
	RateLimiter mLimiter = new RateLimiter();
	public Throttle(TaskDispatcher owner, int inactivity_needed, int max_long_running_operations, Action update_showing)
	{
		mDispatcher = owner;
		Index = inactivity_needed; mMaxRunning = max_long_running_operations; mUpdate = update_showing ?? throw new ArgumentNullException("updateAction");
	}

	public int Index
	{
		get { return mIndex; }
		set { mIndex = value; }
	}

	public void Toggle(bool forupdate = false)
	{
		Trigger(false, null);
	}
	public void Trigger(bool forupdate, Action action)
	{
		bool ShouldUpdate;
		lock (mLimiter)
		{
			// The lock covers only the limiter; the update itself runs on the dispatcher, outside
			// it.
			if (!mLimiter.TryAcquire(Index, mMaxRunning, out ShouldUpdate)) return;
		}
		mDispatcher.InvokeOrDispatch(delegate
		{
			try { (action ?? mUpdate).Invoke(); }
			catch { }
			try { if (ShouldUpdate) { mTimer?.Stop(); mTimer = mDispatcher.CreateTimer(Index, OnTimerTick, true); } }
			catch { }
		}, ViewMode.Default);
	}



	int mShownCount;
	void OnTimerTick(object a, EventArgs r)
	{
		mTimer?.Stop(); int count;
		lock (mLimiter) count = mLimiter.SuppressedCount;
		// An unchanged count means nothing was skipped since the last catch-up, so the update is
		// not repeated.
		if (count == mShownCount) return;
		try
		{
			mUpdate();
		}
		catch { }
		mShownCount = count;
	}




	public class RateLimiter
	{
		int mSkipped, mCount;
		bool mBusy;
		int mSuppressed;
		public bool TryAcquire(int intervalMilliseconds, int maxCount, out bool needsRestart)
		{
			needsRestart = false;
			var ms = (DateTime.Now - mWindowStart).TotalMilliseconds;
			if (ms >= intervalMilliseconds)
			{
				mWindowStart = DateTime.Now;
				// Example with an interval of 300: skips occurred and the new window opens 450 ms
				// after the last one, so it is busy. Its first call passes and restarts the timer,
				// and the rest are suppressed. At 600 ms or later, it is not busy.
				mBusy = mSkipped > 0 && ms < intervalMilliseconds * 2;
				mCount = mSkipped = 0;
				if (mBusy) needsRestart = true;
			}
			mCount++;
			if (mBusy && !needsRestart)
			{
				mSkipped++;
				SuppressedCount++;
				return false;
			}
			// With maxCount 2, the second call in a window passes and asks for the timer restart,
			// and the third is suppressed.
			if (mCount == maxCount) needsRestart = true;
			else if (mCount > maxCount)//skip that item
			{
				mSkipped++;
				SuppressedCount++;
				return false;
			}
			return true;
		}
		public int SuppressedCount { get { return mSuppressed; } private set { mSuppressed = value; } }
		DateTime mWindowStart = DateTime.MinValue;
	}
}
