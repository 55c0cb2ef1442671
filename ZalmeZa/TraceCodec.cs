/*
 * Turns live debugger state into plain report structs and moves those structs to and from a binary
 * stream. BuildValueNode walks an IDebugNode tree into a ValueNode tree, and BuildThreadsReport
 * collects a panel's thread collections and their frames into a ThreadsReport. Each nested struct
 * has a Write method and a matching Read method that must consume the same fields in the same
 * order. Optional sections are announced by flag bits written ahead of them, and the reader tests
 * those bits before touching the section.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MeldeTia.Tools;
using ZalmeZa.Debugging;
using ZalmeZa.Documents;

public static class TraceCodec
{
	/// <summary>
	/// Maps only three bits: Memory to Scalar, Custom to Formatted and Timing to Expandable; every
	/// other bit is dropped, so Memory|Call becomes Scalar and maps back through ToValueFlags as
	/// just Memory.
	/// </summary>
	static NodeFlags ToNodeFlags(TraceEventFlags flags)
	{
		var ret = NodeFlags.None;
		if ((flags & TraceEventFlags.Memory) != 0) ret |= NodeFlags.Scalar;
		if ((flags & TraceEventFlags.Custom) != 0) ret |= NodeFlags.Formatted;
		if ((flags & TraceEventFlags.Timing) != 0) ret |= NodeFlags.Expandable;
		return ret;
	}

	public static TraceEventFlags ToValueFlags(NodeFlags flags)
	{
		var ret = TraceEventFlags.None;
		if ((flags & NodeFlags.Scalar) != 0) ret |= TraceEventFlags.Memory;
		if ((flags & NodeFlags.Formatted) != 0) ret |= TraceEventFlags.Custom;
		if ((flags & NodeFlags.Expandable) != 0) ret |= TraceEventFlags.Timing;
		return ret;
	}

	/// <summary>
	/// Returns default, whose Name is null, when no name can be found, when the node has no value,
	/// or when the value carries Return or Thread; the recursive caller relies on that null Name to
	/// skip such children.
	/// </summary>
	public static ValueNode BuildValueNode(IDebugNode field, string name, PortableValueFormattingOptions options, IDiffer differ, int maxStructDepth = 5, IDebugNode parent = null)
	{
		if (name == null)
			name = field?.Name;

		var txr = field.Value;
		if (name == null || txr == null)
			return default(ValueNode);

		if ((txr.Flags & (TraceEventFlags.Return | TraceEventFlags.Thread)) != 0)
			return default(ValueNode);

		string dsc = null;
		ScalarValue res = null;
		// A scalar value supplies its description through the out parameter, and that description
		// becomes Text.
		if (txr is IScalarValue scv)
			res = scv.GetScalarValue(out dsc);
		// When no scalar is produced, the formatted text overwrites whatever description was set.
		if (res == null)
			dsc = txr?.Format(options);

		ValueNode[] sub = null;
		var vec = field.Children;
		// The differ derives the Address from the node and its parent; without a differ the
		// Address stays default.
		var str = differ == null ? default(ExpressionSnapshotID) : differ.Diff(field, parent);

		// Depth decreases by one per level, so with the default of 5 the root expands, children
		// built at 4 expand, and so on, until children built at 0 do not expand: five levels below
		// the root. Children are only gathered when the value has the Call flag.
		if (maxStructDepth > 0)
			if ((txr?.Flags & TraceEventFlags.Call) != 0 && vec != null)
			{
				var all = new List<ValueNode>();
				foreach (var f in vec.Items ?? new IDebugNode[0])
				{
					var v = BuildValueNode(f, null, options, differ, maxStructDepth - 1, field);
					if (v.Name != null)
						all.Add(v);
				}

				// When every child was skipped, Children stays null rather than becoming an empty
				// array.
				if (all.Count > 0)
					sub = all.ToArray();
			}

		return new ValueNode()
		{
			Name = name,
			Address = str,
			Text = dsc,
			Value = res,
			Flags = ToNodeFlags(txr.Flags),
			Children = sub
		};
	}

	/// <summary>
	/// Falls back to the active frame as a single thread when the toolbar has no collections.
	/// threadIndices, if given, receives each collection's position in Threads. ActiveThreadIndex
	/// stays -1 when the active collection is not among them.
	/// </summary>
	public static ThreadsReport BuildThreadsReport(IDebugPanel panel, Func<DocumentPath, string, int> getFileId, Dictionary<IObservableCollection, int> threadIndices = null)
	{
		var threads = new List<ThreadInfo>();
		int activeThreadIndex = -1;
		IObservableCollection[] all = panel.Toolbar?.Collections;
		IObservableCollection active = panel.Frame;
		if (DataExtensions.IsNullOrEmpty(all) && active != null)
			all = new IObservableCollection[] { active };

		if (all != null)
		{
			for (int i = 0; i < all.Length; i++)
			{
				var thread = all[i];
				if (threadIndices != null)
					threadIndices[thread] = i;
				// Casting to object makes this a reference comparison, so any overloaded equality
				// on the collection type is not used.
				if ((object)thread == (object)active)
					activeThreadIndex = i;

				var frames = new List<FrameInfo>();
				foreach (IDebugState state in thread.Items ?? new IDebugState[0])
				{
					DebuggerSourceLocation loc = state.Kind.Registers?.DebuggerLocation ?? default(DebuggerSourceLocation);
					frames.Add(new FrameInfo()
					{
						ModuleName = state.Kind.Description,
						FileId = getFileId(loc.File, state.Kind.Name),
						Line = loc.OneBasedLine - 1,
						FunctionName = state.Kind.Name,
						Location = state.Location
					});
				}

				var info = default(ThreadInfo);
				info.ThreadName = thread.Selection.Id;
				info.DisplayName = thread.Selection.Name;
				info.Frames = frames.ToArray();
				threads.Add(info);
			}
		}

		return new ThreadsReport()
		{
			Threads = threads.ToArray(),
			ActiveThreadIndex = activeThreadIndex,
			Summary = panel.Icon?.Summary
		};
	}

	public struct FrameInfo
	{
		public string ModuleName;
		public int FileId;
		public int Line;
		public string FunctionName;
		public ExpressionGroupCollection Location;

		/// <summary>
		/// Reads in WriteFrame's order: the flags byte, module name, file id, line and function
		/// name, then the location only when bit 1 (HasLocation) is set.
		/// </summary>
		public static FrameInfo ReadFrame(ref ByteReader pp, SnapshotFlags snapshotFlags)
		{
			byte flags = pp.ReadByte();
			var ret = new FrameInfo()
			{
				ModuleName = pp.ReadVarString(null),
				FileId = pp.ReadInt32(),
				Line = pp.ReadInt32(),
				FunctionName = pp.ReadVarString(null).NullIfEmpty()
			};

			if ((flags & 1) != 0)
				ret.Location = ExpressionGroupCollection.Read(ref pp);
			return ret;
		}

		public void WriteFrame(PrimitiveWriter cc, SnapshotFlags snapshotFlags)
		{
			FrameFlags flags = FrameFlags.None;
			if (Location != null)
				flags |= FrameFlags.HasLocation;

			cc.WriteByte((byte)flags);
			cc.WriteVarString(ModuleName);
			cc.WriteInt32(FileId);
			cc.WriteInt32(Line);
			cc.WriteVarString(FunctionName);
			if ((flags & FrameFlags.HasLocation) != 0)
				Location.Write(cc);
		}

		public override string ToString()
		{
			return $"{ModuleName}, {FileId}:{Line} [{FunctionName}]";
		}
	}

	public struct ThreadInfo
	{
		public string ThreadName;
		public string DisplayName;
		public FrameInfo[] Frames;

		/// <summary>
		/// Layout: two length-prefixed strings, an int count, then that many frames; a count of
		/// zero or below yields an empty array.
		/// </summary>
		public static ThreadInfo ReadThread(ref ByteReader pp, SnapshotFlags flags)
		{
			var ret = default(ThreadInfo);
			ret.ThreadName = pp.ReadLengthPrefixedString(null);
			ret.DisplayName = pp.ReadLengthPrefixedString(null);

			int cnt = pp.ReadInt32();
			var frames = new List<FrameInfo>();
			for (int i = 0; i < cnt; i++)
				frames.Add(FrameInfo.ReadFrame(ref pp, flags));
			ret.Frames = frames.ToArray();

			return ret;
		}

		public void WriteThread(PrimitiveWriter cc, SnapshotFlags flags)
		{
			cc.WriteLengthPrefixedString(ThreadName);
			cc.WriteLengthPrefixedString(DisplayName);

			// Null Frames is written as count 0 and reads back as an empty array, not null.
			cc.WriteInt32(Frames?.Length ?? 0);
			foreach (var v in Frames ?? new FrameInfo[0])
				v.WriteFrame(cc, flags);
		}

		public override string ToString()
		{
			return $"{DisplayName} (#{Frames?.Length ?? 0} frames)";
		}
	}

	public struct ThreadsReport
	{
		public ThreadInfo[] Threads;
		public int ActiveThreadIndex;
		public string Summary;
		public TimeSpan Timestamp;

		public bool HasThreads => !DataExtensions.IsNullOrEmpty(Threads);

		/// <summary>
		/// Builds a one-thread, one-frame report for a tracepoint; ActiveThreadIndex 0 points at
		/// that single thread, and loc.Line is stored without any base conversion.
		/// </summary>
		public ThreadsReport(SourceLocation3 loc, int fileId, string functionName)
		{
			ActiveThreadIndex = 0;
			Summary = null;
			Timestamp = default(TimeSpan);
			Threads = new ThreadInfo[]
			{
				new ThreadInfo()
				{
					DisplayName = "Tracepoint",
					Frames = new FrameInfo[]
					{
						new FrameInfo()
						{
							ModuleName = "Tracepoint",
							FileId = fileId,
							Line = loc.Line,
							FunctionName = functionName
						}
					}
				}
			};
		}

		/// <summary>
		/// Layout: int flags, int thread count, the threads, int active index, then, only if
		/// flagged and in this order, the snapshots, the timestamp as int64 ticks, and the summary.
		/// </summary>
		public static ThreadsReport ReadThreadsReport(ref ByteReader pp,
			out ExpressionSnapshot[] expressions)
		{
			var flags = (SnapshotFlags) pp.ReadInt32();
			var ret = default(ThreadsReport);
			int tc = pp.ReadInt32();
			var threads = new List<ThreadInfo>();
			for (int i = 0; i < tc; i++)
				threads.Add(ThreadInfo.ReadThread(ref pp, flags));
			ret.Threads = threads.ToArray();
			ret.ActiveThreadIndex = pp.ReadInt32();

			if ((flags & SnapshotFlags.HasSnapshots) != 0)
				expressions = ExpressionSnapshot.ReadSnapshots(ref pp);
			else
				expressions = null;

			if ((flags & SnapshotFlags.HasTimestamp) != 0)
				ret.Timestamp = TimeSpan.FromTicks(pp.ReadInt64());

			if ((flags & SnapshotFlags.HasSummary) != 0)
				ret.Summary = pp.ReadVarString(null);

			return ret;
		}

		/// <summary>
		/// Flags come from the contents, so empty expressions, zero ticks or an empty summary are
		/// left out; an empty Summary therefore reads back as null and a zero Timestamp as zero.
		/// </summary>
		public void WriteThreadsReport(PrimitiveWriter cc, ExpressionSnapshot[] expressions)
		{
			SnapshotFlags flags = SnapshotFlags.None;
			if (!expressions.IsNullOrEmpty())
				flags |= SnapshotFlags.HasSnapshots;
			if (Timestamp.Ticks != 0)
				flags |= SnapshotFlags.HasTimestamp;
			if (!string.IsNullOrEmpty(Summary))
				flags |= SnapshotFlags.HasSummary;
			cc.WriteInt32((int) flags);

			cc.WriteInt32(Threads?.Length ?? 0);
			foreach (var v in Threads ?? new ThreadInfo[0])
				v.WriteThread(cc, flags);
			cc.WriteInt32(ActiveThreadIndex);
			if ((flags & SnapshotFlags.HasSnapshots) != 0)
				ExpressionSnapshot.WriteSnapshots(cc, expressions);
			if ((flags & SnapshotFlags.HasTimestamp) != 0)
				cc.WriteInt64(Timestamp.Ticks);
			if ((flags & SnapshotFlags.HasSummary) != 0)
				cc.WriteVarString(Summary);
		}

		public override string ToString()
		{
			return $"{Threads?.Length ?? 0} threads (active=#{ActiveThreadIndex})";
		}
	}

	public struct ValueNode
	{
		public string Name, Text;
		public ScalarValue Value;
		public NodeFlags Flags;
		public ValueNode[] Children;
		public ExpressionSnapshotID Address;

		/// <summary>
		/// Text is appended straight after the formatted value with no separator; without a Value,
		/// Text alone is returned, or an empty string.
		/// </summary>
		public string FormatText(PortableValueFormattingOptions options)
		{
			if (Value != null)
			{
				var formatted = Value.FormatValue(options);
				if (!string.IsNullOrEmpty(Text))
					return formatted + Text;
				return formatted;
			}

			return Text ?? string.Empty;
		}

		/// <summary>
		/// The stream holds nodes in preorder, each header followed by its children. Three parallel
		/// stacks hold the pending parents, their collected children and how many children each
		/// still expects. Example: a root with two leaves A and B. The root is pushed with 2 left.
		/// A is added, leaving 1, and the loop breaks. B is added, leaving 0, so the root gets [A,
		/// B] and is popped. The stack is now empty, so the root is returned.
		/// </summary>
		public static ValueNode ReadValueNode(ref ByteReader pp)
		{
			var nodes = new List<ValueNode>();
			var kids = new List<List<ValueNode>>();
			var left = new List<int>();
			ValueNode node = ReadNodeHeader(ref pp, out int count);
			while (true)
			{
				// A positive count means the node must wait for its children; zero or below means
				// it is already complete.
				if (count > 0)
				{
					nodes.Add(node);
					kids.Add(new List<ValueNode>());
					left.Add(count);
				}
				else
				{
					// Attaches the completed node to its parent; when that parent's count reaches
					// zero, the parent becomes the completed node and the climb continues upward.
					while (true)
					{
						int top = nodes.Count - 1;
						if (top < 0)
							return node;
						kids[top].Add(node);
						left[top]--;
						if (left[top] > 0)
							break;
						node = nodes[top];
						node.Children = kids[top].ToArray();
						nodes.RemoveAt(top);
						kids.RemoveAt(top);
						left.RemoveAt(top);
					}
				}

				node = ReadNodeHeader(ref pp, out count);
			}
		}

		/// <summary>
		/// Field order: name, flags, optional scalar, optional varint address, text, and child
		/// count.
		/// </summary>
		private static ValueNode ReadNodeHeader(ref ByteReader pp, out int children)
		{
			ValueNode ret = default(ValueNode);
			ret.Name = pp.ReadLengthPrefixedString(null);
			ret.Flags = (NodeFlags) pp.ReadInt32();

			if ((ret.Flags & NodeFlags.HasValue) != 0)
				ret.Value = ScalarValue.ReadScalar(ref pp);

			if ((ret.Flags & NodeFlags.HasAddress) != 0)
				ret.Address = new ExpressionSnapshotID((int) pp.ReadVarint(true));
			else
				ret.Address = default(ExpressionSnapshotID);

			ret.Text = pp.ReadLengthPrefixedString(null);

			children = pp.ReadInt32();

			return ret;
		}

		/// <summary>
		/// HasValue and HasAddress are recomputed from the fields themselves, so stale bits in
		/// Flags cannot make the reader expect data that was never written. Children follow their
		/// count recursively, producing the preorder that ReadValueNode expects.
		/// </summary>
		public void WriteValueNode(PrimitiveWriter cc)
		{
			var flags = Flags;
			if (Value != null)
				flags |= NodeFlags.HasValue;
			else
				flags &= ~NodeFlags.HasValue;

			if (Address.IdPlusOne > 0)
				flags |= NodeFlags.HasAddress;
			else
				flags &= ~NodeFlags.HasAddress;

			cc.WriteLengthPrefixedString(Name);
			cc.WriteInt32((int) flags);

			if ((flags & NodeFlags.HasValue) != 0)
				Value.WriteTo(cc);

			if ((flags & NodeFlags.HasAddress) != 0)
				cc.WriteVarint(Address.IdPlusOne, true);

			cc.WriteLengthPrefixedString(Text);
			cc.WriteInt32(Children?.Length ?? 0);
			if (Children != null)
				foreach (var ch in Children)
					ch.WriteValueNode(cc);
		}

		public override string ToString()
		{
			string value = Value != null ? Value.ToString() : Text;

			string postfix = (Children?.Length ?? 0) > 0 ? $" (+{Children.Length} children)" : "";

			return $"{Name}={value}{postfix}";
		}
	}

	public record struct ExpressionRecordRequest(IDebugNode Expression, int ThreadIndex, int FrameIndex)
	{
		/// <summary>
		/// Prints the members inside braces behind a fixed label in place of the type name.
		/// </summary>
		public override string ToString()
		{
			var builder = new StringBuilder();
			builder.Append("TopLevelExpressionRecordRequest");
			builder.Append(" { ");
			if (PrintMembers(builder))
				builder.Append(' ');
			builder.Append('}');
			return builder.ToString();
		}
	}

	public record struct ExpressionSnapshot(ValueNode ExpressionRoot, int ThreadIndex, int FrameIndex)
	{
		public static void WriteSnapshots(PrimitiveWriter cc, ExpressionSnapshot[] snapshots)
		{
			// Null is written as count 0. ReadSnapshots returns null for any count of zero or
			// below, so an empty array reads back as null.
			cc.WriteInt32(snapshots != null ? snapshots.Length : 0);
			if (snapshots != null)
			{
				foreach (var snapshot in snapshots)
				{
					snapshot.ExpressionRoot.WriteValueNode(cc);
					cc.WriteInt32(snapshot.ThreadIndex);
					cc.WriteInt32(snapshot.FrameIndex);
				}
			}
		}

		public static ExpressionSnapshot[] ReadSnapshots(ref ByteReader pp)
		{
			int count = pp.ReadInt32();
			if (count <= 0)
				return null;

			var result = new List<ExpressionSnapshot>();
			for (int i = 0; i < count; i++)
			{
				var root = ValueNode.ReadValueNode(ref pp);
				int threadIndex = pp.ReadInt32();
				int frameIndex = pp.ReadInt32();
				result.Add(new ExpressionSnapshot(root, threadIndex, frameIndex));
			}

			return result.ToArray();
		}

		public override string ToString()
		{
			var builder = new StringBuilder();
			builder.Append("TopLevelExpressionSnapshot");
			builder.Append(" { ");
			if (PrintMembers(builder))
				builder.Append(' ');
			builder.Append('}');
			return builder.ToString();
		}
	}

	[Flags]
	public enum FrameFlags : byte
	{
		None = 0,
		HasLocation = 1
	}

	[Flags]
	public enum NodeFlags : int
	{
		None = 0,
		Scalar = 1,
		Formatted = 2,
		Expandable = 4,
		HasValue = 8,
		HasAddress = 0x10
	}

	[Flags]
	public enum SnapshotFlags : int
	{
		None = 0,
		HasSnapshots = 1,
		HasTimestamp = 2,
		HasSummary = 4
	}
}
