using System;
using System.Text;
using System.Threading;

/// <summary>Allows to pass in a cancellation event and deadline when running a command that could time out</summary>
public struct IRequestContext : IEquatable<IRequestContext>
{
	/// <summary>
	/// A null eventHandle means no cancellation event, and default(DateTime) means no deadline. A
	/// default instance has neither, so IsValid is false.
	/// </summary>
	private WaitHandle eventHandle; private DateTime deadlineTime;
	public IRequestContext(WaitHandle cancellationEvent, DateTime deadline) { eventHandle = cancellationEvent; deadlineTime = deadline; }

	/// <summary>Can be used to cancel the command</summary>
	public WaitHandle WaitHandle { get { return eventHandle; } set { eventHandle = value; } }
	/// <summary>Time when the command must finish</summary>
	public DateTime Deadline { get { return deadlineTime; } set { deadlineTime = value; } }
	/// <summary>Checks if the structure contains any valid data</summary>
	public bool IsValid { get { return WaitHandle != null || Deadline != default(DateTime); } }

	/// <summary>Waits for the specified handle to be signalled, but until the deadline time (and/or custom cancellation handle)</summary>
	public WaitResult Wait(WaitHandle handle, int timeout)
	{
		// The deadline can only shorten the caller's timeout. With 1200 ms left, a 5000 ms timeout
		// and Infinite both become 1200 ms.
		if (Deadline != default(DateTime)) //Deadline is specified, trim the timeout as necessary
		{
			DateTime now = DateTime.Now;
			// A passed deadline gives timeout 0, so the handle is polled once instead of blocking.
			if (Deadline < now)
				timeout = 0; //Immediate timeout
			else if (timeout == System.Threading.Timeout.Infinite) timeout = (int)(Deadline - now).TotalMilliseconds;
			else timeout = (int)Math.Min(timeout, (Deadline - now).TotalMilliseconds);
		}

		// Without a cancellation event, a timeout here returns NotSignaled, even when the deadline
		// caused it.
		if (WaitHandle == null)
		{
			if (!handle.WaitOne(timeout))
				return WaitResult.NotSignaled;
		}
		else
		{
			// The handle goes first because WaitAny returns the lowest signalled index. When both
			// are signalled, the result is Signaled rather than Cancelled.
			int index = WaitHandle.WaitAny(new WaitHandle[] { handle, WaitHandle }, timeout);
			if (index == 0) return WaitResult.Signaled;
			else if (index == 1) return WaitResult.Cancelled;
			else if (Deadline != default(DateTime) && DateTime.Now > Deadline) return WaitResult.Expired;
			else return WaitResult.NotSignaled; //WaitHandle.WaitTimeout
		}

		return WaitResult.Signaled; //Eventually the command completed successfully
	}

	/// <summary>Checks the deadline and abandonment flag, aborting the progress</summary>
	public void ThrowIfCancellationRequested()
	{
		// Cancellation is checked before the deadline, so OperationCanceledException wins when
		// both apply.
		if (WaitHandle != null && WaitHandle.WaitOne(0)) throw new OperationCanceledException();
		if (Deadline != default(DateTime) && DateTime.Now > Deadline) throw new TimeoutException("The command timed out");
	}

	/// <summary>
	/// A null event prints nothing after "Event = ".
	/// </summary>
	public override string ToString()
	{
		StringBuilder builder = new StringBuilder();
		builder.Append("PortableCommandCancellation");
		builder.Append(" { ");
		if (PrintMembers(builder)) builder.Append(' ');
		builder.Append('}'); return builder.ToString();
	}
	private bool PrintMembers(StringBuilder builder)
	{
		builder.Append("Event");
		builder.Append(" = ");
		builder.Append(WaitHandle);
		builder.Append(", ");
		builder.Append("Deadline");
		builder.Append(" = ");
		builder.Append(Deadline.ToString());
		builder.Append(", ");
		builder.Append("IsValid");
		builder.Append(" = ");
		builder.Append(IsValid.ToString());
		return true;
	}
	public static bool operator !=(IRequestContext left, IRequestContext right) { return !(left == right); }
	public static bool operator ==(IRequestContext left, IRequestContext right) { return left.Equals(right); }
	public override int GetHashCode()
	{
		// A null handle hashes to 0, so a context with only a deadline still hashes consistently.
		return System.Collections.Generic.EqualityComparer<WaitHandle>.Default.GetHashCode(eventHandle) * -1521134295 + System.Collections.Generic.EqualityComparer<DateTime>.Default.GetHashCode(deadlineTime);
	}
	public override bool Equals(object obj) { return obj is IRequestContext && Equals((IRequestContext)obj); }
	/// <summary>
	/// Two contexts are equal only when both the handle and the deadline match under their default
	/// comparers.
	/// </summary>
	public bool Equals(IRequestContext other)
	{
		return System.Collections.Generic.EqualityComparer<WaitHandle>.Default.Equals(eventHandle, other.eventHandle) && System.Collections.Generic.EqualityComparer<DateTime>.Default.Equals(deadlineTime, other.deadlineTime);
	}
	/// <summary>
	/// Outputs the handle first, then the deadline.
	/// </summary>
	public void Deconstruct(out WaitHandle deadlineCancellationEvent, out DateTime deadlineDateTime) { deadlineCancellationEvent = WaitHandle; deadlineDateTime = Deadline; }

	/// <summary>Result of a wait with deadline and cancellation handle</summary>
	public enum WaitResult
	{
		/// <summary>The wait completed successfully</summary>
		Signaled = 0,
		/// <summary>The wait got terminated because the cancellation event is signalled</summary>
		Cancelled = 1,
		/// <summary>The handle was not signalled within the timeout</summary>
		NotSignaled = 2,
		/// <summary>The wait timed out because the deadline expired</summary>
		Expired = 3,
	};
}
