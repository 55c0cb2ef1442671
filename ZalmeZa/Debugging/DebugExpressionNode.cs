/*
 * Maintains one row of a debugger watch tree, mirroring an IDebugNode source's value, children,
 * type, address and size into change-notifying properties. Each node subscribes to its source's
 * Changed and child-list events, reuses or rebuilds child rows as updates arrive, and recomputes
 * which FeatureFlags the source should fetch from pinning, expansion, search progress and the
 * session's columns. Per-row preferences (expanded, paused, live, favorite, live format) live in a
 * DebuggerExpressionSheet node found by walking names down from the session's top level. Pinning
 * marks ancestors as bound, and a bound root re-evaluates its WatchExpressionRequest through the
 * session. Live mode swaps in a live source and parks the regular one in m_SavedSource until it is
 * turned off.
 */
#pragma warning disable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text;
using MeldeTia;
using MeldeTia.Text;
using ZalmeZa.Tools;

namespace ZalmeZa.Debugging
{
	public class DebugExpressionNode :
		HighlightedNode<DebugExpressionNode>,
		IPersistentNode,
		ITreeRow
	{
		public readonly ExpressionWatchList Session;
		readonly DebugExpressionNode m_Parent;
		DebuggerExpressionSheet.ExpressionNode m_PreferencesNode;
		/// <summary>
		/// One for a root and one more per level below it, so a root's child has depth 2.
		/// </summary>
		public readonly int Depth;
		IDebugNode m_Source;
		bool m_IsStale;
		bool m_ChildrenReceived;
		bool m_HasChildNodes;
		bool m_KeepChildren;
		bool m_IsIconStale;
		/// <summary>
		/// Counts Breakpoint events since the current source was assigned, so the filter scope is
		/// applied only on the first.
		/// </summary>
		int m_StopCount;
		bool m_HasChildrenFlag;
		Enum m_IconKind;
		bool m_IsFresh;
		/// <summary>
		/// Latest value including error values; m_LastValue keeps only the last non-error value and
		/// is what freshness and IsPale compare against.
		/// </summary>
		IValueFormatter m_Value;
		string m_ValueText;
		ExpressionDetailSelector m_Previews;
		bool m_IsPlaceholder;
		bool m_IsValueEditable;
		WatchExpressionRequest m_Request;
		IValueFormatter m_LastValue;
		bool m_IsPinned;
		bool m_NeedsReevaluation;
		/// <summary>
		/// Cached IsExplicitlyLive preference; null means read it again from the preferences node.
		/// </summary>
		bool? m_IsLive;
		bool m_CanRefresh;
		bool m_CanPause;
		string m_TypeText;
		ulong? m_Address;
		/// <summary>
		/// Regular source held while a live source is in use; non-null together with an
		/// IStatusFlags source means live mode is active.
		/// </summary>
		IDebugNode m_SavedSource;
		long? m_Size;
		bool m_IsAggregate;
		EvaluationState m_State;
		INameFormatter m_ValueFormatter;
		/// <summary>
		/// Pending RequestAddress callback, invoked once when both address and size are known.
		/// </summary>
		Action<ulong, long> m_AddressCallback;

		/// <summary>
		/// Direct children that are bound (pinned themselves or having bound descendants);
		/// non-empty makes this node bound too.
		/// </summary>
		readonly HashSet<DebugExpressionNode> m_PinnedChildren = new HashSet<DebugExpressionNode>();

		public bool IsRoot { get { return m_Parent == null; } }

		public event Action ValueUpdated;

		/// <summary>
		/// Returns null for placeholders and, for a nameless node, a fresh uncached instance on
		/// every call. Otherwise the result is cached: a root asks the session by name and a child
		/// asks its parent's node recursively. When create is false and nothing exists yet, null is
		/// returned but not cached, so a later call with create true can still build it.
		/// </summary>
		public DebuggerExpressionSheet.ExpressionNode GetExpressionNode(bool create)
		{
			if (IsPlaceholder)
				return null;

			if (m_PreferencesNode == null)
			{
				if (Name == null)
					return new DebuggerExpressionSheet.ExpressionNode();

				if (m_Parent == null)
				{
					m_PreferencesNode = Session.GetOrCreateTopLevel(Name, create);
				}
				else
				{
					m_PreferencesNode = m_Parent.GetExpressionNode(create)?.ProvideChild(Name, create);
				}
			}

			return m_PreferencesNode;
		}

		public DebugExpressionNode(ExpressionWatchList session, DebugExpressionNode parent)
			: base(null)
		{
			Session = session;
			Depth = 1 + (parent?.Depth ?? 0);
			m_Parent = parent;
			// Starts collapsed; the Program source keeps this from being written into preferences.
			SetIsExpandedFromGUIThread(false, ExpansionChangeSource.Program);
		}

		public DebugExpressionNode(ExpressionWatchList session, DebugExpressionNode parent, IDebugNode childRequest) : this(session, parent)
		{
			// Name is set before Source so the setter finds the right preferences node when
			// restoring expansion.
			Name = childRequest.Name;
			Source = childRequest;
		}

		public override void SetIsExpandedFromGUIThread(bool value, ExpansionChangeSource flags)
		{
			base.SetIsExpandedFromGUIThread(value, flags);
			// Only user-driven changes are persisted; restoring from preferences uses Program and
			// must not write back.
			if (flags == ExpansionChangeSource.User)
			{
				var p = GetExpressionNode(true);
				if (p != null)
					p.IsExpanded = value;
			}
			// Expansion feeds the Write flag, so the requested fields are recomputed on every
			// change.
			RefreshValueRequestIfNeeded();
		}

		public IDebugNode Source
		{
			get { return m_Source; }
			private set
			{
				if (m_Source == value)
					return;

				// Handlers are moved from the old source to the new one, so the node reacts only
				// to the source it currently holds.
				if (m_Source != null)
				{
					m_Source.Changed -= OnSourceChanged;
					var oldChildren = m_Source.Children;
					if (oldChildren != null)
						oldChildren.SelectionChanged -= OnChildrenChanged;
				}

				m_Source = value;

				if (m_Source != null)
				{
					// A freshly assigned source counts as up to date; only MarkStale or
					// MarkForReevaluation makes a root evaluate again.
					m_NeedsReevaluation = false;
					m_StopCount = 0;
					m_Source.Changed += OnSourceChanged;
					var newChildren = m_Source.Children;
					if (newChildren != null)
						newChildren.SelectionChanged += OnChildrenChanged;
					RefreshName();
					if (Name != null)
						SetIsExpandedFromGUIThread(GetExpressionNode(false)?.IsExpanded ?? false, ExpansionChangeSource.Program);
					RefreshValueRequestIfNeeded();
					var items = m_Source.Children?.Items;
					if (items != null)
						OnChildrenChanged(m_Source, new ProcessItems(items, 0, SortOrder.Descending, null));
					TypeText = m_Source?.Type;
					Address = (m_Source as IRangeLimits)?.MaxUnsigned;
					Size = (m_Source as IRangeLimits)?.MaxSigned;
					var status = m_Source as IStatusFlags;
					// Paused state and live format saved in preferences are pushed back onto a
					// status-capable source.
					if (status != null)
					{
						var pr = GetExpressionNode(false);
						if (pr != null)
						{
							status.SetPaused(pr.IsPaused);

							var fieldSet = status as IFieldSet;
							if (fieldSet != null && pr.LiveFormat != null)
								fieldSet.Name2 = pr.LiveFormat;
						}
					}
				}

				OnPropertyChanged(nameof(DisplayedNameOverride));
				// Runs even when the new source is null, which resets the icon to Progress and
				// recomputes the value-derived flags.
				ProcessResponse();
			}
		}

		void RefreshValueRequestIfNeeded()
		{
			var req = m_Source;
			if (req != null)
			{
				var flags = req.RequestedFields;
				var oldFlags = flags;

				// Deferred, Pending and Loaded all count as visible because the enum is ordered
				// Reset < Deferred < Pending < Loaded.
				bool isVisible = m_IsPinned || m_State >= EvaluationState.Deferred;
				// && binds tighter than ||, so a child of a pinned aggregate also reads its value,
				// which the parent needs for its compact summary.
				if (isVisible || (m_Parent?.m_IsAggregate ?? false) && (m_Parent?.m_IsPinned ?? false))
					flags |= FeatureFlags.Read;
				else
					flags &= ~FeatureFlags.Read;

				// Evaluate moves a node to Pending when Write is not yet requested for a node
				// reporting children, and OnChildrenChanged moves Pending on to Loaded.
				if (IsExpanded || m_State >= EvaluationState.Pending || m_IsAggregate && m_IsPinned)
					flags |= FeatureFlags.Write;
				else
					flags &= ~FeatureFlags.Write;

				// Extended is kept on while any descendant is pinned.
				if (m_PinnedChildren.Count > 0)
					flags |= FeatureFlags.Extended;
				else
					flags &= ~FeatureFlags.Extended;

				bool isLive = IsExplicitlyLive;
				if ((isVisible && (Session.ColumnFlags & ExportOptions.IncludeHeaders) != 0) || isLive)
					flags |= FeatureFlags.Execute;
				else
					flags &= ~FeatureFlags.Execute;

				// A pending RequestAddress also needs Delete and Admin, whose updates arrive as
				// the Fork and Load events that fill Address and Size.
				bool addressRequested = m_AddressCallback != null;
				if ((isVisible && (Session.ColumnFlags & ExportOptions.IncludeData) != 0) || isLive || addressRequested)
					flags |= FeatureFlags.Delete;
				else
					flags &= ~FeatureFlags.Delete;

				if ((isVisible && (Session.ColumnFlags & ExportOptions.Compress) != 0) || isLive || addressRequested)
					flags |= FeatureFlags.Admin;
				else
					flags &= ~FeatureFlags.Admin;

				// The source is only assigned when at least one bit actually changed.
				if (flags != oldFlags)
					req.RequestedFields = flags;
			}
		}

		public bool IsStale
		{
			get { return m_IsStale; }
			private set
			{
				m_IsStale = value;
				OnPropertyChanged(nameof(IsStale));
			}
		}

		/// <summary>
		/// While set, Icon shows Progress regardless of IconKind.
		/// </summary>
		bool ExpressionIsStale { set { if (m_IsIconStale == value) return; m_IsIconStale = value; OnPropertyChanged(nameof(Icon)); } }
		public DebugExpressionNode[] DirectChildren { get { return Children.ToArray(); } }

		void OnChildrenChanged(object s, ProcessItems e)
		{
			// Ignores updates from any source other than the current one.
			if (s != m_Source)
				return;

			m_ChildrenReceived = true;
			if (m_State == EvaluationState.Pending)
				AdvanceExpressionState(EvaluationState.Loaded);

			using (Session.BeginUpdateScope(e?.Context))
			{
				var actualChildren = e.Items ?? new IDebugNode[0];
				// Children are matched by position starting at e.Index; ne is advanced before each
				// use.
				var ne = e.Index - 1;

				foreach (var c in actualChildren)
				{
					ne++;
					if (ne < Children.Count)
					{
						var existing = Children[ne];
						// A child with the same name, or an unnamed update, keeps its row and just
						// takes the new source, preserving its expansion and pins. Otherwise that
						// row and all after it are removed and the item is appended; for existing
						// [a,b,c] and items [a,x] at index 0, a is reused, b and c are dropped and
						// x is added.
						if (existing.Source?.Name == c.Name || c.Name == null)
						{
							existing.ReplaceSource(c);
							continue;
						}
						DeleteChildren(ne);
					}
					Children.Add(new DebugExpressionNode(Session, this, c));
				}
				if (actualChildren.Length > 0)
				{
					m_HasChildNodes = true;
					// Children that arrived before a search asked for them are kept by
					// ResetChildState.
					if (m_State < EvaluationState.Pending)
						m_KeepChildren = true;
				}

				// Non-reset updates also trim rows past the end of this batch and clear the stale
				// icon.
				if (!e.IsReset)
				{
					ExpressionIsStale = false;
					DeleteChildren(e.Index + actualChildren.Length);
				}
			}

			OnPropertyChanged(nameof(DirectChildren));

			// An aggregate's Value is built from its children, so it must be re-announced.
			if (m_IsAggregate)
				ValueWasUpdated();
		}

		void AdvanceExpressionState(EvaluationState state)
		{
			if (state == m_State) return;
			m_State = state;
		}

		void ReplaceSource(IDebugNode newRequest)
		{
			// While live, the update goes to the parked regular source so it is current when live
			// mode ends; the live source stays in place.
			if (m_SavedSource != null)
			{
				m_SavedSource = newRequest;
				return;
			}
			Source = newRequest;
		}

		/// <summary>
		/// Removes from the end, detaching each row so its pins leave this node and its sources are
		/// shut down; a start index at or beyond Count does nothing.
		/// </summary>
		void DeleteChildren(int startIndex)
		{
			while (Children.Count > startIndex)
			{
				Children[Children.Count - 1].Detach();
				Children.RemoveAt(Children.Count - 1);
			}
		}

		void ClearValue()
		{
			m_LastValue = null;
			SetValueText(null, false);
			// Pins are cleared before the parent is told, so the parent sees this node as bound
			// only if it is pinned itself.
			m_PinnedChildren.Clear();
			m_Parent?.ExpressionBecameBound(this, IsBound);
			DeleteChildren(0);
			// Drops cached preferences so the next lookup uses the new name.
			DetachFromExpressionStatus();
			ExpressionIsStale = false;
		}

		void OnSourceChanged(object s, DebugStopEventArgs e)
		{
			if (e.reason == DebugStopEventArgs.StopReason.Breakpoint || e.reason == DebugStopEventArgs.StopReason.Step)
				ProcessResponse();

			if (e.reason == DebugStopEventArgs.StopReason.Step)
			{
				RefreshName();
				if (e.Details != null)
					Session.NameFilter.ApplyFilterChangeScope(e.Details);
			}

			if (e.reason == DebugStopEventArgs.StopReason.Breakpoint || e.reason == DebugStopEventArgs.StopReason.Step)
				m_Parent?.OnChildValueUpdated();

			if (e.reason == DebugStopEventArgs.StopReason.Breakpoint)
			{
				// Only the first Breakpoint after the source was assigned applies the filter
				// scope.
				if (m_StopCount++ == 0 && e.Details != null)
					Session.NameFilter.ApplyFilterChangeScope(e.Details);
			}

			if (e.reason == DebugStopEventArgs.StopReason.Signal)
			{
				var status = m_Source as IStatusFlags;
				if (status != null)
					CanRefresh = status.CanRefresh;
			}

			if (e.reason == DebugStopEventArgs.StopReason.Exit)
				TypeText = m_Source?.Type;

			if (e.reason == DebugStopEventArgs.StopReason.Fork)
				Address = (m_Source as IRangeLimits)?.MaxUnsigned;

			if (e.reason == DebugStopEventArgs.StopReason.Load)
				Size = (m_Source as IRangeLimits)?.MaxSigned;

			if (e.reason == DebugStopEventArgs.StopReason.Fork || e.reason == DebugStopEventArgs.StopReason.Load)
			{
				// Both Fork and Load can complete the address/size pair; the exchange takes the
				// callback out so it fires once.
				if (m_Address.HasValue && m_Size.HasValue && m_AddressCallback != null)
					Interlocked.Exchange(ref m_AddressCallback, null)?.Invoke(m_Address.Value, m_Size.Value);
			}

			if (e.reason == DebugStopEventArgs.StopReason.Unload)
			{
				OnPropertyChanged(nameof(IsFresh));
				OnPropertyChanged(nameof(LabelForegroundKey));
			}

			// Each change gives a live node another chance to switch to a live source once
			// address, size and type are known.
			if (IsExplicitlyLive)
				ResolveLiveRequest();
		}

		void ResolveLiveRequest()
		{
			var source = m_Source;
			// An IStatusFlags source is already a live source, so nothing is done.
			if (!IsExplicitlyLive || source is IStatusFlags || source == null)
				return;

			var address = Address;
			var size = Size;
			var type = TypeText;
			if (address.HasValue && size.HasValue && type != null)
			{
				try
				{
					var liveSource = Session.Evaluate(new PreResolvedLiveExpressionRequest(Name, address.Value, (int)size.Value, type));
					// The regular source is parked before the switch so IsUsingLiveSource holds as
					// soon as the setter runs.
					m_SavedSource = m_Source;
					Source = liveSource;
				}
				catch
				{
				}
			}
		}

		void DetachFromExpressionStatus()
		{
			m_PreferencesNode = null;
			m_IsLive = null;
			m_IsFresh = false;
		}

		/// <summary>
		/// Runs only when the source supplies a different non-null name; the preferences path
		/// changes with it, so cached preferences are dropped and expansion plus the
		/// preference-backed properties are re-read.
		/// </summary>
		void RefreshName()
		{
			var name = m_Source?.Name;
			if (name != null && name != Name)
			{
				Name = name;
				OnPropertyChanged(nameof(EditableName));
				OnPropertyChanged(nameof(HighlightBlocks));
				DetachFromExpressionStatus();

				if (Name != null)
				{
					SetIsExpandedFromGUIThread(GetExpressionNode(false)?.IsExpanded ?? false, ExpansionChangeSource.Program);
					OnPropertyChanged(nameof(IsPaused));
					OnPropertyChanged(nameof(IsExplicitlyLive));
					OnPropertyChanged(nameof(IsFavorite));
				}
			}
		}

		public bool HasChildrenDirect { get { return HasChildren; } }
		/// <summary>
		/// True if the value reports children or rows already exist.
		/// </summary>
		public override bool HasChildren { get { return m_HasChildrenFlag || m_HasChildNodes; } }

		public Enum IconKind
		{
			get { return m_IconKind; }
			set
			{
				if (Equals(m_IconKind, value))
					return;

				m_IconKind = value;
				OnPropertyChanged(nameof(Icon));
			}
		}

		public Enum Icon { get { return m_IsIconStale ? StatusReportType.Progress : IconKind; } }

		public bool IsFresh
		{
			// A status-capable source's own freshness overrides the stored flag.
			get { return (m_Source as IStatusFlags)?.IsFresh ?? m_IsFresh; }
			private set
			{
				m_IsFresh = value;
				OnPropertyChanged(nameof(IsFresh));
				OnPropertyChanged(nameof(LabelForegroundKey));
			}
		}

		void ProcessResponse()
		{
			var value = Source?.Value;
			// The value's flags are read as TraceEventFlags: Return marks an error, Call marks
			// children, Exception marks an editable value and Line marks an aggregate.
			var changeFlags = value != null ? (TraceEventFlags)(int)value.Flags : 0;

			bool isError = (changeFlags & TraceEventFlags.Return) != 0;
			bool hasChildren = (changeFlags & TraceEventFlags.Call) != 0;
			if (m_HasChildrenFlag != hasChildren)
			{
				m_HasChildrenFlag = hasChildren;
				// A change in whether children exist needs the session to refresh its tree.
				Session.ScheduleRefresh();
				OnPropertyChanged(nameof(HasChildrenDirect));
			}

			IsValueEditable = (changeFlags & TraceEventFlags.Exception) != 0;
			CanRefresh = (m_Source as IStatusFlags)?.CanRefresh ?? ((changeFlags & TraceEventFlags.Return) != 0);
			CanPause = (m_Source as IStatusFlags)?.CanPause ?? false;
			m_IsAggregate = (changeFlags & TraceEventFlags.Line) != 0;
			Previews = ExpressionDetailSelector.Create(Source, value, Session.Provider);
			if (m_IsAggregate)
				RefreshValueRequestIfNeeded();

			// Error wins over a missing value, which shows Progress, and only otherwise is the
			// value's own icon used.
			if (isError)
				IconKind = StatusReportType.Error;
			else if (value == null)
				IconKind = StatusReportType.Progress;
			else
				IconKind = value.Icon;

			try
			{
				if (value != null)
				{
					// Fresh only when a previous good value exists, differs from this one and this
					// one is not an error; the first value is never fresh because m_LastValue is
					// null.
					IsFresh = m_LastValue?.IsSameValue(value) == false && !isError;
					m_Value = value;
					if (!isError) m_LastValue = value;
					// Clearing the cached text makes the Value getter format the new value lazily.
					m_ValueText = null;
					ValueWasUpdated();
					IsStale = false;
					if (!isError)
						ValueUpdated?.Invoke();
				}
			}
			catch (Exception ex)
			{
				// Formatting or handler failures become the displayed text without being sent to
				// the source.
				SetValueText(ex.Message, false);
			}

			OnPropertyChanged(nameof(DisplayedNameOverride));
		}

		void OnChildValueUpdated()
		{
			if (m_IsAggregate)
				ValueWasUpdated();
		}

		void ValueWasUpdated()
		{
			OnPropertyChanged(nameof(Value));
			OnPropertyChanged(nameof(ValueBlocks));
		}

		public string Value
		{
			get
			{
				// Aggregates with rows show a child summary; a live node still on its regular
				// source shows guidance instead of a value.
				if (m_IsAggregate && m_HasChildNodes)
					return FormatCompactValueFromChildren();
				if (IsExplicitlyLive && !IsUsingLiveSource)
					return "Pause the session to compute address, or use the dedicated Live Watch window";
				return m_ValueText ?? (m_ValueText = ComputeFormattedValue());
			}
			// Setting Value sends the text to the source as an edit.
			set { SetValueText(value, true); }
		}

		/// <summary>
		/// Builds text such as {a = 1, b = 2}, stopping at the first child without a name or value,
		/// and appending ... once adding a label would pass 50 characters. For example, "{a = 1"
		/// plus ", " is 8 long, and "b = 2" brings it to 13, still within the limit. No children
		/// yields an empty string.
		/// </summary>
		string FormatCompactValueFromChildren()
		{
			int maxSize = 50;
			StringBuilder sb = new StringBuilder(maxSize*2);
			if (Children.Count > 0)
			{
				sb.Append("{");
				int i = 0;
				foreach (var ch in Children)
				{
					if (i++ > 0)
						sb.Append(", ");
					StringBuilder label=new StringBuilder(maxSize);
					if (ch.Name == null)
						break;
					if (ch.Value == null)
						break;
					label.AppendFormat("{0} = {1}", ch.Name, ch.Value);
					if (sb.Length + label.Length > maxSize)
					{
						sb.Append("...");
						break;
					}
					sb.Append(label);
				}
				sb.Append("}");
			}
			return sb.ToString();
		}

		public ExpressionDetailSelector Previews
		{
			get { return m_Previews; }
			set { m_Previews = value; OnPropertyChanged(nameof(Previews)); }
		}

		public bool HasExpressionValue
		{
			get { return m_Value != null; }
		}

		/// <summary>
		/// A custom name formatter takes priority; otherwise the value is formatted with the
		/// session options. Returning null leaves the cache empty, so the next read tries again.
		/// </summary>
		string ComputeFormattedValue()
		{
			var phrase = m_ValueFormatter?.Format(m_Value);
			if (phrase != null)
				return phrase;

			PortableValueFormattingOptions limits = Session.Context.FormattingOptions;
			var v = m_Value;
			if (v != null)
				return v.Format(limits) ?? "<no value>";
			return null;
		}

		public void SetValueText(string value, bool alwaysSendRequest = true)
		{
			// Null becomes an empty string, and unchanged text is ignored without notification or
			// request.
			if (value == null)
				value = "";

			if (m_ValueText == value)
				return;

			m_ValueText = value;
			ValueWasUpdated();

			OnPropertyChanged(nameof(IsPale));

			if (alwaysSendRequest)
				m_Source?.RequestValueChange(value, Session.ReportError);
		}

		public bool IsPlaceholder
		{
			get { return m_IsPlaceholder; }
			set
			{
				m_IsPlaceholder = value;
				OnPropertyChanged(nameof(DisplayedNameOverride));
				OnPropertyChanged(nameof(IsPlaceholder));
			}
		}

		public bool IsNameEditable
		{
			// Only root rows of the session's default list accept a new name.
			get { return IsRoot && Session.UsesDefaultList; }
		}

		public bool IsValueEditable
		{
			get { return m_IsValueEditable; }
			private set
			{
				m_IsValueEditable = value;
				OnPropertyChanged(nameof(IsValueEditable));
			}
		}

		public Enum LabelForegroundKey { get { return IsFresh ? DebugExpressionColor.RecentlyChanged : DebugExpressionColor.None; } }

		public bool IsPale
		{
			get
			{
				var last = m_LastValue;
				int flags = last == null ? 0 : (int)last.Flags;
				// Tests two bits of the last good value's flags.
				return (flags & 0x88) != 0;
			}
		}

		public string DisplayedNameOverride
		{
			get
			{
				if (IsPlaceholder)
					return "<Click here to add a new node>";
				return null;
			}
		}

		public string EditableName { get { return Name; } set { SetName(value, null); } }

		public string PreprocessedExpression { get { return m_Request.PreprocessedExpressionIfDifferent; } }

		/// <summary>
		/// Only roots act on a rename. An empty name removes a real root and is ignored for the
		/// placeholder. Naming the placeholder turns it into a real row and adds another
		/// placeholder. The old value is cleared and a new request built, preprocessed when no
		/// forEval text is given; it is evaluated immediately only if pinned, otherwise once the
		/// row becomes bound.
		/// </summary>
		public void SetName(string newValue, string forEval=null)
		{
			Name = newValue;
			OnPropertyChanged(nameof(EditableName));
			OnPropertyChanged(nameof(HighlightBlocks));

			if (IsRoot)
			{
				if (string.IsNullOrEmpty(newValue))
				{
					if (!IsPlaceholder)
						Session.RemoveNodes(new DebugExpressionNode[] { this });
					return;
				}

				if (IsPlaceholder)
				{
					IsPlaceholder = false;
					Session.AddPlaceholder();
				}

				ClearValue();
				m_Request = new WatchExpressionRequest(newValue, forEval);
				if (forEval == null)
					m_Request = WatchExpressionRequest.PreprocessIfNeeded(newValue, Session.Context.Session);

				m_NeedsReevaluation = true;
				if (m_IsPinned)
					RefreshWatchRequestIfNeeded();
			}
		}

		/// <summary>
		/// Both sources are shut down; assigning null then unsubscribes the handlers and resets the
		/// displayed state.
		/// </summary>
		public void Shutdown()
		{
			m_Source?.Shutdown();
			m_SavedSource?.Shutdown();
			Source = null;
			m_SavedSource = null;
		}

		bool IsBound { get { return m_IsPinned || m_PinnedChildren.Count > 0; } }

		/// <summary>
		/// Pinning a grandchild makes its parent bound, which makes the root bound, and the root
		/// then evaluates its request; only changes in bound state travel upward.
		/// </summary>
		public void SetPinned(bool value)
		{
			bool wasBound = IsBound;
			m_IsPinned = value;
			bool isBound = IsBound;

			RefreshValueRequestIfNeeded();
			if (wasBound != isBound)
				m_Parent?.ExpressionBecameBound(this, isBound);

			if (value)
				RefreshWatchRequestIfNeeded();
		}

		void ExpressionBecameBound(DebugExpressionNode node, bool isBound)
		{
			bool wasBound = IsBound;
			if (isBound)
				m_PinnedChildren.Add(node);
			else
				m_PinnedChildren.Remove(node);

			var newIsBound = IsBound;

			RefreshValueRequestIfNeeded();

			// The parent is told only when this node's own bound state flips, and a root that just
			// became bound evaluates its request.
			if (wasBound != newIsBound)
			{
				m_Parent?.ExpressionBecameBound(this, newIsBound);
				RefreshWatchRequestIfNeeded();
			}
		}

		public void Detach()
		{
			// Ancestors must drop this node from their pin sets before its sources are shut down.
			if (IsBound)
				m_Parent?.ExpressionBecameBound(this, false);
			Shutdown();
		}

		public void MarkStale(bool markAsObsolete)
		{
			if (IsPlaceholder)
				return;

			// Rows whose source reports IsLive keep their state; others show progress when
			// obsolete, and non-live ones are flagged for reevaluation.
			if (!((Source as IStatusFlags)?.IsLive ?? false))
			{
				ExpressionIsStale = markAsObsolete;
				if (!IsUsingLiveSource)
					IsStale = m_NeedsReevaluation = true;
			}

			if (m_HasChildNodes)
				foreach (var ch in Children)
					ch.MarkStale(markAsObsolete);

			// A bound root re-evaluates at once; other rows just carry the flag.
			RefreshWatchRequestIfNeeded();
		}

		bool IsUsingLiveSource { get { return m_Source is IStatusFlags && m_SavedSource != null; } }

		void RefreshWatchRequestIfNeeded()
		{
			// Only a bound root with a valid request needing reevaluation and not on a live source
			// asks the session; the current source is passed to the session along with the
			// request.
			if (m_Request.IsValid && IsRoot && IsBound && m_NeedsReevaluation && !IsUsingLiveSource)
			{
				Source = Session.EvaluateWatch(m_Request, Source);
			}
		}

		/// <summary>
		/// Drops cached text throughout the subtree so each value is reformatted on its next read.
		/// </summary>
		internal void InvalidateValue()
		{
			foreach (var c in Children)
				c.InvalidateValue();
			m_ValueText = null;
			ValueWasUpdated();
		}

		internal void MarkForReevaluation()
		{
			m_NeedsReevaluation = true;
			if (m_HasChildNodes)
				foreach (var c in Children)
					c.MarkForReevaluation();
		}

		internal void HandleRefresh(LogEventArgs e)
		{
			if (e is LogEventArgs.SessionStartedArgs)
			{
				if (IsRoot)
					MarkForReevaluation();
			}
			else if (e is LogEventArgs.NodeArgs && IsRoot)
			{
				var status = Source as IStatusFlags;
				if (status != null)
				{
					var val = status.Value;
					int flags = val == null ? 0 : (int)val.Flags;
					// A root with a status source is rebuilt when bit value 2 is set in that
					// value's flags.
					if ((flags & 2) != 0)
						ResetAndReevaluate();
				}
			}

			// A failure shuts down every row in the subtree.
			if (e is LogEventArgs.FailureArgs)
				Shutdown();

			if (m_HasChildNodes)
				foreach (var ch in Children)
					ch.HandleRefresh(e);
		}

		public void Refresh()
		{
			var status = Source as IStatusFlags;
			// A status source that can refresh itself avoids rebuilding the request.
			if (status != null && status.TryRefresh())
				return;

			ResetAndReevaluate();
		}

		public void ResetAndReevaluate()
		{
			// Shutdown leaves no source, the flag forces a new evaluation, and a bound root
			// evaluates at once.
			Shutdown();
			MarkForReevaluation();
			RefreshWatchRequestIfNeeded();
		}

		public void UpdateRequestedFields()
		{
			RefreshValueRequestIfNeeded();
			if (m_HasChildNodes)
				foreach (var ch in Children)
					ch.UpdateRequestedFields();
		}

		public IResultTask<DebuggerSourceLocation> LocateDefinition()
		{
			// The parked regular source is preferred, since the live one is built from an address.
			var req = m_SavedSource ?? m_Source;
			return req?.BeginLocatingDefinition();
		}

		public string FullName =>
			(m_SavedSource ?? m_Source)?.FullName;

		public bool HasFlagSet(TraceEventFlags flag)
		{
			// Unlike IsPale, this reads m_Value, so error values count too.
			var value = m_Value;
			int flags = value == null ? 0 : (int)value.Flags;
			return (flags & (int)flag) != 0;
		}

		public void SetLiveFormat(IFieldSet fieldSet, ILabeledItem format)
		{
			// The format is applied now and persisted so the Source setter can restore it later.
			fieldSet.Name2 = format?.Description;
			var p = GetExpressionNode(true);
			if (p != null)
				p.LiveFormat = format?.Description;
		}

		public bool IsFavorite
		{
			get { return GetExpressionNode(false)?.IsFavorite ?? false; }
			set
			{
				var p = GetExpressionNode(true);
				if (p != null)
					p.IsFavorite = value;
				OnPropertyChanged(nameof(IsFavorite));
			}
		}

		public bool IsExplicitlyLive
		{
			get
			{
				// Cached until DetachFromExpressionStatus clears it after a rename.
				if (m_IsLive == null)
				{
					m_IsLive = GetExpressionNode(false)?.IsLive ?? false;
				}
				return m_IsLive.Value;
			}
			set
			{
				var n = GetExpressionNode(true);
				if (n != null)
					n.IsLive = value;
				m_IsLive = value;
				OnPropertyChanged(nameof(IsExplicitlyLive));
				// Live mode forces Execute, Delete and Admin so type, address and size arrive for
				// ResolveLiveRequest.
				RefreshValueRequestIfNeeded();

				if (value)
					ResolveLiveRequest();
				else if (m_SavedSource != null)
					Source = Interlocked.Exchange(ref m_SavedSource, null);

				ValueWasUpdated();
			}
		}

		public bool IsPaused
		{
			get { return GetExpressionNode(false)?.IsPaused ?? false; }
			set
			{
				GetExpressionNode(true).IsPaused = value;
				OnPropertyChanged(nameof(IsPaused));
				var status = m_Source as IStatusFlags;
				if (status != null)
					status.SetPaused(value);
			}
		}

		public bool CanRefresh
		{
			get { return m_CanRefresh; }
			private set
			{
				m_CanRefresh = value;
				OnPropertyChanged(nameof(CanRefresh));
			}
		}

		public string TypeText
		{
			get { return m_TypeText; }
			private set
			{
				m_TypeText = value;
				OnPropertyChanged(nameof(TypeText));
			}
		}

		public ulong? Address
		{
			get { return m_Address; }
			private set
			{
				m_Address = value;
				OnPropertyChanged(nameof(Address));
				OnPropertyChanged(nameof(AddressText));
			}
		}

		public string AddressText
		{
			get
			{
				if (!m_Address.HasValue)
					return "";
				// At least eight hex digits, so 4096 becomes 0x00001000.
				return string.Format("0x{0:x8}", m_Address.Value);
			}
		}

		public long? Size
		{
			get { return m_Size; }
			private set
			{
				m_Size = value;
				OnPropertyChanged(nameof(Size));
				OnPropertyChanged(nameof(SizeText));
			}
		}

		public string SizeText
		{
			get
			{
				if (!m_Size.HasValue)
					return "";
				return string.Format("{0}", m_Size.Value);
			}
		}

		public bool CanPause
		{
			get { return m_CanPause; }
			private set
			{
				m_CanPause = value;
				OnPropertyChanged(nameof(CanPause));
			}
		}

		string IPersistentNode.PersistentID => null;

		IPersistentNode IPersistentNode.ParentExpandableNode => m_Parent;

		/// <summary>
		/// Search callback: an IValueSource may answer directly. Otherwise a root is evaluated
		/// first, an unfetched value within term.Priority depth is moved to Deferred so Read is
		/// requested, and name or value text is matched. Without a match, children are requested
		/// (Pending) when the value reports some that have not arrived and the depth allows it. The
		/// finally block records whether the row is still waiting.
		/// </summary>
		public FilterOutcome Evaluate(SearchTerm term)
		{
			bool matched;
			FeatureFlags flags;
			var valueSource = m_Source as IValueSource;
			if (valueSource != null)
			{
				var result = valueSource.GetNumber(term);
				if (result.HasValue)
					return result.Value;
			}

			matched = false;
			RefreshWatchRequestIfNeeded();

			var source = m_Source;
			flags = source == null ? 0 : source.RequestedFields;

			try
			{
				string name = Name;
				if (name == null || !HasExpressionValue)
				{
					if (m_Source != null && (flags & FeatureFlags.Read) == 0 && Depth <= term.Priority)
					{
						AdvanceExpressionState(EvaluationState.Deferred);
						RefreshValueRequestIfNeeded();
					}
				}

				if (name == null)
					return new FilterOutcome(StatusCode.Pending, FilterOutcomeFlags.SkipUncreatedChildren);

				OnPropertyChanged(nameof(HighlightBlocks));
				OnPropertyChanged(nameof(ValueBlocks));

				if (term.Matches(name) || term.Matches(Value))
				{
					matched = true;
					return new FilterOutcome(StatusCode.Ok, FilterOutcomeFlags.SkipUncreatedChildren | FilterOutcomeFlags.ExpandPath);
				}

				if (m_ChildrenReceived || !m_HasChildrenFlag)
					AdvanceExpressionState(EvaluationState.Loaded);
				else if ((flags & FeatureFlags.Write) == 0 && Depth <= term.Priority)
				{
					AdvanceExpressionState(EvaluationState.Pending);
					RefreshValueRequestIfNeeded();
				}

				return FilterOutcome.FromResult(StatusCode.Warning);
			}
			finally
			{
				term.Progress?.RecordNode(this, m_State == EvaluationState.Pending || m_State == EvaluationState.Deferred, matched);
			}
		}

		public override ColoredTextBlockCollection HighlightBlocks
		{
			get
			{
				if (IsPlaceholder)
					return null;
				var filter = Session.NameFilter?.FilterText;
				// Highlights every case-insensitive occurrence of the session filter text.
				if (filter != null)
					return ColoredTextBlockCollection.HighlightAll<TextHighlightKind>(Name, filter, StringComparison.OrdinalIgnoreCase, TextHighlightKind.Normal, null, null);
				return null;
			}
		}

		public ColoredTextBlockCollection ValueBlocks
		{
			get
			{
				if (IsPlaceholder)
					return null;
				var filter = Session.NameFilter?.FilterText;
				if (filter != null)
					return ColoredTextBlockCollection.HighlightAll<TextHighlightKind>(Value, filter, StringComparison.OrdinalIgnoreCase, TextHighlightKind.Normal, null, null);
				return null;
			}
		}

		public global::ScalarValue.IntegerValue ScalarValue
		{
			get
			{
				string text;
				// Null unless the value yields an IntegerValue.
				return (m_Value as IScalarValue)?.GetScalarValue(out text) as global::ScalarValue.IntegerValue;
			}
		}

		public INameFormatter ValueFormatter
		{
			get { return m_ValueFormatter; }
			set
			{
				m_ValueFormatter = value;
				// Dropping the cached text makes the new formatter take effect on the next read.
				m_ValueText = null;
				ValueWasUpdated();
			}
		}

		internal void ResetChildState()
		{
			AdvanceExpressionState(EvaluationState.Reset);
			OnPropertyChanged(nameof(HighlightBlocks));
			// Collapsed rows whose children were loaded only for a search drop them and reset the
			// flags, so a later search loads them again.
			if (!IsExpanded && m_ChildrenReceived && !m_KeepChildren)
			{
				DeleteChildren(0);
				m_ChildrenReceived = m_HasChildNodes = m_KeepChildren = false;
				return;
			}

			if (m_HasChildNodes)
			{
				foreach (var child in Children)
				{
					child.ResetChildState();
				}
			}
		}

		public void SetExpandedRecursive(bool expanded)
		{
			// User source means each row's expansion is persisted.
			SetIsExpandedFromGUIThread(expanded, ExpansionChangeSource.User);
			if (m_HasChildNodes)
				foreach (var child in Children)
					child.SetExpandedRecursive(expanded);
		}

		public void AppendTo(StringBuilder sb, int indent)
		{
			if (IsPlaceholder)
				return;

			// Four spaces per level below the starting indent.
			var prefix = new string(' ', indent * 4);
			sb.AppendLine(prefix + Name + " = " + Value);

			if (m_HasChildNodes)
				foreach (var c in Children)
					c.AppendTo(sb, indent + 1);
		}

		public void RequestAddress(Action<ulong, long> callback)
		{
			// Known address and size are reported at once; otherwise the callback replaces any
			// pending one and the extra fields are requested.
			if (m_Address.HasValue && m_Size.HasValue)
			{
				callback(m_Address.Value, m_Size.Value);
				return;
			}

			m_AddressCallback = callback;
			RefreshValueRequestIfNeeded();
		}

		internal void ExpandIfMatch(SearchTerm term)
		{
			// Root is depth 1, so at most five levels are expanded.
			if (Depth > 5)
				return;

			var valueSource = m_Source as IValueSource;
			if (valueSource != null)
			{
				var match = valueSource.GetFlag(term);
				if (match.HasValue)
				{
					SetIsExpandedFromGUIThread(true, ExpansionChangeSource.Program);
					if (m_HasChildNodes)
						foreach (var child in Children)
							child.ExpandIfMatch(term);
				}
			}
		}

		/// <summary>
		/// Order matters: RefreshValueRequestIfNeeded compares states with &gt;=.
		/// </summary>
		public enum EvaluationState
		{
			Reset,
			Deferred,
			Pending,
			Loaded
		}
	}
}
