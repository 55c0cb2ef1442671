/*
 * Describes batches of watch evaluations together with an optional step limiter that counts down.
 * A limiter produces its successor through Next. A batch either carries no requests or carries an
 * array of watch requests.
 */
using MeldeTia.Tools;
using ZalmeZa.Debugging;

public abstract class StepLimiter
{
	public abstract bool IsEnabled { get; }
	public abstract bool IsLimited { get; }
	public abstract StepLimiter Next(string name);

	public class CountedLimiter : StepLimiter
	{
		/// <summary>
		/// The count is immutable; each Next returns a new limiter one lower. For example, 2 gives
		/// 1 and then 0, and a limiter at 0 or below returns null.
		/// </summary>
		private readonly int _Remaining;

		public CountedLimiter(int remaining)
		{
			_Remaining = remaining;
		}

		public override bool IsEnabled
		{
			// IsEnabled and IsLimited are both true only while the count is above zero.
			get { return _Remaining > 0; }
		}

		public override bool IsLimited
		{
			get { return _Remaining > 0; }
		}

		public override StepLimiter Next(string name)
		{
			if (_Remaining <= 0)
				return null;
			return new CountedLimiter(_Remaining - 1);
		}
	}
}

public abstract class WatchBatch
{
	public StepLimiter Limiter;

	public class EmptyWatchBatch : WatchBatch
	{
	}

	public class WatchRequestBatch : WatchBatch
	{
		public readonly WatchExpressionRequest[] Requests;

		public WatchRequestBatch(WatchExpressionRequest[] requests)
		{
			Requests = requests;
		}

		public WatchRequestBatch(string[] expressions)
		{
			// The strings become requests with no preprocessed form. A null array leaves Requests
			// null.
			Requests = expressions != null ? DataExtensions.ArraySelect(expressions, e => new WatchExpressionRequest(e)) : null;
		}
	}
}
