/*
 * Decodes a recorded tracepoint into a debug event whose watch values come from stored expression
 * snapshots, not from live evaluation. ResolveTracepoint reads the threads report and its
 * snapshots and wraps the snapshots in an ExpressionScopeLookup. On the first Locate, the lookup
 * groups snapshots by thread and frame. Each group answers watch and locals requests by turning
 * stored value trees into debug nodes, with file name and type taken from the resolver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Debugging;
using ZalmeZa.FileFormats.TraceFiles;
using ZalmeZa.Tools;
using Dravidor;
using MeldeTia.Tools;

public class WatchExpressionFactory : IStyleApplier, ITracepointResolver
{
	/// <summary>
	/// Writes the single byte 2 and uses nothing from lookup.
	/// </summary>
	public void ApplyStyle(PrimitiveWriter writer, IStringTableWriter lookup)
	{
		writer.WriteByte(2);
	}

	public DebugEventWithVariables ResolveTracepoint(IStoredPhysicalTracepoint tracepoint, ref ByteReader reader, IBindingResolver resolver)
	{
		TraceCodec.ExpressionSnapshot[] array;
		return new DebugEventWithVariables(TraceCodec.ThreadsReport.ReadThreadsReport(ref reader, out array), new WatchExpressionFactory.ExpressionScopeLookup(array, resolver));
	}

	private class ExpressionScopeLookup : IDocumentLocator
	{
		public ExpressionScopeLookup(TraceCodec.ExpressionSnapshot[] snapshots, IBindingResolver resolver)
		{
			this.snapshots = snapshots;
			this.resolver = resolver;
		}

		/// <summary>
		/// Snapshots are tried in order and the first match wins. FindPath collects names from the
		/// match up to the root, so the list is reversed. For example, root obj, child field and
		/// match x give [obj, field, x], which becomes Name obj and Frames [field, x].
		/// </summary>
		public ThreadFrameLabel? FindKey(ExpressionSnapshotID id)
		{
			TraceCodec.ExpressionSnapshot[] array = this.snapshots;
			for (int i = 0; i < ((array != null) ? array.Length : 0); i++)
			{
				TraceCodec.ExpressionSnapshot snapshot = array[i];
				List<string> list = new List<string>();
				if (this.FindPath(snapshot.ExpressionRoot, id, list))
				{
					list.Reverse();
					return new ThreadFrameLabel
					{
						Name = list[0],
						Location = new ThreadAndFrame(snapshot.ThreadIndex, snapshot.FrameIndex),
						Frames = list.Skip(1).ToArray<string>()
					};
				}
			}
			return default(ThreadFrameLabel?);
		}

		/// <summary>
		/// Searches depth-first, adding a name only on the way back from a match, so a failed
		/// branch leaves the path untouched.
		/// </summary>
		private bool FindPath(TraceCodec.ValueNode node, ExpressionSnapshotID id, List<string> path)
		{
			if (node.Address == id)
			{
				path.Add(node.Name);
				return true;
			}
			TraceCodec.ValueNode[] array = node.Children;
			for (int i = 0; i < ((array != null) ? array.Length : 0); i++)
			{
				if (this.FindPath(array[i], id, path))
				{
					path.Add(node.Name);
					return true;
				}
			}
			return false;
		}

		private Dictionary<ThreadAndFrame, WatchExpressionFactory.ExpressionScopeLookup.ScopeExpressionSet> BuildScopes()
		{
			Dictionary<ThreadAndFrame, WatchExpressionFactory.ExpressionScopeLookup.ScopeExpressionSet> dictionary = new Dictionary<ThreadAndFrame, WatchExpressionFactory.ExpressionScopeLookup.ScopeExpressionSet>();
			if (this.snapshots == null)
			{
				return dictionary;
			}
			foreach (TraceCodec.ExpressionSnapshot snapshot in this.snapshots)
			{
				// Snapshots sharing a thread and frame land in one set, in their original order.
				ThreadAndFrame key = new ThreadAndFrame(snapshot.ThreadIndex, snapshot.FrameIndex);
				WatchExpressionFactory.ExpressionScopeLookup.ScopeExpressionSet scope;
				if (!dictionary.TryGetValue(key, out scope))
				{
					dictionary[key] = (scope = new WatchExpressionFactory.ExpressionScopeLookup.ScopeExpressionSet(new List<TraceCodec.ExpressionSnapshot>(), this.resolver));
				}
				scope.Add(snapshot);
			}
			return dictionary;
		}

		public IEvaluator Locate(int threadIndex, int frameIndex)
		{
			// Built once on the first call and reused afterwards; an unknown thread and frame
			// gives null.
			if (this.scopes == null)
			{
				this.scopes = this.BuildScopes();
			}
			ThreadAndFrame key = new ThreadAndFrame(threadIndex, frameIndex);
			WatchExpressionFactory.ExpressionScopeLookup.ScopeExpressionSet result;
			this.scopes.TryGetValue(key, out result);
			return result;
		}

		private readonly TraceCodec.ExpressionSnapshot[] snapshots;

		private readonly IBindingResolver resolver;

		private Dictionary<ThreadAndFrame, WatchExpressionFactory.ExpressionScopeLookup.ScopeExpressionSet> scopes;

		private class ScopeExpressionSet : IEvaluator
		{
			public ScopeExpressionSet(List<TraceCodec.ExpressionSnapshot> snapshots, IBindingResolver resolver)
			{
				this.snapshots = snapshots;
				this.resolver = resolver;
			}

			private Dictionary<string, TraceCodec.ValueNode> GetByName()
			{
				// Cached until Add clears it. Roots with a null name are left out, and for a
				// repeated name the later snapshot wins.
				if (this.byName != null)
				{
					return this.byName;
				}
				this.byName = new Dictionary<string, TraceCodec.ValueNode>();
				foreach (TraceCodec.ExpressionSnapshot snapshot in this.snapshots)
				{
					if (snapshot.ExpressionRoot.Name != null)
					{
						this.byName[snapshot.ExpressionRoot.Name] = snapshot.ExpressionRoot;
					}
				}
				return this.byName;
			}

			private static IDebugNode CreateNode(TraceCodec.ValueNode node, IBindingResolver resolver)
			{
				IValueFormatter formatter;
				// A node without a Value shows its Text, or an empty string if Text is also null;
				// with a Value, Text becomes the suffix.
				if (node.Value == null)
				{
					formatter = new TextValue(node.Text ?? "", TraceCodec.ToValueFlags(node.Flags), DebugArtifactIcon.Timer, null);
				}
				else
				{
					formatter = new WrappedScalarValue(node.Value, TraceCodec.ToValueFlags(node.Flags), DebugArtifactIcon.Timer, null)
					{
						Suffix = node.Text
					};
				}
				IValueFormatter value = formatter;
				// Without a resolver the info is default, so FullName and Type come from default
				// values.
				ExpressionSnapshotInfo info = ((resolver != null) ? resolver.CreateBinding(node.Address) : default(ExpressionSnapshotInfo));
				return new ExpressionErrorResult(node.Name, value, node.Children?.ArraySelect((TraceCodec.ValueNode child) => WatchExpressionFactory.ExpressionScopeLookup.ScopeExpressionSet.CreateNode(child, resolver)))
				{
					FullName = info.Expression.FullName,
					Type = info.Type
				};
			}

			public IDebugNode Evaluate(WatchExpressionRequest request, PermissionFlags permissions)
			{
				TraceCodec.ValueNode node;
				// A null expression is looked up as the empty string; only root names match, not
				// nested children.
				if (this.GetByName().TryGetValue(request.Expression ?? "", out node))
				{
					return WatchExpressionFactory.ExpressionScopeLookup.ScopeExpressionSet.CreateNode(node, this.resolver);
				}
				return new ExpressionErrorResult(request.UserFriendlyExpression, request.Expression + " was not recorded at this point", null, TraceEventFlags.Return);
			}

			public IResultTask<IDebugNode[]> GetLocals(WatchBatch batch)
			{
				// Only an empty batch is answered, with every snapshot of this scope turned into a
				// node; any other batch gets null.
				if (batch is WatchBatch.EmptyWatchBatch)
				{
					List<IDebugNode> list = new List<IDebugNode>();
					foreach (TraceCodec.ExpressionSnapshot snapshot in this.snapshots)
					{
						list.Add(WatchExpressionFactory.ExpressionScopeLookup.ScopeExpressionSet.CreateNode(snapshot.ExpressionRoot, this.resolver));
					}
					return new CompletedTask<IDebugNode[]>(list.ToArray());
				}
				return null;
			}

			public TraceCodec.ExpressionSnapshot[] GetVariables()
			{
				// Returns a copy, so callers can't change this set's list through it.
				return this.snapshots.ToArray();
			}

			internal void Add(TraceCodec.ExpressionSnapshot snapshot)
			{
				this.snapshots.Add(snapshot);
				// Clears the name cache so the next lookup includes the new snapshot.
				this.byName = null;
			}

			private readonly List<TraceCodec.ExpressionSnapshot> snapshots;

			private readonly IBindingResolver resolver;

			private Dictionary<string, TraceCodec.ValueNode> byName;
		}
	}
}
