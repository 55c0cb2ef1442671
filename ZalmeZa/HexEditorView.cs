/*
 * Shows a node source as a hex dump, with one hex LineGroup per node and an ASCII
 * GroupElementsView paired with each group. Groups are built lazily: Step creates the neighbour
 * from GetChildAt(1) or GetChildAt(-1) and links both ways, and the view keeps only _currentGroup,
 * from which linked groups are found again. ZoomState turns the editor's grid cell and a zoom
 * value into the current group. EditableSpan edits replace span objects and write records back
 * through the source. The code reads a.IndexOf(b) as how far a lies after b, so a negative value
 * means b comes later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;

public class HexEditorView : IOutlineCursor, ICoordinateConverter
{
    /// <summary>
    /// Anchor of the linked chain of groups. FindCachedGroup searches outward from here so that
    /// groups already linked, with their edited spans, can be reused.
    /// </summary>
    private LineGroup _currentGroup;
    /// <summary>
    /// Cell from the editor's CreateGridCell. A Height of 0, as in the default value, means no
    /// layout has run yet, so SetTarget defers.
    /// </summary>
    private GridCell _cell;
    private readonly ZoomState _zoomState;
    private HexEditor _editor;
    private IIndexSource _source;
    private readonly IDocumentLoader _selectionHelper;
    /// <summary>
    /// Bumped by InvalidateLayout. Each container compares it with its own lastVersion in
    /// GetElements to decide whether to rebuild its spans.
    /// </summary>
    private int _layoutVersion;
    /// <summary>
    /// Set by SetTarget and cleared by UpdateZoom once the zoom has been recomputed from the new
    /// current group.
    /// </summary>
    private bool _scrollPending;
    /// <summary>
    /// Holds a target until a cell exists. ApplyScroll takes it with Interlocked.Exchange, so it is
    /// applied once; a later deferred call overwrites an earlier one.
    /// </summary>
    private LengthBase _pendingTarget;

    /// <summary>
    /// Resolves the target to a node for the current cell and reuses a linked group for it if one
    /// exists. It then puts the caret at that group's start (no anchor, offset 0) and marks a
    /// scroll as pending so the next ApplyScroll recomputes the zoom. A null node leaves everything
    /// unchanged.
    /// </summary>
    public void SetTarget(LengthBase target)
    {
        if (_cell.Height == 0)
        {
            _pendingTarget = target;
            return;
        }

        INode2 node = _source.GetPosition(new ScrollTarget(_cell, target));
        if (node != null)
        {
            _currentGroup = FindCachedGroup(node) ?? new LineGroup(this, node);
            _editor.Caret = new TextPosition(_currentGroup, null, 0);
            _editor.NotifyChanged();
            _scrollPending = true;
        }
    }

    /// <summary>
    /// Extends the chain from group toward node with Step, creating groups as needed. Each step
    /// must bring node.IndexOf closer to zero by exactly one. For example, distance 3 expects 2,
    /// then 1, then 0, which returns that group. A mismatch, an unknown distance, the end of the
    /// nodes, or a distance beyond maxDistance gives null.
    /// </summary>
    private LineGroup FindNeighbor(LineGroup group, INode2 node, int distance, int maxDistance = 5)
    {
        if (distance < -maxDistance || distance > maxDistance)
            return null;

        int remaining = distance;
        // The direction is fixed once from the sign of the starting distance.
        bool forward = remaining > 0;
        for (;;)
        {
            group = group.Step(forward);
            if (group == null)
                return null;

            int? diff = node.IndexOf(group.StartNode);
            if (diff == 0)
                return group;
            if (!diff.HasValue)
                return null;
            if (diff.Value != remaining - Math.Sign(remaining))
                return null;

            remaining = diff.Value;
        }
    }

    /// <summary>
    /// Follows existing links from _currentGroup: to Previous while node lies before the group, and
    /// to Next2 while it lies after. If the sign of the distance flips, node falls between linked
    /// groups, so null is returned. When a link is missing, FindNeighbor tries to extend the chain
    /// by up to 5 groups. Null tells callers to build a fresh, unlinked LineGroup.
    /// </summary>
    private LineGroup FindCachedGroup(INode2 node)
    {
        LineGroup group = _currentGroup;
        if (group == null)
            return null;

        int? initial = node.IndexOf(group.StartNode);
        if (initial == 0)
            return group;
        if (!initial.HasValue)
            return null;

        while (group != null)
        {
            int? diff = node.IndexOf(group.StartNode);
            if (diff == 0)
                return group;
            // A different sign from the first distance means the walk has passed node, so the
            // linked chain does not hold it.
            if (!diff.HasValue || Math.Sign(diff.Value) != Math.Sign(initial.Value))
                return null;

            LineGroup next = diff.Value < 0 ? group.Previous : group.Next2;
            if (next == null)
                return FindNeighbor(group, node, diff.Value, 5);

            group = next;
        }

        return null;
    }

    /// <summary>
    /// Appearance given to spans replaced by typing. It marks them apart from the Owner appearance
    /// that descriptors supply.
    /// </summary>
    private readonly IPresentable _editedStatus = ColorMapping.Wrap(HexElementStatus.Edited);

    public HexEditorView(HexEditor editor, IIndexSource source)
    {
        _editor = editor;
        _source = source;
        // Both helpers keep a back reference and read this view's private fields directly.
        _zoomState = new ZoomState(this);
        _selectionHelper = new SelectionHelper(this);
    }

    public IScrollState Position
    {
        get { return _zoomState; }
    }

    public IDocumentLoader Anchor
    {
        get { return _selectionHelper; }
    }

    public IPresentable EditedStatus
    {
        get { return _editedStatus; }
    }

    /// <summary>
    /// Orders two positions by the distance between their lines' start nodes. An unknown distance
    /// counts as 0 and falls through to the in-line comparison. Returns null when either line is
    /// not a container, or when one is a hex group and the other an ASCII view, since the two
    /// columns are not compared. Within one line, positions without anchors compare by offset
    /// alone.
    /// </summary>
    public int? CompareTo(TextPosition first, TextPosition second)
    {
        ElementContainer firstLine = first.Line as ElementContainer;
        ElementContainer secondLine = second.Line as ElementContainer;
        if (firstLine == null || secondLine == null)
            return null;

        if ((firstLine is LineGroup) != (secondLine is LineGroup))
            return null;

        int diff = firstLine.StartNode.IndexOf(secondLine.StartNode).GetValueOrDefault();
        if (diff != 0)
            return diff;

        if (first.Anchor == null && second.Anchor == null)
            return first.Offset - second.Offset;

        return PageCache.CompareSegments(first, second, firstLine, secondLine);
    }

    /// <summary>
    /// Captures the anchor's index in its line's element list, so IndexLocator can pick the element
    /// at the same index on another line. Null when there is no anchor or it is not in the list.
    /// </summary>
    public IOptionalLookup Locate(TextPosition position)
    {
        PageCache.SourceLine line = position.Line as PageCache.SourceLine;
        if (line != null && position.Anchor != null)
        {
            int index = line.GetElements().IndexOf(position.Anchor);
            if (index >= 0)
                return new IndexLocator(index);
        }

        return null;
    }

    public TextPosition ToPosition(SourceCoordinates coordinates)
    {
        throw new NotSupportedException();
    }

    public SourceCoordinates ToSource(TextPosition position)
    {
        throw new NotSupportedException();
    }

    public IEnumerable<IModelHolder> EnumerateNodes(IEditorLine line, IModelHolder node, int before, int after)
    {
        return PageCache.WalkSiblings(line, node, before, after);
    }

    /// <summary>
    /// Picks a start group: from start itself if it is a group or group view. Otherwise, for a
    /// positive extent, it takes the node for ScrollTarget(null, cell) and reuses the first linked
    /// group when that matches. For a non-positive extent, it takes the node for ScrollTarget(1d,
    /// cell) and the last linked group. It then moves steps groups, yields that group, and keeps
    /// yielding groups in the direction of extent's sign until Step returns null. Only the sign of
    /// extent is used, so callers bound the enumeration.
    /// </summary>
    public IEnumerable<IEditorLine> EnumerateRange(IEditorLine start, int steps, int extent, bool includeSelf)
    {
        LineGroup group = LineGroup.FromElement(start);
        // Keeps yielding the same column type as start: ASCII views if start was one, hex groups
        // otherwise.
        bool elementsView = start is GroupElementsView;

        if (group == null)
        {
            if (extent > 0)
            {
                INode2 node = _source.GetPosition(new ScrollTarget(null, _cell, null));
                LineGroup first = _currentGroup;
                while (first?.Previous != null)
                    first = first.Previous;

                if (node.IndexOf(first?.StartNode) == 0)
                    group = first;
                else
                    group = new LineGroup(this, node);
            }
            else
            {
                INode2 node = _source.GetPosition(new ScrollTarget(1d, _cell, null));
                LineGroup last = _currentGroup;
                while (last?.Next2 != null)
                    last = last.Next2;

                if (node.IndexOf(last?.StartNode) == 0)
                    group = last;
                else
                    group = new LineGroup(this, node);
            }
        }

        while (steps != 0)
        {
            LineGroup next = group.Step(steps > 0);
            if (next == null)
            {
                // Stepping ran off the end before steps reached zero, so the furthest reachable
                // group is yielded only if includeSelf is true.
                if (includeSelf)
                    yield return group.GetView(elementsView);
                yield break;
            }

            group = next;
            steps -= Math.Sign(steps);
        }

        yield return group.GetView(elementsView);

        for (;;)
        {
            group = group.Step(extent > 0);
            if (group == null)
                yield break;

            yield return group.GetView(elementsView);
        }
    }

    /// <summary>
    /// Maps a position to the other column of the same group through the container's
    /// ResolvePosition. Returns default when the line is not a container.
    /// </summary>
    public static TextPosition ResolveElement(TextPosition position)
    {
        ElementContainer line = position.Line as ElementContainer;
        if (line != null)
            return line.ResolvePosition(position);

        return default(TextPosition);
    }

    public static INode2 GetStartNode(IEditorLine line)
    {
        return (line as ElementContainer)?.StartNode;
    }

    /// <summary>
    /// A new version makes every container rebuild its spans on its next GetElements. Resetting the
    /// cell gives Height 0, so SetTarget defers, and the next ApplyScroll sees a changed cell
    /// unless CreateGridCell also returns the default.
    /// </summary>
    public void InvalidateLayout(bool resetCell)
    {
        _layoutVersion++;
        if (resetCell)
            _cell = default(GridCell);
    }

    /// <summary>
    /// Editing and rebuilding replace span objects, so the anchor is swapped for whatever span now
    /// sits at the same Index2, after the line's elements are refreshed. The offset is kept.
    /// </summary>
    public static TextPosition GetCanonicalPosition(TextPosition position)
    {
        ElementContainer line = position.Line as ElementContainer;
        if (line != null)
        {
            EditableSpan span = position.Anchor as EditableSpan;
            if (span != null)
                return new TextPosition(line, line.FindElementPosition(span), position.Offset);
        }

        return position;
    }

    /// <summary>
    /// Null when the line is not a container or its start node is not an IStreamReader.
    /// </summary>
    public static ulong? GetAddress(TextPosition position)
    {
        return (position.Line as ElementContainer)?.GetAddressOf(position.Anchor, position.Offset);
    }

    /// <summary>
    /// Orders the two groups by distance and refuses ranges more than maxLines apart or of unknown
    /// distance. It then walks nodes with GetChildAt(1), reading each node's block into a stream.
    /// For example, with groups at 10 and 12, node 10 is read from the start element's index, node
    /// 11 whole (0 to int.MaxValue), and node 12 up to the end element's index. Node 13 is after
    /// last, so the walk stops. Any failed lookup or read returns null.
    /// </summary>
    public static byte[] ExportRange(TextRange range, int maxLines = 32)
    {
        LineGroup first = LineGroup.FromElement(range.Start.Line);
        LineGroup last = LineGroup.FromElement(range.End.Line);
        if (first == null || last == null)
            return null;

        int? distance = last.StartNode.IndexOf(first.StartNode);
        if (!distance.HasValue)
            return null;
        if (distance.Value < -maxLines || distance.Value > maxLines)
            return null;

        if (distance.Value < 0)
        {
            LineGroup tmp = first;
            first = last;
            last = tmp;
        }

        MemoryStream stream = new MemoryStream();
        INode2 node = first.StartNode;
        for (;;)
        {
            int? remaining = node?.IndexOf(last.StartNode);
            // A positive distance means the walk has passed the last group, and an unknown
            // distance means the nodes are not comparable; either one ends the loop.
            if (!remaining.HasValue || remaining.Value > 0)
                break;

            int from = 0;
            int to = int.MaxValue;
            if (node == first.StartNode)
                from = first.IndexOfElement(range.Start.Anchor, range.Start.Offset);
            if (remaining.Value == 0)
                to = last.IndexOfElement(range.End.Anchor, range.End.Offset);

            if (from < 0 || to < 0)
                return null;

            if (((node as IStreamReader)?.ReadBlock(stream, from, to) ?? -1) < 0)
                return null;

            node = node.GetChildAt(1);
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Expresses the scroll position as a zoom value scaled by the row count that the source
    /// reports for the current cell. Scrolling is allowed only while the zoom is exactly 0.
    /// </summary>
    private class ZoomState : IScrollState
    {
        private HexEditorView _view;
        private double _zoom;
        private string _label;

        public ZoomState(HexEditorView view)
        {
            _view = view;
        }

        public double Offset
        {
            get { return _view._source.GetRowCount(_view._cell); }
        }

        public bool CanScroll
        {
            get { return _zoom == 0d; }
        }

        public double Zoom
        {
            get { return _zoom; }
            // Turns the zoom into a ratio by dividing by the row count, using at least 1 to avoid
            // dividing by zero. For example, zoom 50 with 200 rows asks for ratio 0.25. The group
            // found there becomes current, reusing a linked one where possible.
            set
            {
                if (value == _zoom)
                    return;

                _zoom = value;
                INode2 node = _view._source.GetPosition(new ScrollTarget(value / Math.Max(Offset, 1d), _view._cell, null));
                if (node != null)
                    _view._currentGroup = _view.FindCachedGroup(node) ?? new LineGroup(_view, node);
            }
        }

        public IEditorLine Anchor
        {
            get { return _view._currentGroup; }
        }

        public string Label
        {
            get { return _label; }
            set { _label = value; }
        }

        /// <summary>
        /// Builds the cell for the counter. When the cell changed, or there is no group yet, it
        /// stores the cell and applies any deferred target, which now sees the new Height. It then
        /// repositions from zoom, cell and the current start node. The group chosen by the pending
        /// target only serves as that hint, because it is then replaced by a fresh, unlinked group.
        /// If nothing changed but a target was set, only the zoom is recomputed.
        /// </summary>
        public void ApplyScroll(StepCounter counter)
        {
            GridCell cell = _view._editor.CreateGridCell(counter);
            if (cell != _view._cell || _view._currentGroup == null)
            {
                _view._cell = cell;
                LengthBase pending = Interlocked.Exchange(ref _view._pendingTarget, null);
                if (pending != null)
                    _view.SetTarget(pending);

                INode2 node = _view._source.GetPosition(new ScrollTarget(_zoom, _view._cell, _view._currentGroup?.StartNode));
                _view._currentGroup = new LineGroup(_view, node);
                UpdateZoom();
            }
            else if (_view._scrollPending)
            {
                UpdateZoom();
            }

            // After any layout step, a reader-backed start node is re-cloned. A group already
            // linked at that node is kept, so its links and edited spans stay.
            INode2 reloaded = (_view._currentGroup?.StartNode as IStreamReader)?.Clone();
            if (reloaded != null)
            {
                _view._currentGroup = _view.FindCachedGroup(reloaded) ?? new LineGroup(_view, reloaded);
                UpdateZoom();
            }
        }

        /// <summary>
        /// Walks distance groups from line, stopping early at the end of the nodes. The result is
        /// adopted only when its start node's Kind equals the current cell; otherwise the scroll
        /// position stays.
        /// </summary>
        public void ScrollTo(IEditorLine line, int distance)
        {
            LineGroup group = LineGroup.FromElement(line);
            if (group == null)
                return;

            for (; distance != 0; distance -= Math.Sign(distance))
            {
                LineGroup next = group.Step(distance > 0);
                if (next == null)
                    break;
                group = next;
            }

            if (group.StartNode?.Kind == _view._cell)
            {
                _view._currentGroup = group;
                UpdateZoom();
            }
        }

        /// <summary>
        /// Zoom becomes the start node's Size times the row count. For example, Size 0.25 with 200
        /// rows gives 50. Clearing the pending flag stops ApplyScroll from recomputing again.
        /// </summary>
        private void UpdateZoom()
        {
            INode2 node = _view._currentGroup?.StartNode;
            if (node != null)
            {
                _zoom = node.Size * Offset;
                _view._scrollPending = false;
            }
        }
    }

    /// <summary>
    /// One editable run of text: a hex value in a LineGroup or an ASCII value in a
    /// GroupElementsView. Index and Width both equal the text length, so caret offsets run from 0
    /// to the length. Slice returns null, so the span is never split.
    /// </summary>
    private class EditableSpan : PageCache.TextElement, IChainable, IStyledElement, IIndexedNode, IModelHolder
    {
        private readonly IPresentable _appearance;
        private ElementContainer _container;
        /// <summary>
        /// Position among the container's own spans, excluding separators. It matches the span to
        /// its counterpart in the other column and selects the record written back.
        /// </summary>
        private readonly int _index2;

        public IPresentable Appearance
        {
            get { return _appearance; }
        }

        public EditableSpan(ISessionBase session, ElementContainer container, IPresentable appearance, string text, int index2)
            : base(session, text)
        {
            _container = container;
            _appearance = appearance;
            _index2 = index2;
        }

        public int Index2
        {
            get { return _index2; }
        }

        public override int Index
        {
            get { return Name.Length; }
        }

        public override int Width
        {
            get { return Name.Length; }
        }

        public override string ToString()
        {
            return Name;
        }

        public override PageCache.TextElement Slice(int start, int length)
        {
            return null;
        }

        /// <summary>
        /// Accepts exactly one character. In a hex group the character must be a hex digit and is
        /// uppercased; the ASCII column has no filter. The span is rebuilt with the Edited
        /// appearance at the same Index2 and swapped into the container's lists. Only typing the
        /// last character writes the record. For example, in "3F", typing 'a' at 0 gives "AF" with
        /// no write, and typing 'a' at 1 gives "3A" and writes it.
        /// </summary>
        public IChainable TryReplaceCharacter(int position, string text)
        {
            if (text?.Length != 1)
                return null;

            if (_container is LineGroup)
            {
                char c = text[0];
                bool isHex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!isHex)
                    return null;

                text = text.ToUpper();
            }

            if (position < 0 || position >= Name.Length)
                return null;

            string newText = Name.Substring(0, position) + text + Name.Substring(position + 1);
            EditableSpan replacement = new EditableSpan(_Session, _container, _container.View.EditedStatus, newText, Index2);
            _container.ReplaceElement(this, replacement);

            if (position == Name.Length - 1)
                (_container.View._source as IRecordWriter)?.WriteRecord(_container.StartNode, Index2, newText, _container is LineGroup);

            return replacement;
        }
    }

    /// <summary>
    /// Separator placed between hex spans. It counts as one caret position and has a display width
    /// of Limit, or 1 when no limit is set.
    /// </summary>
    private class WhitespaceSpan : PageCache.TextElement, IRangedSetting, IIndexedNode, IModelHolder
    {
        private readonly int? _limit;

        public int? Limit
        {
            get { return _limit; }
        }

        public WhitespaceSpan(ISessionBase session, string text, int? limit = null)
            : base(session, text)
        {
            _limit = limit;
        }

        public override int Index
        {
            get { return 1; }
        }

        public override int Width
        {
            get { return Limit.GetValueOrDefault(1); }
        }

        public override string ToString()
        {
            return "<whitespace>";
        }

        public override PageCache.TextElement Slice(int start, int length)
        {
            return null;
        }
    }

    /// <summary>
    /// Base for both columns. elements holds the displayed sequence, including separators, while
    /// ownElements holds only the EditableSpans in Index2 order. The constructor records the
    /// current layout version so freshly built spans count as up to date.
    /// </summary>
    private abstract class ElementContainer : PageCache.SourceLine, IAddressRangeMapper
    {
        public readonly INode2 StartNode;
        public readonly HexEditorView View;
        protected int lastVersion;
        protected readonly bool addSeparators;

        protected abstract ElementContainer GetOwner();

        public HexDumpLine[] Descriptors { get; private set; }

        public EditableSpan OwnerElement { get; internal set; }

        protected List<IIndexedNode> elements = new List<IIndexedNode>();
        protected List<EditableSpan> ownElements = new List<EditableSpan>();

        protected ElementContainer(HexEditorView view, INode2 start, bool addSeparators, HexDumpLine[] descriptors)
        {
            View = view ?? throw new ArgumentNullException("view");
            StartNode = start ?? throw new ArgumentNullException("start");
            lastVersion = View._layoutVersion;
            this.addSeparators = addSeparators;
            Descriptors = descriptors;
            foreach (HexDumpLine descriptor in descriptors ?? new HexDumpLine[0])
                AppendElement(descriptor);
        }

        /// <summary>
        /// Adds a separator before every span except the first when separators are on, giving "A B
        /// C" rather than "ABC". The new span's Index2 is the number of spans already present.
        /// </summary>
        protected void AppendElement(HexDumpLine descriptor)
        {
            HexEditor editor = View._editor;
            if (addSeparators && elements.Count > 0)
                elements.Add(new WhitespaceSpan(editor, " "));

            string text = addSeparators ? descriptor.HexText : descriptor.AsciiText;
            EditableSpan span = new EditableSpan(editor, this, descriptor.Owner, text, ownElements.Count);
            elements.Add(span);
            ownElements.Add(span);
        }

        /// <summary>
        /// After a layout change, reloads descriptors and updates spans in place. A span is
        /// replaced only when its text or appearance differs from the descriptor's, so an edited
        /// span with the Edited appearance is replaced unless the descriptor's Owner equals it.
        /// Once descriptors outnumber existing spans, both indices jump to int.MaxValue so every
        /// later descriptor is appended.
        /// </summary>
        public override IList<IIndexedNode> GetElements()
        {
            if (lastVersion != View._layoutVersion)
            {
                lastVersion = View._layoutVersion;
                Descriptors = StartNode.GetChildren();

                int spanIndex = 0;
                int elementIndex = 0;
                foreach (HexDumpLine descriptor in Descriptors ?? new HexDumpLine[0])
                {
                    string text = addSeparators ? descriptor.HexText : descriptor.AsciiText;
                    if (spanIndex < ownElements.Count && elementIndex < elements.Count)
                    {
                        EditableSpan existing = ownElements[spanIndex];
                        if (existing.Name != text || !EqualityHelpers.AreValuesEqual(existing.Appearance, descriptor.Owner))
                        {
                            EditableSpan replacement = new EditableSpan(View._editor, this, descriptor.Owner, text, spanIndex);
                            elements[elementIndex] = ownElements[spanIndex] = replacement;
                        }

                        spanIndex++;
                        elementIndex++;
                        // Skips separators so elementIndex lands on the next span's slot in
                        // elements.
                        while (elementIndex < elements.Count && !(elements[elementIndex] is EditableSpan))
                            elementIndex++;
                    }
                    else
                    {
                        spanIndex = elementIndex = int.MaxValue;
                        AppendElement(descriptor);
                    }
                }
            }

            return elements;
        }

        public IIndexedNode GetElement(int index)
        {
            return DataExtensions.TryGet<EditableSpan>(ownElements, index);
        }

        /// <summary>
        /// Maps a position to the counterpart container, from group to view or back, by matching
        /// Index2. Offset 0 stays at the span start; any other offset moves to the counterpart's
        /// end, its Index, since the columns' text widths differ. A position without a chainable
        /// anchor goes to the line start, and a missing counterpart gives default.
        /// </summary>
        public TextPosition ResolvePosition(TextPosition position)
        {
            ElementContainer owner = GetOwner();
            IChainable chainable = position.Anchor as IChainable;
            if (chainable != null)
            {
                IIndexedNode element = owner.GetElement(chainable.Index2);
                if (element != null)
                {
                    if (position.Offset == 0)
                        return new TextPosition(owner, element, 0);
                    return new TextPosition(owner, element, element.Index);
                }

                return default(TextPosition);
            }

            return new TextPosition(owner, null, 0);
        }

        public void ReplaceElement(EditableSpan oldSpan, EditableSpan newSpan)
        {
            for (int i = 0; i < elements.Count; i++)
            {
                if (elements[i] == oldSpan)
                    elements[i] = newSpan;
            }

            for (int i = 0; i < ownElements.Count; i++)
            {
                if (ownElements[i] == oldSpan)
                    ownElements[i] = newSpan;
            }
        }

        /// <summary>
        /// Refreshes the elements first so that the span returned is the current object at that
        /// Index2, not a stale one.
        /// </summary>
        public IIndexedNode FindElementPosition(EditableSpan span)
        {
            GetElements();
            return GetElement(span.Index2);
        }

        /// <summary>
        /// Gives the span index for an element. A separator resolves to the nearest span before it,
        /// searching backwards. Returns -1 when the start node is not a reader or no span is found.
        /// </summary>
        public int IndexOfElement(IIndexedNode element, int offset)
        {
            if (!(StartNode is IStreamReader))
                return -1;

            int index = -1;
            EditableSpan span = element as EditableSpan;
            if (span != null)
            {
                index = ownElements.IndexOf(span);
            }
            else
            {
                int i = elements.IndexOf(element);
                if (i < 0)
                    return -1;

                while (i >= 0)
                {
                    EditableSpan previous = elements[i--] as EditableSpan;
                    if (previous != null)
                    {
                        index = ownElements.IndexOf(previous);
                        break;
                    }
                }
            }

            return index;
        }

        public ulong? GetAddressOf(IIndexedNode element, int offset)
        {
            IStreamReader reader = StartNode as IStreamReader;
            if (reader == null)
                return null;

            int index = IndexOfElement(element, offset);
            return reader.ReadNumber(index, false);
        }

        /// <summary>
        /// Selects the spans whose address read through the reader lies in [Start, End), returning
        /// default when there is no overlap. For example, if span i has address 16+i and the range
        /// is [24, 40), spans 8 through 15 are covered. The result runs from the first span's start
        /// to the last span's end.
        /// </summary>
        public TextRange Process(AddressRange3 range)
        {
            AddressRange3.OffsetRange offsets = range as AddressRange3.OffsetRange;
            if (offsets != null)
            {
                IStreamReader reader = StartNode as IStreamReader;
                if (reader != null)
                {
                    if (ownElements.Count == 0)
                        return default(TextRange);

                    ulong? firstAddress = reader.ReadNumber(0, false);
                    ulong? lastAddress = reader.ReadNumber(ownElements.Count - 1, false);
                    if (!firstAddress.HasValue || !lastAddress.HasValue)
                        return default(TextRange);

                    // Cheap rejection using only the first and last span addresses before every
                    // span is scanned.
                    if (offsets.End <= firstAddress.Value || offsets.Start > lastAddress.Value)
                        return default(TextRange);

                    IIndexedNode startElement = null;
                    IIndexedNode endElement = null;
                    for (int i = 0; i < ownElements.Count; i++)
                    {
                        ulong? address = reader.ReadNumber(i, false);
                        if (address.HasValue && address.Value >= offsets.Start && address.Value < offsets.End)
                        {
                            if (startElement == null)
                                startElement = ownElements[i];
                            endElement = ownElements[i];
                        }
                    }

                    if (startElement != null && endElement != null)
                    {
                        TextPosition start = new TextPosition(this, startElement, 0);
                        TextPosition end = new TextPosition(this, endElement, endElement.Index);
                        return new TextRange(start, end);
                    }
                }
            }

            return default(TextRange);
        }
    }

    /// <summary>
    /// ASCII column of a group. It shares the group's Text and Count2, and its owner is the group,
    /// so ResolvePosition maps back to the hex spans.
    /// </summary>
    private class GroupElementsView : ElementContainer
    {
        public readonly LineGroup Group;

        public GroupElementsView(LineGroup group, HexDumpLine[] descriptors)
            : base(group.View, group.StartNode, false, descriptors)
        {
            Group = group;
        }

        protected override ElementContainer GetOwner()
        {
            return Group;
        }

        public override string Text
        {
            get { return Group.Text; }
        }

        public override int Count2
        {
            get { return Group.Count2; }
            internal set { Group.Count2 = value; }
        }
    }

    /// <summary>
    /// Hex line for one node, linked both ways to its neighbours. Groups created through Step share
    /// one SharedCounter with the group they were stepped from, so ToString reports how many groups
    /// that chain has built. A group created directly starts a new count of 1.
    /// </summary>
    private class LineGroup : ElementContainer, CaretNavigator.IGroupNode
    {
        private readonly SharedCounter _counter;
        private LineGroup _next;
        private LineGroup _previous;
        private GroupElementsView _groupView;

        public LineGroup Next2
        {
            get { return _next; }
            set { _next = value; }
        }

        public LineGroup Previous
        {
            get { return _previous; }
            set { _previous = value; }
        }

        public GroupElementsView GroupView
        {
            // Built once, on first use, from the descriptors current at that moment. After that it
            // refreshes itself through its own GetElements.
            get { return _groupView ?? (_groupView = new GroupElementsView(this, Descriptors)); }
        }

        public LineGroup(HexEditorView view, INode2 start)
            : this(view, start, null)
        {
        }

        private LineGroup(HexEditorView view, INode2 start, LineGroup neighbor)
            : this(view, start, neighbor, start.GetChildren())
        {
        }

        private LineGroup(HexEditorView view, INode2 start, LineGroup neighbor, HexDumpLine[] descriptors)
            : base(view, start, true, descriptors)
        {
            if (neighbor == null)
            {
                _counter = new SharedCounter();
                return;
            }

            _counter = neighbor._counter;
            _counter.Count++;
        }

        protected override ElementContainer GetOwner()
        {
            return GroupView;
        }

        public static LineGroup FromElement(IEditorLine line)
        {
            LineGroup group = line as LineGroup;
            if (group != null)
                return group;

            GroupElementsView elementsView = line as GroupElementsView;
            if (elementsView != null)
                return elementsView.Group;

            return null;
        }

        public override string Text
        {
            get { return StartNode.Label; }
        }

        /// <summary>
        /// Creates the neighbour at most once per direction, from GetChildAt(1) or GetChildAt(-1),
        /// and links it back to this group. Later calls return the existing link, so edited spans
        /// survive while the chain stays reachable from _currentGroup.
        /// </summary>
        public LineGroup Step(bool forward)
        {
            if (forward)
            {
                if (Next2 == null)
                {
                    INode2 node = StartNode.GetChildAt(1);
                    if (node != null)
                        Next2 = new LineGroup(View, node, this) { Previous = this };
                }

                return Next2;
            }

            if (Previous == null)
            {
                INode2 node = StartNode.GetChildAt(-1);
                if (node != null)
                    Previous = new LineGroup(View, node, this) { Next2 = this };
            }

            return Previous;
        }

        public override string ToString()
        {
            return string.Format("{0} ({1} lines in group)", StartNode.Label, _counter.Count);
        }

        public IEditorLine GetView(bool elementsView)
        {
            if (elementsView)
                return GroupView;
            return this;
        }

        private class SharedCounter
        {
            public int Count = 1;
        }
    }

    private class SelectionHelper : IDocumentLoader
    {
        private HexEditorView _view;

        public SelectionHelper(HexEditorView view)
        {
            _view = view;
        }

        /// <summary>
        /// Ignores position and returns ceil(width × (2 × height + 1) × ratio). For example, width
        /// 16, height 3 and ratio 0.5 give 16 × 7 × 0.5 = 56.
        /// </summary>
        public int? Compare(double position, double ratio)
        {
            GridCell cell = _view._cell;
            return (int)Math.Ceiling(cell.Width * (cell.Height * 2 + 1) * ratio);
        }

        /// <summary>
        /// Only in double-width mode. Mirrors the range into the other column: a range on hex
        /// groups fills textRange, and a range on an ASCII view fills hexRange. The other output
        /// stays the original range. Returns false when either end is not a container.
        /// </summary>
        public bool TryResolve(TextRange range, out TextRange textRange, out TextRange hexRange)
        {
            textRange = hexRange = range;
            if (!_view._editor.DoubleWidth)
                return false;

            ElementContainer startLine = range.Start.Line as ElementContainer;
            if (startLine != null)
            {
                ElementContainer endLine = range.End.Line as ElementContainer;
                if (endLine != null)
                {
                    TextRange mirrored = new TextRange(startLine.ResolvePosition(range.Start), endLine.ResolvePosition(range.End));
                    if (startLine is LineGroup)
                        textRange = mirrored;
                    else
                        hexRange = mirrored;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Pairs a hex group with its ASCII view in double-width mode. Other lines, or single-width
        /// mode, give default.
        /// </summary>
        public LineRange3 Load(IEditorLine line)
        {
            if (!_view._editor.DoubleWidth)
                return default(LineRange3);

            LineGroup group = line as LineGroup;
            if (group != null)
                return new LineRange3(group, group.GroupView);

            return default(LineRange3);
        }
    }

    private class IndexLocator : IOptionalLookup
    {
        private int _index;

        public IndexLocator(int index)
        {
            _index = index;
        }

        /// <summary>
        /// Returns the element at the captured index, offset 0. Null when the line is not a source
        /// line or has too few elements.
        /// </summary>
        public TextPosition? TryFind(IEditorLine line)
        {
            PageCache.SourceLine sourceLine = line as PageCache.SourceLine;
            if (sourceLine != null)
            {
                IList<IIndexedNode> elements = sourceLine.GetElements();
                if (_index < elements.Count)
                    return new TextPosition(line, elements[_index], 0);
            }

            return null;
        }
    }
}
