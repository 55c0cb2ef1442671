/*
 * Holds plain data for breakpoints and searches: a breakpoint's disabled flag, condition,
 * pass-count filter and optional recording job, plus small records for thread info, names and
 * search terms. RecordingJob decides, per thread kind and frame depth, what gets recorded and maps
 * its flags onto a Permissions value. SearchProgress accumulates counters as expression nodes are
 * visited and turns them into a status message.
 */
using System;
using System.Xml.Serialization;
using ZalmeZa.Debugging;

namespace ZalmeZa.Debugging
{
	public struct BasicBreakpointConfiguration
	{
		public bool IsDisabled;
		public BreakpointCondition Condition;
		public TriggerCountFilter PassCount;
		public RecordingJob Recording;

		public BasicBreakpointConfiguration(bool isDisabled, BreakpointCondition condition, TriggerCountFilter passCount)
		{
			// The constructor takes no recording job, so Recording starts null and callers assign
			// one afterwards.
			Recording = null;
			IsDisabled = isDisabled;
			Condition = condition;
			PassCount = passCount;
		}

		/// <summary>
		/// As a record struct, it gets value equality over both fields.
		/// </summary>
		public record struct BreakpointCondition : IEquatable<BreakpointCondition>
		{
			string _Condition;
			bool _OnlyWhenChanged;
			
			public BreakpointCondition(string condition, bool onlyWhenChanged)
			{
				_Condition = condition;
				_OnlyWhenChanged = onlyWhenChanged;
			}

			public string Condition { get => _Condition; set => _Condition = value; }
			public bool OnlyWhenChanged { get => _OnlyWhenChanged; set => _OnlyWhenChanged = value; }

			public void Deconstruct(out string condition, out bool onlyWhenChanged)
			{
				condition = Condition;
				onlyWhenChanged = OnlyWhenChanged;
			}
		}

		public record struct TriggerCountFilter : IEquatable<TriggerCountFilter>
		{
			BreakpointPassCountModeType _Mode;
			int _Count;

			public TriggerCountFilter(BreakpointPassCountModeType mode, int count)
			{
				_Mode = mode;
				_Count = count;
			}

			public BreakpointPassCountModeType Mode { get => _Mode; set => _Mode = value; }
			public int Count { get => _Count; set => _Count = value; }

			public void Deconstruct(out BreakpointPassCountModeType mode, out int count)
			{
				mode = Mode;
				count = Count;
			}
		}

		public class RecordingJob
		{
			public bool RecordLocals;
			public bool RecordMainThreadFrames;
			public bool RecordAllThreads;
			public bool RecordOtherThreadFrames;
			public bool RecordUpwardLocals;
			public bool RecordAllThreadLocals;
			public bool RecordCPURegisters;
			public bool RecordSuggestedWatches;
			public string RecordedExpressionSheet;

			public bool IsEnabled;
			public int DataRecordingDepth;
			/// <summary>
			/// This is the only flag that defaults to true; every other bool starts false.
			/// </summary>
			public bool ResumeAfterRecording = true;
			public WatchExpressionRequest[] AdditionalExpressions;

			/// <summary>
			/// Depth 0 is the top frame and is recorded on any thread. For example, depth 2 on the
			/// main thread is recorded only if RecordMainThreadFrames is set.
			/// </summary>
			public bool ShouldRecordFrame(bool isMainThread, int depth)
			{
				bool isTopFrame = (depth == 0);
				if (isMainThread)
					return isTopFrame || RecordMainThreadFrames;
				else
					return isTopFrame || RecordOtherThreadFrames;
			}

			/// <summary>
			/// On the main thread, the top frame uses RecordLocals and deeper frames use
			/// RecordUpwardLocals. Other threads use RecordAllThreadLocals at every depth,
			/// including 0.
			/// </summary>
			public bool ShouldRecordLocals(bool isMainThread, int depth)
			{
				bool isTopFrame = (depth == 0);
				if (isMainThread)
					return isTopFrame ? RecordLocals : RecordUpwardLocals;
				else
					return RecordAllThreadLocals;
			}
			/// <summary>
			/// Each flag group adds one bit. For example, RecordAllThreads plus RecordCPURegisters
			/// gives Move | Admin, and no flags give None.
			/// </summary>
			public Permissions ComputeRequestedContextDetails()
			{
				Permissions setDetails = Permissions.None;
				if (RecordAllThreads)
					setDetails |= Permissions.Move;
				if (RecordMainThreadFrames || RecordOtherThreadFrames || RecordUpwardLocals || RecordAllThreadLocals)
					setDetails |= Permissions.Share;
				if (RecordCPURegisters)
					setDetails |= Permissions.Admin;
				return setDetails;
			}


			/// <summary>
			/// MemberwiseClone copies only references, so the expression array is cloned separately
			/// and the new job can replace its entries without touching the source. The array
			/// elements themselves are still shared. startsRecording can only turn IsEnabled on; it
			/// never clears it.
			/// </summary>
			public RecordingJob Clone(bool startsRecording)
			{
				var ret = (RecordingJob)MemberwiseClone();
				if (AdditionalExpressions != null)
					ret.AdditionalExpressions = (WatchExpressionRequest[])AdditionalExpressions.Clone();
				if (startsRecording)
					ret.IsEnabled = true;
				return ret;
			}
		}
	}
}

public record struct PresentableThreadInfo : IEquatable<PresentableThreadInfo>
{
	public PresentableThreadInfo(string id, string name)
	{
		Id = id;
		Name = name;
	}
	public string Id { get; set; }
	public string Name { get; set; }

	public void Deconstruct(out string id, out string name)
	{
		id = Id;
		name = Name;
	}
}

public class NameHolder
{
	public NameHolder(string text)
	{ Text = text; }
	public string Text;
}

public class SearchTerm
{
	public readonly string Name;
	public object Tag;
	public readonly int Priority;

	public SearchProgress Progress { get; set; }

	public SearchTerm(string name, int priority)
	{
		Name = name;
		Priority = priority;
	}

	public override string ToString()
	{
		return Name;
	}

	/// <summary>
	/// Performs a case-insensitive ordinal substring test. For example, Name "foo" matches
	/// "MyFooBar", and null input never matches.
	/// </summary>
	public bool Matches(string str)
	{
		if (str == null)
			return false;
		return str.IndexOf(Name, StringComparison.OrdinalIgnoreCase) >= 0;
	}

	public class SearchProgress
	{
		public int MaxDepth;
		public int MatchCount;
		public int ExactMatchCount;

		/// <summary>
		/// MaxDepth keeps the deepest depth seen so far. A node adds to at most one counter:
		/// MatchCount if it is expandable but unmatched, ExactMatchCount if it is matched.
		/// </summary>
		public void RecordNode(DebugExpressionNode node, bool expandable, bool matched)
		{
			if (node.Depth > MaxDepth)
				MaxDepth = node.Depth;

			if (expandable && !matched)
				MatchCount++;
			if (matched)
				ExactMatchCount++;
		}

		/// <summary>
		/// Returns null until some expandable, unmatched node has been recorded, even if exact
		/// matches already exist.
		/// </summary>
		internal StatusMessage BuildStatus()
		{
			if (MatchCount > 0)
			{
				if (ExactMatchCount > 0)
					return new StatusMessage(string.Format("{0} match. Searching nodes at depth {1}...", StringHelpers.PluralizeCount(ExactMatchCount, "item", StringHelpers.CountFormatOptions.None), MaxDepth), -1.0);
				else
					return new StatusMessage(string.Format("Searching nodes at depth {0}...", MaxDepth), -1.0);
			}
			return null;
		}
	}
}
