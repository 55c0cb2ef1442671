/*
 * Keeps a back-and-forward list of places visited across documents. Each document has a
 * CaretTracker that reports caret moves and activations. Activating another document, or moving
 * MergeLineThreshold lines or more, links a new HistoryNode after the current one in a doubly
 * linked list; smaller moves update the current node in place. A node takes a version from
 * SourceNavigationTracker when a newer node follows it, and Navigate maps the node's position
 * through edits made since then before returning it. BeginNavigation marks a node so that the
 * activation it causes reuses that node instead of adding one.
 */
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using System;
using System.Collections.Generic;

public class NavigationHistory
{
	SourceNavigationTracker _Tracker;
	HistoryNode _NavigatingNode;
	HistoryNode _CurrentNode;
	CaretTracker _CurrentDocument;
	/// <summary>
	/// One tracker per document; a second tracker for the same document throws, because
	/// Dictionary.Add rejects duplicate keys.
	/// </summary>
	Dictionary<IEditorDocument, CaretTracker> _Trackers = new Dictionary<IEditorDocument, CaretTracker>();
	/// <summary>
	/// One entry per path, so nodes for the same file share the same DocumentEntry and compare
	/// equal by reference.
	/// </summary>
	Dictionary<DocumentPath, DocumentEntry> _Entries = new Dictionary<DocumentPath, DocumentEntry>();
	/// <summary>
	/// In the same document, caret moves of fewer lines than this from the current node update that
	/// node instead of adding one.
	/// </summary>
	public int MergeLineThreshold = 10;
	public NavigationHistory(SourceNavigationTracker tracker)
	{
		_Tracker = tracker;
	}

	public IRecorder CreateTrackingPoint(IEditorDocument document, SourceCoordinates initial)
	{
		return new CaretTracker(this, document, initial);
	}

	/// <summary>
	/// _Entries is kept, so a path activated again later reuses its DocumentEntry.
	/// </summary>
	public void Clear()
	{
		_CurrentNode = null;
		_CurrentDocument = null;
		_Trackers.Clear();
	}

	void ProcessActivation(CaretTracker tracker)
	{
		if (tracker == _CurrentDocument)
			return;
		_CurrentDocument = tracker;
		// The entry is created on first activation and then cached on the tracker.
		if (tracker.Entry == null)
			tracker.Entry = DataExtensions.GetOrInsert(_Entries, tracker.DocumentPath, path => new DocumentEntry(path));
		AddHistoryNode(tracker.Entry, tracker.Position, false);
	}

	void AddHistoryNode(DocumentEntry entry, SourceCoordinates position, bool isAutomatic)
	{
		// During BeginNavigation, reaching the target node's document makes that node current
		// without recording a new one.
		if (_NavigatingNode?.Target == entry)
		{
			_CurrentNode = _NavigatingNode;
			return;
		}
		// A manual node for the same document is updated in place; an automatic one is kept and a
		// new node follows it.
		if (entry == _CurrentNode?.Target && _CurrentNode?.IsAutomatic == false)
		{
			_CurrentNode.IsAutomatic = isAutomatic;
			_CurrentNode.Position = position;
			return;
		}
		var node = new HistoryNode(this, entry, position, isAutomatic);
		// The node being left records the tracker version so RefreshPosition can later map its
		// position through edits made after this point.
		_CurrentNode?.CaptureVersion();
		_CurrentNode?.InsertAfter(node);
		_CurrentNode = node;
	}

	void ProcessCoordinatesUpdate(CaretTracker tracker, SourceCoordinates position, ContextFlags flags)
	{
		if (tracker != _CurrentDocument)
			return;
		if (_CurrentNode != null && _CurrentNode.Target == tracker.Entry && Math.Abs(_CurrentNode.Position.Line - position.Line) < MergeLineThreshold)
		{
			_CurrentNode.Position = position;
			return;
		}
		AddHistoryNode(tracker.Entry, tracker.Position, true);
	}

	public IHistoryEntry Navigate(HistoryDirection direction)
	{
		HistoryNode node;
		// Any direction other than Forward steps back; the result is null at either end of the
		// list or with no current node.
		if (direction != HistoryDirection.Forward)
			node = _CurrentNode?.Previous;
		else
			node = _CurrentNode?.Next;
		node?.RefreshPosition();
		return node;
	}

	class HistoryNode : IHistoryEntry
	{
		public readonly DocumentEntry Target;
		SourceCoordinates _Position;
		bool _IsAutomatic;
		readonly NavigationHistory _History;
		SourceNavigationTracker.VersionMarker _Version;
		HistoryNode _Previous;
		HistoryNode _Next;
		public SourceCoordinates Position { get => _Position; set { _Position = value; } }
		public bool IsAutomatic { get => _IsAutomatic; set { _IsAutomatic = value; } }
		public HistoryNode Previous { get => _Previous; private set { _Previous = value; } }
		public HistoryNode Next { get => _Next; private set { _Next = value; } }

		public HistoryNode(NavigationHistory history, DocumentEntry target, SourceCoordinates position, bool isAutomatic)
		{
			_History = history;
			Target = target;
			Position = position;
			IsAutomatic = isAutomatic;
		}

		public override string ToString()
		{
			return $"{Target} @{Position}";
		}

		/// <summary>
		/// This node stays the navigation target until the returned object is disposed.
		/// </summary>
		public IDisposable BeginNavigation()
		{
			var ret = new DisposeHelper(EndNavigation);
			_History._NavigatingNode = this;
			return ret;
		}

		public DocumentPath Path => Target.Path;
		public SourceCoordinates Location => Position;

		public void InsertAfter(HistoryNode node)
		{
			// A node can be linked only once.
			if (node.Previous != null || node.Next != null)
				throw new Exception("The node has already been inserted");
			// Splices the node between this one and the old Next, so later nodes stay reachable.
			node.Next = Next;
			if (Next != null)
				Next.Previous = node;
			node.Previous = this;
			Next = node;
		}

		internal void CaptureVersion()
		{
			_Version = _History._Tracker.GetCurrentVersion();
		}

		internal void RefreshPosition()
		{
			// Applies each mapping recorded since _Version, in order; a mapping that cannot
			// transform the position leaves it unchanged.
			List<RangeMapping> mappings = _History._Tracker.GetMappingsSince(Path, _Version);
			SourceCoordinates position = Position;
			foreach (RangeMapping mapping in mappings.EnsureNotNull())
			{
				SourceCoordinates newPosition;
				if (mapping.TransformCoordinates(position, out newPosition))
					position = newPosition;
			}
			Position = position;
			// Resetting the version keeps the same edits from being applied again on the next
			// refresh.
			_Version = _History._Tracker.GetCurrentVersion();
		}

		void EndNavigation()
		{
			_History._NavigatingNode = null;
		}
	}

	class CaretTracker : IRecorder, IDisposable
	{
		NavigationHistory _History;
		IEditorDocument _Document;
		SourceCoordinates _Position;
		DocumentEntry _Entry;
		public SourceCoordinates Position { get => _Position; private set { _Position = value; } }
		public CaretTracker(NavigationHistory history, IEditorDocument document, SourceCoordinates initial)
		{
			_History = history;
			_Document = document;
			Position = initial;
			_History._Trackers.Add(document, this);
		}

		public void Update(SourceCoordinates current, ContextFlags flags)
		{
			Position = current;
			// Updates flagged Ordered only store the position and are not recorded in the history.
			if ((flags & ContextFlags.Ordered) != 0)
				return;
			_History.ProcessCoordinatesUpdate(this, current, flags);
		}

		public DocumentPath DocumentPath => _Document.FullPath;

		public DocumentEntry Entry { get => _Entry; internal set { _Entry = value; } }

		public void Dispose()
		{
			// Removing the registration lets a new tracker be created for the same document.
			_History._Trackers.Remove(_Document);
		}

		public void Activate()
		{
			_History?.ProcessActivation(this);
		}
	}

	class DocumentEntry
	{
		public readonly DocumentPath Path;
		public DocumentEntry(DocumentPath path)
		{
			Path = path;
		}

		public override string ToString()
		{
			return Path.ToString();
		}
	}

	public interface IHistoryEntry
	{
		DocumentPath Path { get; }
		SourceCoordinates Location { get; }
		IDisposable BeginNavigation();
	}
}
