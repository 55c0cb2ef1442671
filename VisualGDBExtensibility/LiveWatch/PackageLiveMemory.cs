namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// The target memory that a package's live watch reads.
	/// </summary>
	public interface LiveMemoryDataProvider
	{
	}

	/// <summary>
	/// Evaluates a package's own expressions against live memory.
	/// </summary>
	public interface ILiveMemoryEvaluator
	{
	}

	public partial class LiveMemoryManager : LiveMemoryDataProvider
	{
		public readonly ILiveMemoryEvaluator Evaluator;
		public readonly bool InVariableView;

		/// <summary>
		/// The live memory of a package's session, with the package's evaluator.
		/// </summary>
		public LiveMemoryManager(GdbProcess process, ILiveMemoryEvaluator evaluator, bool inVariableView, bool readWhileRunning) : this(process)
		{
			Evaluator = evaluator;
			InVariableView = inVariableView;
		}
	}

	public partial struct ExpressionValue2
	{
		public ulong WatchID;
		public bool IsSigned;

		/// <summary>
		/// A watch whose values come as text (from a trace, say) rather than from memory.
		/// </summary>
		public static ExpressionValue2 CreatePlainTextExpressionMetadata(string name, ulong watchId, int bits, bool isSigned) => new ExpressionValue2 { Expression = name, WatchID = watchId, BitCount = bits, IsSigned = isSigned };
	}
}
