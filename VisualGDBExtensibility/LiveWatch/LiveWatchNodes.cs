using System;
using System.Collections.Generic;

namespace VisualGDBExtensibility.LiveWatch
{
	[Flags]
	public enum LiveWatchCapabilities
	{
		None = 0,
		HasChildren = 1,
		NeedsValueManipulation = 2,
		CanChangeValueForced = 4,
	}

	public enum LiveWatchNodeIcon
	{
		None,
		Variable,
		Error,
		Treeview,
		OtherItem,
		Function,
		Namespace,
		Class,
		Structure,
		Struct,
		Enumeration,
		Union,
		Concept,
		Delegate,
		EnumItem,
		Register,
	}

	[Flags]
	public enum LiveWatchNodeStateFlags
	{
		None = 0,
		Highlighted = 1,
	}

	public enum LiveWatchNodeVisibility
	{
		Invisible,
		Offscreen,
		Visible,
	}

	public enum LiveWatchChildrenRequestReason
	{
		FirstUpdateChildrenRequest,
		UserInitiatedExpansion,
	}

	public enum LiveWatchUpdateMode
	{
		DoNotChange,
		RequestFilteredChildren,
	}

	public struct LiveWatchUpdateContext
	{
		public readonly LiveWatchUpdateMode Mode;
		public readonly bool ForceRefresh;

		public LiveWatchUpdateContext(LiveWatchUpdateMode mode, bool forceRefresh)
		{
			Mode = mode;
			ForceRefresh = forceRefresh;
		}
	}

	public struct LiveWatchNodeSuspendState
	{
		public readonly LiveWatchNodeVisibility Visibility;
		public readonly bool IsSuspended;
		public readonly bool IsSuspendedByParent;
		public readonly bool ChildrenRequested;

		public LiveWatchNodeSuspendState(LiveWatchNodeVisibility visibility, bool isSuspended, bool isSuspendedByParent, bool childrenRequested)
		{
			Visibility = visibility;
			IsSuspended = isSuspended;
			IsSuspendedByParent = isSuspendedByParent;
			ChildrenRequested = childrenRequested;
		}
	}

	/// <summary>
	/// What a node shows after an update.
	/// </summary>
	public class LiveWatchNodeState
	{
		public string Value;
		public LiveWatchNodeIcon Icon;
		public LiveWatchNodeStateFlags Flags;
		public ILiveWatchNode[] NewChildren;
	}

	public class DebuggerValueLiveWatchState : LiveWatchNodeState
	{
		public object RawValue;
	}

	public struct LiveWatchPhysicalLocation
	{
		public string File;
		public int ZeroBasedLine;
		public ulong? Address;
	}

	/// <summary>
	/// A node of the live watch tree: a variable, a member of one, or a plug-in's item.
	/// </summary>
	public interface ILiveWatchNode : IDisposable
	{
		string UniqueID { get; }
		string Name { get; }
		string RawType { get; }
		LiveWatchCapabilities Capabilities { get; }
		LiveWatchPhysicalLocation Location { get; }
		LiveWatchNodeState UpdateState(LiveWatchUpdateContext context);
		ILiveWatchNode[] GetChildren(LiveWatchChildrenRequestReason reason);
		void SetSuspendState(LiveWatchNodeSuspendState state);
		void SetValueAsString(string value);
	}

	public interface ILiveWatchNodeWithSize : ILiveWatchNode
	{
		long? Size { get; }
	}

	public interface ILiveWatchFormatter
	{
		string ID { get; }
		string Name { get; }
	}

	public interface IScalarLiveWatchNode : ILiveWatchNode
	{
		ILiveWatchFormatter[] SupportedFormatters { get; }
		ILiveWatchFormatter SelectedFormatter { get; set; }
	}

	public interface IBackgroundTaskBasedLiveWatchNode : ILiveWatchNode
	{
		IPinnedVariable Variable { get; }
		bool IsBusy();
	}

	public enum LiveWatchSearchResult
	{
		NoMatch,
		ChildrenMayMatch,
		Matches,
	}

	public class LiveWatchFilterRequest
	{
		public string Filter;
	}

	public interface ISearchableLiveWatchNode : ILiveWatchNode
	{
		LiveWatchSearchResult MatchesFilter(LiveWatchFilterRequest filter);
	}

	/// <summary>
	/// Nodes that a plug-in publishes; polled in the background, applied on the GUI thread.
	/// </summary>
	public interface ILiveWatchNodeSource : IDisposable
	{
		ILiveWatchNode[] PerformPeriodicUpdatesFromBackgroundThread();
	}

	public interface ILiveWatchNodeSource2 : ILiveWatchNodeSource
	{
		bool IsActive { get; set; }
	}

	public interface ILiveWatchPlugin
	{
		string Name { get; }
		ILiveWatchNodeSource CreateNodeSource(DebugSession session);
	}

	/// <summary>
	/// An item that the live watch updates periodically: first on the background thread, then on
	/// the GUI thread.
	/// </summary>
	public interface IPeriodicallyUpdatedItem
	{
		ILiveWatchNode Node { get; }
		void PerformPeriodicUpdatesFromBackgroundThread(bool forceRefresh = false);
	}

	[Flags]
	public enum VariableFlags
	{
		None = 0,
		DisallowGDBEvaluation = 1,
		UseHardwareBreakpoint = 2,
	}
}
