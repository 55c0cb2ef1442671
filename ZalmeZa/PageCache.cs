/*
 * Maintains the list of lines a view shows for a document. When neither expansion nor a
 * layout-affecting augmentation is active, the source line list is used directly. Otherwise a
 * rebuilt list folds source lines covered by locked groups or reader annotations into single
 * VisibleLine entries, and places the nested lines of layer sets before their parent line. Source
 * events either patch the cached list in place or drop it so the next GetVisibleLines call
 * rebuilds it. AugmentationSet attaches per-slot fragments to lines and requests rebuilds.
 * CaretCursor keeps the scroll position across rebuilds through a pending anchor line, and the
 * highlighter classes map statuses and selector values into whichever index space is current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MeldeTia.Collections;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;

/// <summary>
/// Keeps the list of visible lines for a document, folding region contents into combined lines when augmentations request it.
/// </summary>
internal class PageCache : IOutlineCursor, ICoordinateConverter, IOutlineViewer, IEnumCoordinateConverter
{
	/// <summary>
	/// Cached visible list; null means the next GetVisibleLines call in the expanded view rebuilds
	/// it, so most change paths clear it rather than patch it.
	/// </summary>
	LineList _VisibleLines;
	readonly IResultList _Lines;
	readonly IEnumValueHandler<Capability> _Logger;
	readonly CaretCursor _Cursor;
	/// <summary>
	/// Either this flag or _HasActiveSets makes IsExpandedView true; _HasActiveSets is set once any
	/// augmentation set affects layout and is recomputed when a set is disposed.
	/// </summary>
	bool _Expanded;
	bool _HasActiveSets;
	/// <summary>
	/// Set each time the expanded list is served, so the next plain-view call resets every source
	/// line's VisualIndex and VisibleOwner exactly once.
	/// </summary>
	bool _IndicesDirty;
	/// <summary>
	/// Number of times the visible line list was rebuilt.
	/// </summary>
	int _RebuildCount;
	/// <summary>
	/// Bumped by AugmentationSet.SetOptions with the Cached flag; StaticHighlighter compares it
	/// with its last seen value to decide whether to advance its Generation.
	/// </summary>
	int _CacheGeneration;
	StatusHighlighter _StatusHighlighter;
	/// <summary>
	/// Set through AugmentationSet.Close; the property setter raises LinesRebuilt, and disposal of
	/// the owning set clears it.
	/// </summary>
	IDocumentLoader _Anchor;
	/// <summary>
	/// Stands after the last source line: fragments opened for line indices past the end are stored
	/// here, and its layer lines are appended at the end of every rebuilt list.
	/// </summary>
	PlaceholderLine _Placeholder = new PlaceholderLine();
	/// <summary>
	/// Indexed by slot number; a disposed set leaves a null hole that CreateAugmentation reuses,
	/// and trailing nulls are trimmed on dispose.
	/// </summary>
	List<AugmentationSet> _AugmentationSets = new List<AugmentationSet>();

	public IScrollState Position => _Cursor;

	/// <summary>
	/// LineInserted is routed to OnItemsChanged and LineRemoved to OnTextChanged. The status
	/// highlighter exists only when trackStatus is true, which is why every call on it elsewhere is
	/// null-conditional.
	/// </summary>
	public PageCache(IEventSource source, IEnumValueHandler<Capability> logger, bool trackStatus)
	{
		_Cursor = new CaretCursor(this);
		_Lines = source;
		_Logger = logger;
		source.LineInserted += OnItemsChanged;
		source.LineRemoved += OnTextChanged;
		if (trackStatus)
		{
			_StatusHighlighter = new StatusHighlighter(this);
			_StatusHighlighter.InitializeStatuses();
		}
	}

	/// <summary>
	/// A null item collection discards the whole visible list. Otherwise, when a list exists, each
	/// changed line's folding owner drops its cached elements and status, so the combined line
	/// recomputes from its spans without a full rebuild.
	/// </summary>
	void OnItemsChanged(object sender, ItemsChangedEventArgs e)
	{
		if (e.Items == null)
			_VisibleLines = null;
		else if (_VisibleLines != null)
		{
			foreach (SourceLine line in e.Items)
				(line.VisibleOwner as RegionMarker)?.Reset();
		}
		_StatusHighlighter?.OnLinesUpdated(e);
	}

	void OnTextChanged(object sender, TextChangeEventArgs e)
	{
		// The list is captured before the coordinate handling below, so the later comparison with
		// _VisibleLines detects whether it was cleared or replaced in between; only then is an
		// in-place patch attempted.
		LineList list = _VisibleLines;
		if (e.IsMerge)
			_StatusHighlighter?.OnLineStatusUpdated(e);

		// Both the start of the changed range and the new end are checked, so a locked group
		// enclosing either point is unlocked when that point lies in hidden text.
		OnCoordinatesChanged(e.Document.Change.Range.InclusiveStart);
		OnCoordinatesChanged(e.Document.NewEnd);

		if (list != null && list == _VisibleLines && IsExpandedView)
		{
			// One line replaced by one line with its first line unchanged keeps every index, so
			// only the folding owner's cache and that line's status need refreshing.
			if (e.RemovedCount == 1 && e.InsertedLines.Length == 1 && e.FirstLineUnchanged)
			{
				var marker = e.InsertedLines[0].VisibleOwner as RegionMarker;
				if (marker != null)
					marker.Reset();
				_StatusHighlighter?.SetLineStatus(marker ?? e.InsertedLines[0]);
				return;
			}

			if (e.RemovedLines.Length != 0)
			{
				// The patch is allowed only if every removed line is unfolded, sits at its own
				// index in the list, and the indices run consecutively from the first. Example:
				// removed lines at visual 4, 5 and 6 with two inserted lines replace entries 4 to
				// 6 by two lines and renumber from 4 onward. A gap or a folded line falls through
				// to discarding the list.
				bool mismatch = false;
				int first = e.RemovedLines[0].GetIndexIn(this);
				int expected = first;
				foreach (SourceLine removed in e.RemovedLines)
				{
					int index = removed.GetIndexIn(this);
					if (removed.VisibleOwner == null && index >= 0 && index < list.Count && list[index] == removed && index == expected++)
						continue;
					mismatch = true;
					break;
				}

				if (!mismatch)
				{
					list.ReplaceRange(first, e.RemovedLines.Length, e.InsertedLines);
					_StatusHighlighter?.SetStatusRange(first, e.RemovedLines.Length, DataExtensions.ArraySelect(e.InsertedLines, l => l.Status));
					// Insertions and removals shift every later entry, so all VisualIndex values
					// from the first replaced index to the end are rewritten.
					for (int i = first; i < list.Count; i++)
						list[i].VisualIndex = i;
					return;
				}
			}
		}
		// Reached for every change that could not be patched, and whenever the plain view is
		// active.
		_VisibleLines = null;
	}

	/// <summary>
	/// Applies any pending anchor first, so the start index is read against the layout that is
	/// enumerated. A start that is not a SourceLine begins at the first line for forward steps or
	/// the last line for backward steps, then offset is added.
	/// </summary>
	public IEnumerable<IEditorLine> EnumerateRange(IEditorLine start, int offset, int step, bool wrap)
	{
		_Cursor.ApplyPendingAnchor();
		IResultList lines = GetVisibleLines();
		int index;
		if (start is SourceLine line)
			index = line.GetIndexIn(this);
		else
			index = step > 0 ? 0 : lines.Count - 1;
		index += offset;

		if (step > 0)
		{
			// With wrap set, an index past the end yields only the last line, and an index before
			// the start yields only the first line, instead of enumerating nothing.
			if (index >= lines.Count && wrap && lines.Count > 0)
			{
				yield return lines.LastOrDefault();
				yield break;
			}
			for (int i = index; i < lines.Count; i += step)
				yield return lines[i];
		}
		else
		{
			if (index < 0 && wrap && lines.Count > 0)
			{
				yield return lines[0];
				yield break;
			}
			for (int i = index; i >= 0; i += step)
				yield return lines[i];
		}
	}

	/// <summary>
	/// Same stepping scheme as EnumerateRange, applied to the elements of one line. Example: anchor
	/// at element 2, offset 1 and step 1 yields elements 3, 4 and onward; without an IIndexedNode
	/// anchor it starts at the first or last element.
	/// </summary>
	public static IEnumerable<IModelHolder> WalkSiblings(IEditorLine line, IModelHolder anchor, int offset, int step)
	{
		var sourceLine = line as SourceLine;
		if (sourceLine == null)
			yield break;

		IList<IIndexedNode> elements = sourceLine.GetElements();
		int index;
		if (anchor is IIndexedNode node)
			index = elements.IndexOf(node);
		else
			index = step > 0 ? 0 : elements.Count - 1;
		index += offset;

		if (step > 0)
		{
			for (int i = index; i < elements.Count; i += step)
				yield return elements[i];
		}
		else
		{
			for (int i = index; i >= 0; i += step)
				yield return elements[i];
		}
	}

	public IEnumerable<IModelHolder> EnumerateNodes(IEditorLine line, IModelHolder anchor, int offset, int step)
	{
		return WalkSiblings(line, anchor, offset, step);
	}

	public int? CompareTo(TextPosition first, TextPosition second)
	{
		// Called only for its side effect of bringing VisualIndex values up to date before they
		// are compared.
		GetVisibleLines();
		var firstLine = first.Line as SourceLine;
		var secondLine = second.Line as SourceLine;
		if (firstLine == null || secondLine == null)
			return null;
		if (firstLine.GetIndexIn(this) != secondLine.GetIndexIn(this))
			return firstLine.GetIndexIn(this) - secondLine.GetIndexIn(this);
		if (first.Anchor == null && second.Anchor == null)
			return first.Offset - second.Offset;
		return CompareSegments(first, second, firstLine, secondLine);
	}

	/// <summary>
	/// A missing anchor falls back to the line's first element, and null is returned when either
	/// side still has no TextElement.
	/// </summary>
	public static int? CompareSegments(TextPosition first, TextPosition second, SourceLine firstLine, SourceLine secondLine)
	{
		IList<IIndexedNode> firstElements = firstLine.GetElements();
		IList<IIndexedNode> secondElements = secondLine.GetElements();
		TextElement firstElement = first.Anchor as TextElement ?? firstElements.FirstOrDefault() as TextElement;
		TextElement secondElement = second.Anchor as TextElement ?? secondElements.FirstOrDefault() as TextElement;
		if (firstElement == null || secondElement == null)
			return null;

		int firstIndex = firstElements.IndexOf(firstElement);
		int secondIndex = secondElements.IndexOf(secondElement);
		int firstOffset = first.Offset;
		int secondOffset = second.Offset;

		// A zero offset is moved back onto the previous element, using that element's Index as the
		// offset, so the start of element k compares equal to the end of element k-1. Example:
		// element 3 at offset 0 with element 2 of Index 5 is compared as element 2 at offset 5;
		// the loop keeps stepping back while it meets zero Index values.
		while (firstIndex > 0 && firstOffset == 0)
			firstOffset = firstElements[--firstIndex].Index;
		while (secondIndex > 0 && secondOffset == 0)
			secondOffset = secondElements[--secondIndex].Index;

		if (firstIndex != secondIndex)
			return firstIndex - secondIndex;
		return firstOffset - secondOffset;
	}

	/// <summary>
	/// Converts a position into a column so it can be found again in another layout through
	/// PositionMapper.TryFind. Without any element the column is 0.
	/// </summary>
	public IOptionalLookup Locate(TextPosition position)
	{
		IList<IIndexedNode> elements = (position.Line as SourceLine)?.GetElements();
		TextElement element = position.Anchor as TextElement;
		if (element == null)
			element = (elements != null ? elements.FirstOrDefault() : null) as TextElement;

		if (element == null)
			return new PositionMapper(0);
		// Styled elements map to an exact column inside them; any other element only maps to its
		// start column, or to its end column when the offset is positive.
		if (element is IStyledElement)
			return new PositionMapper(element.StartColumn + position.Offset);
		return new PositionMapper(position.Offset > 0 ? element.EndColumn : element.StartColumn);
	}

	/// <summary>
	/// Positions in elements whose site line is an IPositionMapper, and positions on lines whose
	/// Owner carries Critical or Fatal, yield SourceCoordinates.Invalid.
	/// </summary>
	public SourceCoordinates ToSource(TextPosition position)
	{
		if ((position.Anchor as TextElement)?.Site.Line is IPositionMapper)
			return SourceCoordinates.Invalid;
		// Lines whose Owner has the Critical or Fatal bit have no source coordinates.
		if (position.Line != null && (position.Line.Owner & (Severity2.Critical | Severity2.Fatal)) != 0)
			return SourceCoordinates.Invalid;

		// A position without an anchor maps to column 0 of the line given by Count2.
		if (position.Anchor == null)
		{
			var line = position.Line as SourceLine;
			if (line != null)
				return new SourceCoordinates(line.Count2, 0);
		}

		var located = position.Anchor as ILocatedNode;
		if (located != null)
			return located.GetCoordinates(position.Offset);

		var frame = position.Anchor as IHasFrame;
		if (frame != null && position.Line != null)
		{
			// A frame anchor has no coordinates of its own. Default-kind frames search forward and
			// other kinds backward, starting one element away; the first non-frame ILocatedNode
			// found supplies coordinates with the same offset.
			int step = frame.Kind == default ? 1 : -1;
			foreach (IModelHolder node in EnumerateNodes(position.Line, position.Anchor, step, step))
			{
				if (!(node is IHasFrame))
				{
					var locatedNode = node as ILocatedNode;
					if (locatedNode != null)
						return locatedNode.GetCoordinates(position.Offset);
				}
			}
			return SourceCoordinates.Invalid;
		}
		return SourceCoordinates.Invalid;
	}

	/// <summary>
	/// Indexes the source list directly, not the visible list. Split then redirects into the
	/// folding owner, and the GetVisibleLines call first makes sure VisibleOwner values are
	/// current.
	/// </summary>
	public TextPosition ToPosition(SourceCoordinates coords)
	{
		GetVisibleLines();
		if (coords.Line >= 0 && coords.Line < _Lines.Count)
			return _Lines[coords.Line]?.Split(coords.CharOffset, ExpandMode.Default) ?? default(TextPosition);
		return default(TextPosition);
	}

	SourceLine GetLine(int index)
	{
		if (index >= 0 && index < _Lines.Count)
			return _Lines[index];
		return null;
	}

	/// <summary>
	/// Orders ranges by start position, and by end position when the starts are equal.
	/// </summary>
	public static int CompareRanges(IDocumentGroupBase first, IDocumentGroupBase second)
	{
		int result = first.Start.Position.CompareTo(second.Start.Position);
		if (result != 0)
			return result;
		return first.End.Position.CompareTo(second.End.Position);
	}

	/// <summary>
	/// The current top line is captured as a pending anchor before the list is dropped, so the next
	/// read restores the scroll position to that same line in the new layout.
	/// </summary>
	public void SetExpanded(bool expanded)
	{
		_Cursor.CaptureAnchor();
		_Expanded = expanded;
		_VisibleLines = null;
		RaiseLinesRebuilt();
	}

	void RaiseLinesRebuilt()
	{
		LinesRebuilt?.Invoke(this, new OptionsEventArgs(AccessRights.ContentChanged));
	}

	internal void Invalidate()
	{
		_VisibleLines = null;
		RaiseLinesRebuilt();
	}

	/// <summary>
	/// Selects the index space used everywhere: VisualIndex when true, Count2 when false, as
	/// GetIndexIn shows.
	/// </summary>
	bool IsExpandedView => _Expanded || _HasActiveSets;

	/// <summary>
	/// Returns the plain line list, or (if any augmentation affects the layout) the list of visible lines, rebuilding it if needed.
	/// </summary>
	IResultList GetVisibleLines()
	{
		// Plain view: the source list is returned directly, after a one-time reset of indices left
		// over from an earlier expanded build.
		if (!IsExpandedView)
		{
			if (_IndicesDirty)
			{
				for (int count = _Lines.Count, i = 0; i < count; i++)
				{
					_Lines[i].VisualIndex = i;
					_Lines[i].VisibleOwner = null;
				}
				_IndicesDirty = false;
			}
			return _Lines;
		}

		// Marked dirty because the expanded build writes VisualIndex and VisibleOwner on source
		// lines, and the plain view must undo that later.
		_IndicesDirty = true;
		if (_VisibleLines == null)
		{
			VisibleLine current = null;
			var list = new LineList();
			foreach (SourceLine line in _Lines)
			{
				ITextAnchor regionStart = null;
				foreach (ITextAnchor item in (line as IItemProvider)?.GetItems() ?? new ITextAnchor[0])
				{
					var group = item.Annotation as ILockedGroup;
					if (group != null)
					{
						if (group.IsLocked)
						{
							// A Single item marks a locked group's start. It opens a fold only if
							// no group is already open and the group ends on another, known line.
							// The text before it becomes a region, and the group owner element
							// stands in for the hidden content.
							if (item.Options == SelectionMode.Single)
							{
								if (current?.CurrentMarker == null)
								{
									IItemProvider endLine = group.End?.Line;
									if (endLine == null || endLine == line)
										continue;
									if (current == null)
										current = StartVisibleLine(list, line);
									current.CurrentMarker = group;
									current.AddRegion(line, regionStart, group.Start);
									regionStart = null;
									current.AddElement(group.Owner, null);
									continue;
								}
							}
							// A Multiple item marks a group's end. It closes only the group that
							// is currently open, and the text from the group end onward becomes
							// the start of the next region.
							if (item.Options == SelectionMode.Multiple)
							{
								if (item.Annotation == current?.CurrentMarker)
								{
									current.CurrentMarker = null;
									regionStart = group.End;
								}
							}
						}
					}
					else
					{
						// Anchors annotated with an IDocumentReader, outside an open group, insert
						// the reader's items as elements after the text up to the anchor. This
						// folds the line into a combined line even without any locked group.
						var reader = item.Annotation as IDocumentReader;
						if (reader != null && current?.CurrentMarker == null)
						{
							if (current == null)
								current = StartVisibleLine(list, line);
							current.AddRegion(line, regionStart, item);
							foreach (IIndexedNode node in DataExtensions.EnsureNotNull(reader.GetItems()))
								current.AddElement(node, reader.Attributes);
							regionStart = item;
						}
					}
				}

				// Adds the tail of the line, from the last anchor to the end, unless a group is
				// still open.
				if (regionStart != null && current != null && current.CurrentMarker == null)
					current.AddRegion(line, regionStart, null);

				// Folded lines get VisualIndex -1 and point to their combined line. current is
				// released once no group is open, so the next line starts a new entry.
				if (current != null)
				{
					line.VisualIndex = -1;
					line.VisibleOwner = current;
					current.AddChildLine(line);
					if (current.CurrentMarker == null)
						current = null;
				}
				else
				{
					// Unfolded lines are preceded by their layer lines and take their own list
					// position as VisualIndex.
					AppendLayerLines(list, line);
					line.VisualIndex = list.Count;
					line.VisibleOwner = null;
					list.Add(line);
				}
			}

			// The placeholder's layer lines, from fragments opened past the end of the document,
			// always close the list.
			AppendLayerLines(list, _Placeholder);
			_StatusHighlighter?.RebuildStatuses(list);
			_VisibleLines = list;
			_RebuildCount++;
			_Logger?.HandleValue(Capability.Debug, string.Format("Rebuilt {0} visible lines based on {1} logical lines (generation {2}).", list.Count, _Lines.Count, _RebuildCount));
		}
		return _VisibleLines;
	}

	/// <summary>
	/// The first folded line's layer lines come before the combined entry, matching how unfolded
	/// lines are laid out.
	/// </summary>
	VisibleLine StartVisibleLine(LineList list, SourceLine line)
	{
		AppendLayerLines(list, line);
		var visibleLine = new VisibleLine { VisualIndex = list.Count };
		list.Add(visibleLine);
		return visibleLine;
	}

	/// <summary>
	/// Nested lines from each ILayerSet fragment get a VisualIndex, but their VisibleOwner is left
	/// unchanged.
	/// </summary>
	void AppendLayerLines(LineList list, SourceLine line)
	{
		IEnumerable<LineToken> tokens = line.GetTokens(false);
		if (tokens != null)
		{
			foreach (ILayerSet layer in tokens.OfType<ILayerSet>())
			{
				foreach (SourceLine nested in DataExtensions.EnsureNotNull<IPositionMapper>(layer.Layers).OfType<SourceLine>())
				{
					nested.VisualIndex = list.Count;
					list.Add(nested);
				}
			}
		}
	}

	/// <summary>
	/// Acts only when the coordinates lie on a folded line outside every span its combined line
	/// covers, that is, in hidden text. It then unlocks each locked group open at that point.
	/// </summary>
	public void OnCoordinatesChanged(SourceCoordinates coords)
	{
		if (!IsOutsideRegion(coords))
			return;

		foreach (ILockedGroup group in DataExtensions.EnsureNotNull<ILockedGroup>(CollectOpenGroups(coords)))
			group.SetLocked(false, new EmptyContext());
	}

	/// <summary>
	/// Always false in the plain view and for lines that have no RegionMarker owner.
	/// </summary>
	bool IsOutsideRegion(SourceCoordinates coords)
	{
		if (IsExpandedView && coords.Line >= 0 && coords.Line < _Lines.Count)
		{
			SourceLine line = _Lines[coords.Line];
			var marker = line?.VisibleOwner as RegionMarker;
			if (marker != null)
				return !marker.Covers(line, coords);
		}
		return false;
	}

	List<ILockedGroup> CollectOpenGroups(SourceCoordinates coords)
	{
		var result = new List<ILockedGroup>();
		foreach (SourceLine line in _Lines)
		{
			IEnumerable<ITextAnchor> items = (line as IItemProvider)?.GetItems()?.Where(i => i.Annotation is ILockedGroup);
			bool isTargetLine = line.Count2 == coords.Line;
			if (items != null)
			{
				foreach (ITextAnchor item in items)
				{
					var group = item.Annotation as ILockedGroup;
					if (group != null && group.IsLocked)
					{
						// Anchors at or after the target column on the target line are not yet
						// open at that point, so the walk stops before them.
						if (isTargetLine && item.Position.CharOffset >= coords.CharOffset)
							return result;
						if (item.Options == SelectionMode.Single)
							result.Add(group);
						else if (item.Options == SelectionMode.Multiple)
						{
							if (result.LastOrDefault() == group)
								result.RemoveAt(result.Count - 1);
							else
								result.Remove(group);
						}
					}
				}
			}
			if (isTargetLine)
				return result;
		}
		// Returned when no line's Count2 equals the target line; the caller wraps the result in
		// EnsureNotNull.
		return null;
	}

	/// <summary>
	/// Reuses the first null slot left by a disposed set. The slot number is also the fragment
	/// index the set uses on every line.
	/// </summary>
	public ISessionManager CreateAugmentation(EditorDocument document)
	{
		int? freeSlot = DataExtensions.IndexOf(_AugmentationSets, s => s == null);
		int slot = freeSlot ?? _AugmentationSets.Count;
		var set = new AugmentationSet(this, slot, document);
		if (slot == _AugmentationSets.Count)
			_AugmentationSets.Add(set);
		else
			_AugmentationSets[slot] = set;
		return set;
	}

	public void NotifyLinesAdded(IEnumerable<SourceLine> lines)
	{
		_StatusHighlighter?.ApplyStatusLines(lines);
	}

	/// <summary>
	/// Drops the visible list and marks the set as affecting layout; any ISessionManager other than
	/// AugmentationSet throws.
	/// </summary>
	internal static void CommitAugmentation(ISessionManager manager)
	{
		(manager as AugmentationSet ?? throw new Exception("Unsupported augmentation set")).ForceRefresh();
	}

	/// <summary>
	/// A null source gives null; otherwise the wrapper maps source line indices to visible indices
	/// while the expanded view is active.
	/// </summary>
	public ScrollBarTags<T> ConvertEnum<T>(IHighlightSource<T> source) where T : struct, Enum
	{
		if (source == null)
			return null;
		return new EnumHighlighter<T>(this, source);
	}

	internal ScrollBarTags<T> CreateStaticHighlights<T>() where T : struct, Enum
	{
		return new StaticHighlighter<T>(this);
	}

	public ScrollBarTags<TextLineStatusKind> StatusHighlights => _StatusHighlighter;

	public event EventHandler<OptionsEventArgs> LinesRebuilt;

	/// <summary>
	/// The setter raises LinesRebuilt even when the value does not change.
	/// </summary>
	public IDocumentLoader Anchor
	{
		get
		{
			return _Anchor;
		}
		set
		{
			_Anchor = value;
			RaiseLinesRebuilt();
		}
	}

	class LineList : List<SourceLine>, IResultList
	{
		/// <summary>
		/// Overwrites the overlapping part, then inserts or removes the difference. Example: start
		/// 4, 3 removed, 1 inserted overwrites index 4 and removes the two entries starting at 5.
		/// </summary>
		public void ReplaceRange(int start, int removedCount, SourceLine[] inserted)
		{
			int insertedCount = inserted.Length;
			int common = Math.Min(removedCount, insertedCount);
			for (int i = 0; i < common; i++)
				this[start + i] = inserted[i];

			if (insertedCount > removedCount)
			{
				InsertRange(start + common, inserted.Skip(common).ToArray());
				return;
			}
			if (insertedCount < removedCount)
				RemoveRange(start + insertedCount, removedCount - insertedCount);
		}
	}

	/// <summary>
	/// _Position is the top line's index in the current index space, truncated to int when read.
	/// _PendingAnchor is a line to scroll back to; it is applied lazily before positions are read,
	/// so a rebuild in between does not lose it.
	/// </summary>
	class CaretCursor : IScrollState
	{
		PageCache _Owner;
		double _Position;
		IEditorLine _PendingAnchor;

		public CaretCursor(PageCache owner)
		{
			_Owner = owner;
		}

		/// <summary>
		/// Reports the total number of lines in the current list, which rebuilds it if needed.
		/// </summary>
		public double Offset => _Owner.GetVisibleLines().Count;

		/// <summary>
		/// An out-of-range position falls back to the last line, or null for an empty list.
		/// </summary>
		public IEditorLine Anchor
		{
			get
			{
				int index = (int)_Position;
				IResultList lines = _Owner.GetVisibleLines();
				if (index >= 0 && index < lines.Count)
					return lines[index];
				return lines.LastOrDefault();
			}
		}

		/// <summary>
		/// Returns the Count2 of the first line at or after the position whose Count2 is not
		/// negative, or "0" when there is none.
		/// </summary>
		public string Label
		{
			get
			{
				IResultList lines = _Owner.GetVisibleLines();
				for (int i = (int)_Position; i < lines.Count; i++)
				{
					int lineNumber = lines[i].Count2;
					if (lineNumber >= 0)
						return lineNumber.ToString();
				}
				return 0.ToString();
			}
			set
			{
				int index;
				// The setter only stores a pending anchor for a valid source index; the position
				// changes on the next ApplyPendingAnchor.
				if (int.TryParse(value, out index) && index >= 0 && index < _Owner._Lines.Count)
					_PendingAnchor = _Owner._Lines[index];
			}
		}

		/// <summary>
		/// True only when the position is exactly 0, after any pending anchor is applied.
		/// </summary>
		public bool CanScroll
		{
			get
			{
				ApplyPendingAnchor();
				return _Position == 0d;
			}
		}

		double IScrollState.Zoom
		{
			get
			{
				ApplyPendingAnchor();
				return _Position;
			}
			set
			{
				_Position = value;
			}
		}

		public void ApplyScroll(StepCounter counter)
		{
			ApplyPendingAnchor();
		}

		/// <summary>
		/// Interlocked.Exchange takes and clears the anchor in one step, so it is consumed once. A
		/// line with a valid index in the current space is used directly.
		/// </summary>
		public void ApplyPendingAnchor()
		{
			var line = Interlocked.Exchange(ref _PendingAnchor, null) as SourceLine;
			if (line == null)
				return;

			IResultList lines = _Owner.GetVisibleLines();
			int index = line.GetIndexIn(_Owner);
			if (index >= 0 && index < lines.Count)
			{
				_Position = index;
				return;
			}

			// A folded anchor has VisualIndex -1, so the scan picks the first entry whose Count2
			// is at least the anchor's. Example: anchor 12 folded into an entry whose Count2 is 10
			// lands on the entry after that fold. A Count2 of 0 or less leaves the position
			// unchanged.
			int lineNumber = line.Count2;
			if (lineNumber <= 0)
				return;

			for (int i = 0; i < lines.Count; i++)
			{
				index = lines[i].Count2;
				if (index >= lineNumber)
				{
					_Position = i;
					return;
				}
			}
		}

		/// <summary>
		/// An explicit scroll clears the pending anchor so it cannot override this position later.
		/// Only SourceLine targets are handled.
		/// </summary>
		public void ScrollTo(IEditorLine line, int delta)
		{
			var sourceLine = line as SourceLine;
			if (sourceLine != null)
			{
				_PendingAnchor = null;
				IResultList lines = _Owner.GetVisibleLines();
				int index = sourceLine.GetIndexIn(_Owner) + delta;
				if (index < 0)
					index = 0;
				// The upper clamp is Count, not Count-1; the Anchor getter then falls back to the
				// last line.
				if (index >= lines.Count)
					index = lines.Count;
				_Position = index;
			}
		}

		/// <summary>
		/// An anchor that is already pending is kept, so several layout changes before it is
		/// applied still restore the original line.
		/// </summary>
		internal void CaptureAnchor()
		{
			if (_PendingAnchor == null)
				_PendingAnchor = Anchor;
		}
	}

	/// <summary>
	/// Base for document lines, combined lines and the placeholder. It holds per-slot fragments
	/// from augmentations and both index spaces.
	/// </summary>
	public abstract class SourceLine : IEditorLine, ICounter
	{
		int _LineNumber;
		LineAttributes _Attributes;
		IEditorLine _Next;
		SourceLine _VisibleOwner;
		CompactArray<LineToken> _Fragments;
		Severity2 _Owner;
		/// <summary>
		/// Stays -1 until a build assigns it, and is set back to -1 while the line is folded.
		/// </summary>
		int _VisualIndex = -1;

		public abstract IList<IIndexedNode> GetElements();

		public virtual int Count2
		{
			get
			{
				return _LineNumber;
			}
			internal set
			{
				_LineNumber = value;
			}
		}

		public LineAttributes Attributes
		{
			get
			{
				return _Attributes;
			}
			set
			{
				_Attributes = value;
			}
		}

		public virtual string Text => string.Format("{0}", Count2 + 1);

		public virtual IEditorLine Next
		{
			get
			{
				return _Next;
			}
			internal set
			{
				_Next = value;
			}
		}

		/// <summary>
		/// Converts a column into an element and offset on the folding owner if there is one,
		/// summing element Index values as lengths. An empty element list gives offset 0 with no
		/// anchor.
		/// </summary>
		public TextPosition Split(int column, ExpandMode mode = ExpandMode.Default)
		{
			SourceLine target = VisibleOwner ?? this;
			IList<IIndexedNode> elements = target.GetElements();
			if (elements.Count == 0)
				return new TextPosition(target, null, 0);

			int offset = 0;
			for (int i = 0; i < elements.Count; i++)
			{
				IIndexedNode element = elements[i];
				// PreferNext returns the element at which the running offset has already reached
				// the column, so a boundary position attaches to the following element.
				if (mode == ExpandMode.PreferNext && offset >= column)
					return new TextPosition(target, element, column - offset);

				// At an exact boundary, a default-kind frame element is chosen before its length
				// is counted.
				if (offset == column)
				{
					var frame = element as IHasFrame;
					if (frame != null && frame.Kind == default)
						return new TextPosition(target, element, column - offset);
				}

				offset += element.Index;
				// Default mode returns the element whose span contains the column. Example:
				// elements of Index 3 and 4 with column 5 give the second element at offset 5-3=2.
				if (mode == default(ExpandMode) && offset >= column)
					return new TextPosition(target, element, column - (offset - element.Index));

				// A column past the end maps to the end of the last element.
				if (i == elements.Count - 1)
					return new TextPosition(target, element, element.Index);
			}
			return default(TextPosition);
		}

		public int GetLineIndex(bool visual)
		{
			if (visual)
				return VisualIndex;
			return Count2;
		}

		public int GetIndexIn(PageCache cache) => GetLineIndex(cache.IsExpandedView);

		public int TrailingWidth => (GetElements().LastOrDefault() as TextElement)?.EndColumn ?? 0;

		/// <summary>
		/// The getter is protected; other code reads the value through GetLineIndex(true).
		/// </summary>
		public int VisualIndex
		{
			protected get
			{
				return _VisualIndex;
			}
			set
			{
				_VisualIndex = value;
			}
		}

		internal SourceLine VisibleOwner
		{
			get
			{
				return _VisibleOwner;
			}
			set
			{
				_VisibleOwner = value;
			}
		}

		/// <summary>
		/// Returns the fragments by slot with empty slots skipped; nested is ignored here and only
		/// matters for combined lines.
		/// </summary>
		public virtual IEnumerable<LineToken> GetTokens(bool nested)
		{
			CompactArray<LineToken> fragments = _Fragments;
			if (fragments == null)
				return null;
			return DataExtensions.WhereNotNull<LineToken>(fragments);
		}

		public virtual TextLineStatusKind Status => TextLineStatusKind.None;

		public Severity2 Owner
		{
			get
			{
				return _Owner;
			}
			private set
			{
				_Owner = value;
			}
		}

		internal void AddFlag(Severity2 flag)
		{
			Owner |= flag;
		}

		/// <summary>
		/// The compact array is created on first use, and the slot is the augmentation set's slot
		/// number.
		/// </summary>
		internal void SetFragment(int slot, LineToken fragment)
		{
			(_Fragments ?? (_Fragments = new CompactArray<LineToken>(1024, 4, 3))).ProvideSlot(slot) = fragment;
		}

		/// <summary>
		/// Slots outside the current array length are ignored, which also covers lines that never
		/// received a fragment.
		/// </summary>
		internal void ClearFragment(int slot)
		{
			if (slot >= 0 && slot < (_Fragments?.Length ?? 0))
				_Fragments[slot] = null;
		}
	}

	/// <summary>
	/// Only holds fragments for line indices past the end of the document and supplies their layer
	/// lines; requesting its elements throws.
	/// </summary>
	class PlaceholderLine : SourceLine
	{
		public override IList<IIndexedNode> GetElements()
		{
			throw new NotSupportedException();
		}
	}

	/// <summary>
	/// A line that stands in for folded source lines. Covers tells whether coordinates fall in its
	/// visible text, Reset drops cached elements and status, and Release drops only the cached
	/// status.
	/// </summary>
	internal abstract class RegionMarker : SourceLine
	{
		public abstract bool Covers(SourceLine line, SourceCoordinates coords);
		public abstract void Reset();
		public abstract void Release();
	}

	/// <summary>
	/// A visible line combining the contents of several source lines that belong to a folded region.
	/// </summary>
	internal class VisibleLine : RegionMarker, IItemProvider, IEditorLine, IEntryProvider
	{
		/// <summary>
		/// Cached maximum of the child statuses; Reset and Release clear it.
		/// </summary>
		TextLineStatusKind? _Status;
		/// <summary>
		/// The locked group that is still open while the build is filling this line; the build uses
		/// it to decide whether the next source line joins this entry.
		/// </summary>
		ILockedGroup _CurrentMarker;
		List<LineGroup> _Groups;
		/// <summary>
		/// Cached element list built from _Spans; Reset clears it, so a later GetElements call
		/// rebuilds it.
		/// </summary>
		List<IIndexedNode> _Elements;
		List<MarkerSpan> _Spans = new List<MarkerSpan>();
		List<SourceLine> _Lines = new List<SourceLine>();
		/// <summary>
		/// Every folded source line, including hidden middle lines that contribute no region;
		/// _Lines holds only lines that contribute text.
		/// </summary>
		List<SourceLine> _ChildLines = new List<SourceLine>();

		/// <summary>
		/// Takes Count2 from the first contributing line; the setter is ignored, so the value
		/// always follows that line.
		/// </summary>
		public override int Count2
		{
			get
			{
				return _Lines.FirstOrDefault()?.Count2 ?? 0;
			}
			internal set
			{
			}
		}

		public override IEditorLine Next
		{
			get
			{
				return _Lines.FirstOrDefault()?.Next;
			}
			internal set
			{
			}
		}

		/// <summary>
		/// Reset clears both caches. Release, called from status copying, clears only the status,
		/// so element lists survive status updates.
		/// </summary>
		public override void Reset()
		{
			_Elements = null;
			_Status = null;
		}

		public override void Release()
		{
			_Status = null;
		}

		/// <summary>
		/// Takes the highest child status by enum order, and caches it until Reset or Release.
		/// </summary>
		public override TextLineStatusKind Status
		{
			get
			{
				if (!_Status.HasValue)
				{
					TextLineStatusKind status = TextLineStatusKind.None;
					foreach (SourceLine line in _ChildLines)
					{
						if (line.Status > status)
							status = line.Status;
					}
					_Status = status;
				}
				return _Status.GetValueOrDefault();
			}
		}

		public ILockedGroup CurrentMarker
		{
			get
			{
				return _CurrentMarker;
			}
			set
			{
				_CurrentMarker = value;
			}
		}

		/// <summary>
		/// Element spans that share one flag in a row form a LineGroup from their first to their
		/// last element. Groups whose flag is not set are recorded for GetGroups and keep their
		/// elements. Elements under a set flag are left out.
		/// </summary>
		public override IList<IIndexedNode> GetElements()
		{
			if (_Elements == null)
			{
				_Elements = new List<IIndexedNode>();
				_Groups = null;
				LineGroup group = null;
				foreach (MarkerSpan span in _Spans)
				{
					if (span.Element != null)
					{
						if (span.Flag != group?.Flags)
						{
							group = null;
							if (span.Flag != null)
							{
								group = new LineGroup(span.Flag, span.Element);
								if (!span.Flag.IsSet)
									(_Groups ?? (_Groups = new List<LineGroup>())).Add(group);
							}
						}
						else if (group != null)
							group.Target = span.Element;

						if (group?.Flags.IsSet != true)
							_Elements.Add(span.Element);
					}
					else if (span.Line != null)
					{
						group = null;
						// A region span copies the line's elements from the first TextElement
						// starting at or after the start offset, and stops at the first one
						// starting at or after the end offset. Nodes that are not TextElements are
						// copied once the region has begun.
						int start = span.Start?.Position.CharOffset ?? 0;
						int end = span.End?.Position.CharOffset ?? int.MaxValue;
						bool inside = false;
						foreach (IIndexedNode node in span.Line.GetElements())
						{
							var element = node as TextElement;
							if (element != null)
							{
								if (element.StartOffset >= start)
									inside = true;
								if (element.StartOffset >= end)
									break;
							}
							if (inside)
								_Elements.Add(node);
						}
					}
				}
			}
			return _Elements;
		}

		/// <summary>
		/// Matches only region spans of the given line whose Count2 equals the coordinates' line.
		/// </summary>
		public override bool Covers(SourceLine line, SourceCoordinates coords)
		{
			foreach (MarkerSpan span in _Spans)
			{
				if (span.Line == line && coords.Line == line.Count2)
				{
					// A missing start covers from column 0 and a missing end to the end of the
					// line; both bounds are inclusive.
					int start = span.Start?.Position.CharOffset ?? -1;
					if (start < 0)
						start = 0;
					int end = span.End?.Position.CharOffset ?? -1;
					if (end < 0)
						end = int.MaxValue;
					if (coords.CharOffset >= start && coords.CharOffset <= end)
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// A line is recorded only if it differs from the last one, so several regions of one line
		/// add it once.
		/// </summary>
		public void AddRegion(SourceLine line, ITextAnchor start, ITextAnchor end)
		{
			if (line != _Lines?.LastOrDefault())
				_Lines.Add(line);
			_Spans.Add(new MarkerSpan { Line = line, Start = start, End = end });
		}

		public void AddElement(IIndexedNode element, IHasFlag flag = null)
		{
			if (element == null)
				return;
			_Spans.Add(new MarkerSpan { Element = element, Flag = flag });
		}

		public IEnumerable<ITextAnchor> GetItems()
		{
			// Collects the anchors of every contributing line, so the folded text keeps its
			// anchors in order.
			return _Lines.OfType<IItemProvider>().SelectMany(p => DataExtensions.EnsureNotNull(p.GetItems()));
		}

		public IEnumerable<IConnectionPair> GetGroups()
		{
			return _Groups?.ToArray();
		}

		internal void AddChildLine(SourceLine line)
		{
			_ChildLines.Add(line);
		}

		/// <summary>
		/// A non-nested request uses only the first child's tokens, which is how the build finds
		/// the layer lines placed before the entry; a nested request merges the tokens of all
		/// children.
		/// </summary>
		public override IEnumerable<LineToken> GetTokens(bool nested)
		{
			if (!nested)
				return _ChildLines?.FirstOrDefault()?.GetTokens(nested) ?? new LineToken[0];
			return _ChildLines.SelectMany(l => DataExtensions.EnsureNotNull(l.GetTokens(nested)));
		}

		class LineGroup : IConnectionPair
		{
			readonly IHasFlag _Flag;
			readonly IIndexedNode _First;
			IIndexedNode _Last;

			public IHasFlag Flags => _Flag;

			public IIndexedNode Source => _First;

			public IIndexedNode Target
			{
				get
				{
					return _Last;
				}
				set
				{
					_Last = value;
				}
			}

			public LineGroup(IHasFlag flag, IIndexedNode element)
			{
				_Flag = flag;
				_First = Target = element;
			}
		}

		struct MarkerSpan
		{
			public SourceLine Line;
			public ITextAnchor Start;
			public ITextAnchor End;
			public IIndexedNode Element;
			public IHasFlag Flag;
		}
	}

	/// <summary>
	/// Offset and Column of -1 mark an element that is not yet attached; IsAttached checks both.
	/// </summary>
	internal struct ElementSite
	{
		public IEditorLine Line;
		public int Offset;
		public int Column;

		public ElementSite(IEditorLine line)
		{
			Line = line;
			Offset = Column = 0;
		}

		public bool IsAttached => Offset >= 0 && Column >= 0;

		public override string ToString()
		{
			return string.Format("(off={0}, col={1})", Offset, Column);
		}
	}

	/// <summary>
	/// Index serves as the element's length in text offsets, as EndOffset shows, and Width is its
	/// length in columns. Reading Site, and every offset or column derived from it, throws until
	/// the element is attached.
	/// </summary>
	internal abstract class TextElement : IIndexedNode, IModelHolder, ILocatedNode
	{
		protected readonly ISessionBase _Session;
		readonly string _Name;
		ModelData _Model;
		/// <summary>
		/// Starts detached, so the Site getter throws until a site is assigned.
		/// </summary>
		ElementSite _Site = new ElementSite { Offset = -1, Column = -1 };

		public abstract int Index { get; }
		public abstract int Width { get; }
		public abstract TextElement Slice(int start, int length);

		public string Name => _Name;

		public Severity2 Owner => _Site.Line?.Owner ?? Severity2.Info;

		public ModelData Model
		{
			get
			{
				return _Model;
			}
			set
			{
				_Model = value;
			}
		}

		internal ElementSite Site
		{
			get
			{
				if (!_Site.IsAttached)
					throw new InvalidOperationException("The element is not attached to a site yet");
				return _Site;
			}
			set
			{
				_Site = value;
			}
		}

		/// <summary>
		/// When the session is an EditorDocument, its counter of created elements goes up.
		/// </summary>
		public TextElement(ISessionBase session, string name)
		{
			_Session = session;
			var document = _Session as EditorDocument;
			if (document != null)
				document.createdElements++;
			_Name = name;
		}

		public int StartOffset => Site.Offset;

		public int StartColumn => Site.Column;

		/// <summary>
		/// Example: attached at offset 10 with Index 3 gives EndOffset 13.
		/// </summary>
		public int EndOffset => StartOffset + Index;

		public int EndColumn => StartColumn + Width;

		public SourceCoordinates GetCoordinates(int offset)
		{
			var line = Site.Line as SourceLine;
			if (line != null)
				return new SourceCoordinates(line.Count2, StartOffset + offset);
			return SourceCoordinates.Invalid;
		}

		internal virtual TextElement Clone()
		{
			return (TextElement)MemberwiseClone();
		}
	}

	/// <summary>
	/// Stores only a column, so a position taken in one layout can be found again in another.
	/// </summary>
	class PositionMapper : IOptionalLookup
	{
		int _Column;

		public PositionMapper(int column)
		{
			_Column = column;
		}

		/// <summary>
		/// Non-SourceLine targets give null, and an empty element list gives offset 0.
		/// </summary>
		public TextPosition? TryFind(IEditorLine line)
		{
			var sourceLine = line as SourceLine;
			if (sourceLine == null)
				return null;

			IList<IIndexedNode> elements = sourceLine.GetElements();
			if (elements.Count == 0)
				return new TextPosition(line, null, 0);

			foreach (TextElement element in elements.OfType<TextElement>())
			{
				// The first element whose end column reaches the stored column wins. Styled
				// elements get the exact offset; other elements get 0 at their start column, or 1
				// anywhere else.
				if (element.EndColumn >= _Column)
				{
					if (element is IStyledElement)
						return new TextPosition(line, element, _Column - element.StartColumn);
					if (_Column == element.StartColumn)
						return new TextPosition(line, element, 0);
					return new TextPosition(line, element, 1);
				}
			}
			// A column beyond every element maps to the end of the last element.
			return new TextPosition(line, elements.LastOrDefault(), elements.LastOrDefault().Index);
		}
	}

	public class EmptyContext : LockContext
	{
	}

	/// <summary>
	/// Manages the fragments that a single augmentation attaches to the document lines.
	/// </summary>
	class AugmentationSet : ISessionManager, IDisposable
	{
		PageCache _Owner;
		readonly int _Slot;
		readonly EditorDocument _Document;
		/// <summary>
		/// Once set, it stays set for the life of this set and keeps the owner's _HasActiveSets
		/// true until disposal.
		/// </summary>
		bool _AffectsLayout;
		bool _RefreshPending;
		/// <summary>
		/// Depth of open BeginScope calls; while it is not zero, refresh requests are only recorded
		/// in _RefreshPending.
		/// </summary>
		int _ScopeDepth;
		HashSet<IDisposable> _Registrations;
		IDocumentLoader _Loader;
		EditorDocument _DocumentCopy;

		public AugmentationSet(PageCache owner, int slot, EditorDocument document)
		{
			_Owner = owner;
			_Slot = slot;
			_Document = document;
		}

		/// <summary>
		/// An ILayerSet fragment changes the layout and triggers a refresh. Negative lines are
		/// ignored, and lines past the end store the fragment on the placeholder.
		/// </summary>
		public void Open(int line, LineToken fragment)
		{
			if (fragment is ILayerSet)
				MarkLayoutAffected();
			if (line >= 0)
			{
				if (line >= _Owner._Lines.Count)
				{
					_Owner._Placeholder.SetFragment(_Slot, fragment);
					return;
				}
				_Owner._Lines[line]?.SetFragment(_Slot, fragment);
			}
		}

		public void Open(IPositionMapper mapper, LineToken fragment)
		{
			var line = mapper as SourceLine;
			if (line != null)
				line.SetFragment(_Slot, fragment);
		}

		void MarkLayoutAffected()
		{
			if (!_AffectsLayout)
				_Owner._HasActiveSets = true;
			_AffectsLayout = true;
			RequestRefresh();
		}

		/// <summary>
		/// A lockable target affects layout. The created anchor is registered so it is disposed
		/// together with this set.
		/// </summary>
		public void Navigate(ISelectionManager selection, SourceCoordinates coords, IOptionNode target)
		{
			if (target is ILockable)
				MarkLayoutAffected();
			ITextAnchor session = (selection as EditorDocument ?? throw new Exception("Unsupported document object")).CreateAnchorCore(coords, SelectionMode.None, target);
			Register(session);
		}

		/// <summary>
		/// Outside any scope it drops the visible list and raises LinesRebuilt at once.
		/// </summary>
		void RequestRefresh()
		{
			if (_ScopeDepth != 0)
			{
				_RefreshPending = true;
				return;
			}
			_Owner._VisibleLines = null;
			_Owner.RaiseLinesRebuilt();
		}

		/// <summary>
		/// Scopes nest. Only the outermost dispose refreshes, and only if a refresh was requested
		/// inside it or refresh is true. Example: two nested scopes with one Open of a layer set
		/// inside refresh once, when the outer scope closes.
		/// </summary>
		public IDisposable BeginScope(bool refresh = true)
		{
			_ScopeDepth++;
			return new DisposeHelper(() =>
			{
				if (--_ScopeDepth == 0 && (_RefreshPending || refresh))
				{
					RequestRefresh();
					_RefreshPending = false;
				}
			});
		}

		public void Register(IDisposable item)
		{
			(_Registrations ?? (_Registrations = new HashSet<IDisposable>())).Add(item);
		}

		/// <summary>
		/// Frees this set's slot first. The trim below removes the trailing nulls, so disposing C
		/// in [A, null, C] leaves [A].
		/// </summary>
		public void Dispose()
		{
			DisposeHelper.Dispose(ref _DocumentCopy);
			_Owner._AugmentationSets[_Slot] = null;
			int last = _Owner._AugmentationSets.Count - 1;
			while (last >= 0 && _Owner._AugmentationSets[last] == null)
				last--;
			_Owner._AugmentationSets.RemoveRange(last + 1, _Owner._AugmentationSets.Count - (last + 1));

			// Clears this slot's fragment from every source line and from the placeholder, so a
			// later set reusing the slot starts empty.
			foreach (SourceLine line in _Owner._Lines)
				line.ClearFragment(_Slot);
			_Owner._Placeholder.ClearFragment(_Slot);

			DisposeHelper.DisposeEnumerable(ref _Registrations);
			// Recomputed from the remaining sets, so the view returns to plain only when no set
			// still affects layout.
			_Owner._HasActiveSets = _Owner._AugmentationSets.Any(s => s != null && s._AffectsLayout);
			if (_Owner.Anchor == _Loader)
				_Owner.Anchor = null;
			if (_AffectsLayout)
				_Owner._VisibleLines = null;
			_Owner.RaiseLinesRebuilt();
		}

		public void Close(IDocumentLoader loader)
		{
			_Owner.Anchor = _Loader = loader;
		}

		/// <summary>
		/// Strict resets the cached elements and status of each combined line, Buffered drops the
		/// whole list, and Cached advances the generation that StaticHighlighter watches;
		/// LinesRebuilt is raised in every case.
		/// </summary>
		public void SetOptions(ReadOptions options)
		{
			if ((options & ReadOptions.Strict) != 0)
			{
				foreach (VisibleLine line in DataExtensions.EnsureNotNull<SourceLine>(_Owner._VisibleLines).OfType<VisibleLine>())
					line.Reset();
			}
			if ((options & ReadOptions.Buffered) != 0)
				_Owner._VisibleLines = null;
			if ((options & ReadOptions.Cached) != 0)
				_Owner._CacheGeneration++;
			_Owner.RaiseLinesRebuilt();
		}

		/// <summary>
		/// Only one copy per set is allowed; a second call throws.
		/// </summary>
		public IFullSession GetState()
		{
			if (_DocumentCopy != null)
				throw new Exception("This augmentation set already has an original document copy");
			return (_DocumentCopy = _Document.CloneDocument()) as IFullSession;
		}

		/// <summary>
		/// Requires the copy made by GetState, and throws for a source line index outside the list.
		/// </summary>
		public void Resize(int lineIndex, int target)
		{
			if (_DocumentCopy == null)
				throw new InvalidOperationException("Call CreateDetachedDocumentCopy before calling this method.");
			SourceLine line = _Owner.GetLine(lineIndex) ?? throw new IndexOutOfRangeException(string.Format("Invalid line index {0} out of {1}", lineIndex, _Owner._Lines.Count));
			_DocumentCopy.LinkLine(target, line);
		}

		public void ForceRefresh()
		{
			_Owner._VisibleLines = null;
			MarkLayoutAffected();
		}
	}

	/// <summary>
	/// Provides the line status highlighting for both the plain and the visible line list.
	/// </summary>
	class StatusHighlighter : ScrollBarTags<TextLineStatusKind>, IHighlightSource<TextLineStatusKind>
	{
		PageCache _Owner;
		/// <summary>
		/// Advanced on every map change; consumers compare it to decide whether to re-read the
		/// blocks.
		/// </summary>
		int _Generation;
		RunMap<TextLineStatusKind> _LogicalStatuses = new RunMap<TextLineStatusKind>();
		RunMap<TextLineStatusKind> _VisualStatuses = new RunMap<TextLineStatusKind>();

		public StatusHighlighter(PageCache owner)
		{
			_Owner = owner;
		}

		/// <summary>
		/// XORs one high bit that depends on the view mode, so switching views changes the value
		/// even when the counter has not moved.
		/// </summary>
		int IHighlightSource<TextLineStatusKind>.Generation => _Generation ^ (_Owner.IsExpandedView ? 0x40000000 : 0);

		public IEnumerable<EnumRange<TextLineStatusKind>> GetHighlightBlocks()
		{
			RunMap<TextLineStatusKind> map = _Owner.IsExpandedView ? _VisualStatuses : _LogicalStatuses;
			foreach (RunMap<TextLineStatusKind>.Run run in map.GetRuns())
				yield return new EnumRange<TextLineStatusKind>(run.Value, run.Start, run.Length);
		}

		/// <summary>
		/// Groups lines with consecutive indices into runs, each written with one ReplaceRange.
		/// Example: indices 3, 4 and 7 give runs [3..4] and [7]. Lines with a negative index in the
		/// chosen space are skipped.
		/// </summary>
		static int CopyStatuses(IEnumerable<SourceLine> lines, RunMap<TextLineStatusKind> map, bool visual)
		{
			int start = -1;
			var statuses = new List<TextLineStatusKind>();
			int hiddenLines = 0;
			foreach (SourceLine line in lines)
			{
				int index = line.GetLineIndex(visual);
				if (index >= 0)
				{
					// In logical mode this counts folded lines, telling the caller that the visual
					// map cannot be patched line by line.
					if (!visual && line.GetLineIndex(true) < 0)
						hiddenLines++;

					TextLineStatusKind status = line.Status;
					if (statuses.Count == 0)
					{
						start = index;
						statuses.Add(status);
					}
					else if (index == start + statuses.Count)
						statuses.Add(status);
					else
					{
						map.ReplaceRange(start, statuses.Count, statuses.ToArray());
						start = index;
						statuses.Clear();
						statuses.Add(status);
					}
					(line.VisibleOwner as RegionMarker)?.Release();
				}
			}
			if (statuses.Count > 0)
				map.ReplaceRange(start, statuses.Count, statuses.ToArray());
			return hiddenLines;
		}

		/// <summary>
		/// If any updated line is folded, the visual statuses are reloaded from the whole list when
		/// it exists. Otherwise the same lines patch the visual map at their VisualIndex.
		/// </summary>
		public void ApplyStatusLines(IEnumerable<SourceLine> lines)
		{
			if (CopyStatuses(lines, _LogicalStatuses, false) > 0)
			{
				if (_Owner._VisibleLines != null)
					RebuildStatuses(_Owner._VisibleLines);
			}
			else
				CopyStatuses(lines, _VisualStatuses, true);
			_Generation++;
		}

		/// <summary>
		/// A null item collection reloads everything when ResetRequired is set. Otherwise each
		/// listed line is updated only if it still sits at index Count2 in the source list.
		/// </summary>
		internal void OnLinesUpdated(ItemsChangedEventArgs e)
		{
			if (e.Items == null)
			{
				if (e.ResetRequired)
					InitializeStatuses();
			}
			else
			{
				foreach (SourceLine line in e.Items)
				{
					if (e.ResetRequired && _Owner.GetLine(line.Count2) == line)
						_LogicalStatuses.SetAt(line.Count2, line.Status);
				}
			}
			_Generation++;
		}

		/// <summary>
		/// Replaces the removed count with the inserted statuses at the first inserted line's
		/// index, but only while that line is still in the source list at its Count2.
		/// </summary>
		internal void OnLineStatusUpdated(TextChangeEventArgs e)
		{
			if (_Owner.GetLine(e.InsertedLines[0].Count2) == e.InsertedLines[0])
			{
				_LogicalStatuses.ReplaceRange(e.InsertedLines[0].Count2, e.RemovedCount, DataExtensions.ArraySelect(e.InsertedLines, l => l.Status));
				_Generation++;
			}
		}

		/// <summary>
		/// Only non-default statuses are loaded, so lines without a status leave gaps between runs.
		/// </summary>
		internal void RebuildStatuses(LineList lines)
		{
			_VisualStatuses.LoadFrom(Enumerable.Range(0, lines.Count)
				.Select(i => new KeyValuePair<int, TextLineStatusKind>(i, lines[i].Status))
				.Where(p => p.Value != default(TextLineStatusKind)));
			_Generation++;
		}

		internal void InitializeStatuses()
		{
			_LogicalStatuses.LoadFrom(Enumerable.Range(0, _Owner._Lines.Count)
				.Select(i => new KeyValuePair<int, TextLineStatusKind>(i, _Owner._Lines[i].Status))
				.Where(p => p.Value != default(TextLineStatusKind)));
			_Generation++;
		}

		public void SetLineStatus(SourceLine line)
		{
			_VisualStatuses.SetAt(line.GetIndexIn(_Owner), line.Status);
			_Generation++;
		}

		internal void SetStatusRange(int start, int count, TextLineStatusKind[] statuses)
		{
			_VisualStatuses.ReplaceRange(start, count, statuses);
			_Generation++;
		}
	}

	/// <summary>
	/// Translates the highlighting of logical lines into visible line indices.
	/// </summary>
	class EnumHighlighter<T> : ScrollBarTags<T>, IHighlightSource<T> where T : struct, Enum
	{
		PageCache _Owner;
		IHighlightSource<T> _Source;
		IEqualityComparer<T> _Comparer = EqualityComparer<T>.Default;

		public EnumHighlighter(PageCache owner, IHighlightSource<T> source)
		{
			_Owner = owner;
			_Source = source;
		}

		public int Generation => _Source.Generation;

		public IEnumerable<EnumRange<T>> GetHighlightBlocks()
		{
			if (!_Owner.IsExpandedView)
				return _Source.GetHighlightBlocks();
			return EnumerateVisualBlocks();
		}

		/// <summary>
		/// A folded line maps to its combined line's index, so several source lines can share one
		/// visual index; -1 is returned for indices outside the list.
		/// </summary>
		int ToVisualIndex(int lineIndex)
		{
			SourceLine line = _Owner.GetLine(lineIndex);
			if (line == null)
				return -1;
			SourceLine owner = line.VisibleOwner;
			if (owner != null)
				return owner.GetLineIndex(true);
			return line.GetLineIndex(true);
		}

		IEnumerable<EnumRange<T>> EnumerateVisualBlocks()
		{
			var current = new EnumRange<T>(default(T), 0, 0);
			foreach (EnumRange<T> block in _Source.GetHighlightBlocks())
			{
				for (int line = block.Start; line < block.End; line++)
				{
					int visualIndex = ToVisualIndex(line);
					if (current.Length != 0 && current.End == visualIndex && _Comparer.Equals(current.Kind, block.Kind))
						current = new EnumRange<T>(current.Kind, current.Start, current.Length + 1);
					else
					{
						if (current.Length != 0)
							yield return current;
						current = new EnumRange<T>(block.Kind, visualIndex, 1);
					}
				}
			}
			if (current.Length != 0)
				yield return current;
		}
	}

	/// <summary>
	/// Highlights lines based on the selectors attached to them by augmentations.
	/// </summary>
	class StaticHighlighter<T> : ScrollBarTags<T>, IHighlightSource<T> where T : struct, Enum
	{
		PageCache _Owner;
		List<LineStatusEntry> _Entries;
		int _Generation;
		int _SeenRebuildCount;
		int _EntriesRebuildCount;
		int _SeenCacheGeneration;
		EqualityComparer<T> _Comparer = EqualityComparer<T>.Default;

		public StaticHighlighter(PageCache owner)
		{
			_Owner = owner;
		}

		/// <summary>
		/// Advances only when the owner has rebuilt its list or changed its cache generation since
		/// the last read, so repeated reads without changes return the same value.
		/// </summary>
		public int Generation
		{
			get
			{
				if (_Owner._RebuildCount != _SeenRebuildCount || _Owner._CacheGeneration != _SeenCacheGeneration)
				{
					_Generation++;
					_SeenRebuildCount = _Owner._RebuildCount;
					_SeenCacheGeneration = _Owner._CacheGeneration;
				}
				return _Generation;
			}
		}

		/// <summary>
		/// Entries are in source order, with layer lines before their parent line. A run grows
		/// while the kind stays equal and indices stay contiguous. Runs of the default kind are
		/// never emitted. Example: A at 2 and 3, then A at 5, gives (A, 2, 2) and (A, 5, 1).
		/// </summary>
		public IEnumerable<EnumRange<T>> GetHighlightBlocks()
		{
			CollectEntries();
			T? kind = null;
			int start = -1;
			int end = -1;
			foreach (LineStatusEntry entry in _Entries)
			{
				T value = entry.Selector.Mode;
				int index = entry.Line.GetIndexIn(_Owner);
				// A folded line has no index of its own in the expanded view, so its combined
				// line's index is used.
				if (index < 0)
					index = entry.Line.VisibleOwner?.GetIndexIn(_Owner) ?? -1;

				// Entries before the current run's start are skipped, which drops later folded
				// lines that map back onto earlier entries.
				if (index < 0 || index < start)
					continue;

				if (_Comparer.Equals(value, kind.GetValueOrDefault()) && index == end)
				{
					end = index + 1;
					continue;
				}

				if (!_Comparer.Equals(kind.GetValueOrDefault(), default(T)) && start >= 0)
					yield return new EnumRange<T>(kind.Value, start, end - start);

				start = index;
				end = index + 1;
				kind = value;
			}

			// With no entries at all, kind stays null and nothing is emitted.
			if (!_Comparer.Equals(kind.GetValueOrDefault(), default(T)))
				yield return new EnumRange<T>(kind.Value, start, end - start);
		}

		/// <summary>
		/// Rebuilt only when the owner's list was rebuilt since the last collection. Only the first
		/// selector on each line is used, and default modes are not kept.
		/// </summary>
		void CollectEntries()
		{
			if (_Entries == null || _EntriesRebuildCount != _Owner._RebuildCount)
			{
				_Entries = new List<LineStatusEntry>();
				foreach (SourceLine line in _Owner._Lines)
				{
					IEnumerable<LineToken> tokens = line.GetTokens(false);
					if (tokens != null)
					{
						foreach (ILayerSet layer in tokens.OfType<ILayerSet>())
						{
							foreach (SourceLine nested in DataExtensions.EnsureNotNull<IPositionMapper>(layer.Layers).OfType<SourceLine>())
							{
								// Nested layer lines are checked before their parent line,
								// matching the order they take in the visible list.
								IEnumSelector<T> nestedSelector = nested.GetTokens(false)?.OfType<IEnumSelector<T>>().FirstOrDefault();
								if (!_Comparer.Equals(nestedSelector != null ? nestedSelector.Mode : default(T), default(T)))
									_Entries.Add(new LineStatusEntry(nested, nestedSelector));
							}
						}

						IEnumSelector<T> selector = tokens.OfType<IEnumSelector<T>>().FirstOrDefault();
						if (!_Comparer.Equals(selector != null ? selector.Mode : default(T), default(T)))
							_Entries.Add(new LineStatusEntry(line, selector));
					}
				}
				_EntriesRebuildCount = _Owner._RebuildCount;
			}
		}

		public struct LineStatusEntry
		{
			public SourceLine Line;
			public IEnumSelector<T> Selector;

			public LineStatusEntry(SourceLine line, IEnumSelector<T> selector)
			{
				Line = line;
				Selector = selector;
			}

			public override string ToString()
			{
				return string.Format("[l={0},v={1}]: {2}", Line.Count2, Line.GetLineIndex(true), Selector);
			}
		}
	}
}
