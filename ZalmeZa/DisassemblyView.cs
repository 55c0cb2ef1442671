using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

public class DisassemblyView : IOutlineCursor, ICoordinateConverter
{
    /// <summary>
    /// Value reported as the navigator's Offset no matter where the current line is.
    /// </summary>
    private const double ScrollRange = 1e+06;
    /// <summary>
    /// Cap on how many lines one wheel scroll may move in either direction.
    /// </summary>
    private const int MaxScrollLines = 100;

    private readonly CursorNavigator _navigator;
    private DisassemblyDocument _document;
    private readonly LoadController _controller;
    private readonly IDocumentLoader _documentLoader;
    /// <summary>
    /// Built once per view, wrapping the Edited status, and handed out through EditedStatus.
    /// </summary>
    private readonly IPresentable _editedStatus = ColorMapping.Wrap<ZalmeZa.Editor.Interfaces.HexElementStatus>(ZalmeZa.Editor.Interfaces.HexElementStatus.Edited);

    /// <summary>
    /// The view starts with no current line. One appears only after Reload runs the controller's
    /// Refresh, which builds the first LineWindow.
    /// </summary>
    public DisassemblyView(DisassemblyDocument document, IAsyncTaskSource settings, TaskDispatcher dispatcher)
    {
        _document = document;
        _controller = new LoadController(this, settings, dispatcher);
        _navigator = new CursorNavigator(this);
    }

    public IScrollState Position => _navigator;

    public IDocumentLoader Anchor => _documentLoader;

    public IPresentable EditedStatus => _editedStatus;

    private void ScrollByLineCount(int delta)
    {
        ViewLine line = _controller.CurrentLine;
        if (delta == 0 || line == null)
            return;
        if (delta > MaxScrollLines)
            delta = MaxScrollLines;
        else if (delta < -MaxScrollLines)
            delta = -MaxScrollLines;

        while (delta != 0)
        {
            ViewLine next = line.GetNeighbor(delta > 0);
            if (next == null || _controller.settings.IsCancelable && next.Instruction == null)
                break;
            line = next;
            delta -= Math.Sign(delta);
        }

        _controller.CurrentLine = line;
        // In-place moves notify with false. Window rebuilds in Refresh and OnAnchorRead pass true
        // instead.
        _document.NotifyChanged(false);
    }

    /// <summary>
    /// For a line that does not belong to this view, returns the default pair, whose instruction
    /// and details are both null.
    /// </summary>
    public static InstructionInfo GetInstructionInfo(IEditorLine line)
    {
        var viewLine = line as ViewLine;
        if (viewLine != null)
            return new InstructionInfo(viewLine.Instruction, viewLine.Details);
        return default(InstructionInfo);
    }

    /// <summary>
    /// Pads to twice the byte count reported by settings.Count, falling back to 4 bytes. Example:
    /// size 4 gives format "X8", so 0x1234 becomes "0x00001234". A line with no address gets 10
    /// dots, the same width as the "0x" prefix plus eight digits.
    /// </summary>
    private string FormatAddress(ulong? address)
    {
        int size = _controller.settings?.Count ?? 4;
        if (!address.HasValue)
            return new string('.', size * 2 + 2);
        return "0x" + address.Value.ToString("X" + (size * 2).ToString());
    }

    /// <summary>
    /// Returns null when the two positions cannot be ordered: when either line is not a ViewLine,
    /// or when they sit in different windows, as after Refresh builds a new one. Otherwise lines
    /// are ordered by LineNumber, so negative lines come before the center. On the same line, plain
    /// offsets are compared when neither position has an anchor element; otherwise
    /// PageCache.CompareSegments decides.
    /// </summary>
    public int? CompareTo(TextPosition first, TextPosition second)
    {
        var firstLine = first.Line as ViewLine;
        var secondLine = second.Line as ViewLine;
        if (firstLine == null || secondLine == null)
            return null;
        if (firstLine.Window != secondLine.Window)
            return null;
        int diff = firstLine.LineNumber - secondLine.LineNumber;
        if (diff != 0)
            return diff;
        if (first.Anchor == null && second.Anchor == null)
            return first.Offset - second.Offset;
        return PageCache.CompareSegments(first, second, firstLine, secondLine);
    }

    /// <summary>
    /// Records the anchor element's index in the line's element list, so that ItemLocation can
    /// later find the element at that index on another line. Returns null when there is no anchor
    /// or the anchor is not in the list.
    /// </summary>
    public IOptionalLookup Locate(TextPosition position)
    {
        var line = position.Line as PageCache.SourceLine;
        if (line != null && position.Anchor != null)
        {
            int index = line.GetElements().IndexOf(position.Anchor);
            if (index >= 0)
                return new ItemLocation(index);
        }
        return null;
    }

    /// <summary>
    /// Conversion between text positions and source coordinates is not supported in either
    /// direction, and both methods throw.
    /// </summary>
    public TextPosition ToPosition(ZalmeZa.Editor.Coordinates.SourceCoordinates coordinates)
    {
        throw new NotSupportedException();
    }

    public ZalmeZa.Editor.Coordinates.SourceCoordinates ToSource(TextPosition position)
    {
        throw new NotSupportedException();
    }

    public IEnumerable<IModelHolder> EnumerateNodes(IEditorLine line, IModelHolder parent, int start, int count)
    {
        return PageCache.WalkSiblings(line, parent, start, count);
    }

    /// <summary>
    /// Starts at the given line, or at the current line when it is not a ViewLine. It walks steps
    /// neighbors and yields the line it lands on. It then yields lines one by one in the direction
    /// given by the sign of forwardSteps; only the sign is used, not the size. The loop ends early
    /// only at an unloaded line while IsCancelable is true. Because GetNeighbor creates lines on
    /// demand, callers must otherwise stop consuming the sequence themselves.
    /// </summary>
    public IEnumerable<IEditorLine> EnumerateRange(IEditorLine start, int steps, int forwardSteps, bool includeMissing)
    {
        ViewLine current = ViewLine.FromSource(start) ?? _controller.CurrentLine;
        while (steps != 0)
        {
            ViewLine next = current.GetNeighbor(steps > 0);
            if (next == null)
            {
                if (includeMissing)
                    yield return current;
                yield break;
            }
            current = next;
            steps -= Math.Sign(steps);
        }

        yield return current;

        for (;;)
        {
            current = current.GetNeighbor(forwardSteps > 0);
            if (current == null)
                yield break;
            if (current.Instruction == null && _controller.settings.IsCancelable)
                yield break;
            yield return current;
        }
    }

    /// <summary>
    /// Each layout pass hands in its summary. The visible first and last lines in it decide what
    /// gets fetched.
    /// </summary>
    internal void HandleLoadRequest(EditorLayoutPassSummary summary)
    {
        _controller.Load(summary);
    }

    /// <summary>
    /// With reset true, the anchor line is cleared, and a freshly built window makes its center the
    /// anchor after its first fetch.
    /// </summary>
    internal void Reload(MemoryLocationRequest request, bool reset)
    {
        _controller.Refresh(request, reset);
    }

    /// <summary>
    /// Copies one text line per loaded instruction between the two selection ends, swapping them
    /// when the selection runs upward. Example: an instruction at 0x401000 is written as
    /// "0x00401000: " followed by the mnemonic, a space and the hex. A missing address prints
    /// "????????". The clipboard is left untouched when no line in the range is loaded or the ends
    /// lie in different windows.
    /// </summary>
    public void CopySelectedLines(TextRange range, IClipboard target)
    {
        if (!range.IsValid)
            return;
        ViewLine first = ViewLine.FromSource(range.Start.Line);
        ViewLine last = ViewLine.FromSource(range.End.Line);
        if (first == null || last == null || first.Window != last.Window)
            return;
        int from = first.LineNumber;
        int to = last.LineNumber;
        if (from > to)
        {
            int tmp = from;
            from = to;
            to = tmp;
        }

        List<string> lines = new List<string>();
        for (int i = from; i <= to; i++)
        {
            // GetLine creates any missing line objects, so copying a range also fills the window's
            // lists up to both ends.
            ViewLine line = first.Window.GetLine(i);
            ICommandSpec instruction = line?.Instruction;
            if (instruction != null)
            {
                string address = line.Address?.ToString("X8") ?? "????????";
                lines.Add("0x" + address + ": " + instruction.MnemonicAndArguments + " " + instruction.Hex);
            }
        }

        if (lines.Count > 0)
            target.Text = string.Join(Environment.NewLine, lines.ToArray());
    }

    /// <summary>
    /// Returns the run of identifier characters under the caret in the instruction text. Returns
    /// null when the position is not on a text element of a view line.
    /// </summary>
    public static string GetSymbolAt(TextPosition position)
    {
        var line = position.Line as ViewLine;
        if (line != null)
        {
            var element = position.Anchor as PageCache.TextElement;
            // A negative Offset marks an element with no source column. Otherwise the column
            // is the element start plus the caret offset within it.
            if (element != null && element.Site.Offset >= 0)
            {
                int column = element.Site.Offset + position.Offset;
                return line.GetWordAt(column);
            }
        }
        return null;
    }

    /// <summary>
    /// True only for a view line whose instruction has been fetched.
    /// </summary>
    internal static bool HasLoadedLine(IEditorLine line)
    {
        var viewLine = line as ViewLine;
        return viewLine != null && viewLine.Instruction != null;
    }

    /// <summary>
    /// Scroll state exposed through Position. Its Anchor always reads the controller's current
    /// line, so moving that line is the only way it scrolls. Wheel events go to ScrollByLineCount.
    /// CanScroll is true only while Zoom is 0.
    /// </summary>
    private class CursorNavigator : IScrollState, IListener
    {
        private DisassemblyView _view;
        private double _InnerPosition;

        public CursorNavigator(DisassemblyView view)
        {
            _view = view;
        }

        public double Offset => ScrollRange;

        public bool CanScroll => _InnerPosition == 0;

        public double Zoom
        {
            get { return _InnerPosition; }
            set
            {
                if (value == _InnerPosition)
                    return;
                _InnerPosition = value;
            }
        }

        public IEditorLine Anchor => _view._controller.CurrentLine;

        public string Label { get; set; }

        public void ApplyScroll(StepCounter counter)
        {
        }

        /// <summary>
        /// Follows neighbors like ScrollByLineCount, but with no clamp, no stop at unloaded lines
        /// and no change notification. Setting CurrentLine also clears the controller's read-failed
        /// flag, so fetching resumes.
        /// </summary>
        public void ScrollTo(IEditorLine line, int delta)
        {
            ViewLine ins = ViewLine.FromSource(line);
            if (ins == null)
                return;
            for (; delta != 0; delta -= Math.Sign(delta))
            {
                var next = ins.GetNeighbor(delta > 0);
                if (next == null)
                    break;
                ins = next;
            }

            _view._controller.CurrentLine = ins;
            CheckInternalPosition();
        }

        void CheckInternalPosition()
        {
        }

        /// <summary>
        /// Marks the wheel event handled and scrolls by the amount GetScrollAmount(30) returns.
        /// ScrollByLineCount then clamps that amount to 100 lines.
        /// </summary>
        public void Notify(WheelEventArgs si)
        {
            if (si == null)
                return;
            si.Handled = true;
            _view.ScrollByLineCount(si.GetScrollAmount(30));
        }
    }

    private class LineWindow
    {
        private ViewLine _CurrentLine;
        private MemoryLocationRequest _request;
        private bool _IsContinuous;
        /// <summary>
        /// Lowest loaded index, 0 or below. Each instruction fetched before the run lowers it by
        /// one.
        /// </summary>
        private int _HostBefore;
        /// <summary>
        /// Highest loaded index. Each instruction fetched after the run raises it by one.
        /// </summary>
        private int _MaxAfterIndex;
        /// <summary>
        /// One-shot flag. When set, the first applied fetch reports the center line, and the
        /// controller makes that line its anchor.
        /// </summary>
        private bool _containsCenter;

        public ViewLine CurrentLine
        {
            get { return _CurrentLine; }
            private set { _CurrentLine = value; }
        }

        public int direction = 1;

        public readonly List<ViewLine> linesBefore = new List<ViewLine>();
        public readonly List<ViewLine> linesAfter = new List<ViewLine>();

        public LineWindow(DisassemblyView view, MemoryLocationRequest request, bool includeAnchor)
        {
            CurrentLine = new ViewLine(view, this, 0);
            _request = request;
            _containsCenter = includeAnchor;
        }

        public ViewLine GetLine(int index)
        {
            if (index == 0)
                return CurrentLine;

            if (index > 0)
            {
                index = index - 1;
                while (linesAfter.Count <= index)
                    linesAfter.Add(new ViewLine(CurrentLine.View, this, linesAfter.Count + 1));
                return linesAfter[index];
            }
            else
            {
                index = -index - 1;
                while (linesBefore.Count <= index)
                    linesBefore.Add(new ViewLine(CurrentLine.View, this, -(linesBefore.Count + 1)));
                return linesBefore[index];
            }
        }

        /// <summary>
        /// Throws instead of returning null when the line at index has no instruction.
        /// </summary>
        public ICommandSpec GetLoadedInstruction(int index)
        {
            return GetLine(index).Instruction ?? throw new Exception(string.Format("Line {0} not loaded", index));
        }

        public FetchRange GetFetchRange(int loadedRangeMinBefore, int loadedRangeMaxAfter)
        {
            // Until the first fetch succeeds the window has no loaded run. It asks for
            // instructions starting at the request and going on after it, enough to cover line 0 through the
            // last visible line, and always at least one line.
            if (!_IsContinuous)
                return new FetchRange(_request, Math.Max(1, loadedRangeMaxAfter + 1), FetchDirection.AfterAnchorIncludingAnchor);
            else if (loadedRangeMinBefore < _HostBefore)
                return new FetchRange(GetLoadedInstruction(_HostBefore)?.ToRequest(), _HostBefore - loadedRangeMinBefore, FetchDirection.BeforeAnchor);
            else if (loadedRangeMaxAfter > _MaxAfterIndex)
                return new FetchRange(GetLoadedInstruction(_MaxAfterIndex)?.ToRequest(), loadedRangeMaxAfter - _MaxAfterIndex, FetchDirection.AfterAnchor);
            // Returned when the visible lines are already inside the loaded run. The controller
            // then finds no request and moves on to details.
            return default(FetchRange);
        }

        /// <summary>
        /// Returns true when any line's text changed. Each side stops at the first null entry, so a
        /// gap ends the run on that side. A BeforeAnchor array is in address order, so it is read
        /// from the end while the index counts down. Example: [A, B, C] with _HostBefore 0 puts C
        /// at -1, B at -2 and A at -3.
        /// </summary>
        public bool ApplyFetchedInstructions(FetchDirection order, ICommandSpec[] instructions, out ViewLine element)
        {
            bool changed = false;
            element = null;
            if (!_IsContinuous)
            {
                if (order != FetchDirection.AfterAnchorIncludingAnchor)
                    throw new Exception("Initial fetch must be AfterAnchorIncludingAnchor");
                for (int i = 0; i < instructions.Length; i++)
                {
                    if (instructions[i] == null)
                        break;
                    if (GetLine(i).SetInstruction(instructions[i]))
                        changed = true;
                    _MaxAfterIndex = i;
                }

                _IsContinuous = true;
                _HostBefore = 0;

                // Clearing the flag means only the first fetch reports the center as the anchor.
                if (_containsCenter)
                {
                    _containsCenter = false;
                    element = CurrentLine;
                }
            }
            else if (order == FetchDirection.BeforeAnchor)
            {
                for (int i = 0; i < instructions.Length; i++)
                {
                    if (instructions[instructions.Length - 1 - i] == null)
                        break;
                    if (GetLine(--_HostBefore).SetInstruction(instructions[instructions.Length - 1 - i]))
                        changed = true;
                }
            }
            else if (order == FetchDirection.AfterAnchor)
            {
                for (int i = 0; i < instructions.Length; i++)
                {
                    if (instructions[i] == null)
                        break;
                    if (GetLine(++_MaxAfterIndex).SetInstruction(instructions[i]))
                        changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// Yields lines in ascending index order, from the most negative up to the last line after
        /// the center.
        /// </summary>
        public IEnumerable<ViewLine> AllLines()
        {
            for (int i = linesBefore.Count - 1; i >= 0; i--)
                yield return linesBefore[i];
            yield return CurrentLine;
            foreach (var ln in linesAfter)
                yield return ln;
        }

        /// <summary>
        /// Returns the first line whose loaded instruction has the same address as the anchor, or
        /// null for a null anchor.
        /// </summary>
        public ViewLine FindByAnchor(IOffsetHolder anchor)
        {
            if (anchor == null)
                return null;
            foreach (var ln in AllLines())
            {
                if (ln.Instruction?.Location?.Address == anchor.Address)
                    return ln;
            }
            return null;
        }

        /// <summary>
        /// Reuses the existing line objects and renumbers them so that lines[centerIndex] becomes
        /// 0. Example: six lines with old indices -2..3 and centerIndex 4 (old index 2) get new
        /// indices -4..1. The lines keep their instructions, but the run is marked not continuous,
        /// with the anchor's address as the new request. The next fetch therefore reloads from the
        /// new center forward.
        /// </summary>
        public void Rebase(ViewLine[] lines, int centerIndex, IOffsetHolder anchor)
        {
            linesBefore.Clear();
            linesAfter.Clear();
            CurrentLine = lines[centerIndex];
            _request = new MemoryLocationRequest.AddressSource(anchor);
            _containsCenter = false;
            for (int i = 0; i < lines.Length; i++)
            {
                int index = i - centerIndex;
                lines[i].SetIndex(index);
                if (index < 0)
                    linesBefore.Add(lines[i]);
                else if (index > 0)
                    linesAfter.Add(lines[i]);
            }
            // linesBefore was filled in ascending order, but linesBefore[0] must hold index -1.
            linesBefore.Reverse();
            _IsContinuous = false;
            _HostBefore = _MaxAfterIndex = 0;
        }

        /// <summary>
        /// Checks an inclusive range, creating lines as it goes. When start is greater than end, it
        /// returns false.
        /// </summary>
        public bool HasAnyInstruction(int start, int end)
        {
            for (int i = start; i <= end; i++)
            {
                if (GetLine(i).Instruction != null)
                    return true;
            }
            return false;
        }

        public TokenPair GetInstructionsAround(int start, int end, int index)
        {
            if (index < start || index > end)
                return new TokenPair(new ICommandSpec[0], new ICommandSpec[0]);

            var before = new List<ICommandSpec>();
            var after = new List<ICommandSpec>();
            for (int i = index; i <= end; i++)
            {
                var instruction = GetLine(i).Instruction;
                if (instruction == null)
                    break;
                after.Add(instruction);
            }
            for (int i = index - 1; i >= start; i--)
            {
                var instruction = GetLine(i).Instruction;
                if (instruction == null)
                    break;
                before.Add(instruction);
            }
            return new TokenPair(before.ToArray(), after.ToArray());
        }
    }

    /// <summary>
    /// One display line. LineNumber and Count2 both hold the index relative to the window's center.
    /// The base Text shows the formatted address, while Text2 holds the instruction text that is
    /// split into elements.
    /// </summary>
    private class ViewLine : PageCache.SourceLine, IOffsetSource
    {
        public readonly DisassemblyView View;
        public readonly LineWindow Window;
        private int _LineNumber;
        private string _Text;
        private ICommandSpec _Instruction;
        /// <summary>
        /// Stays null until the controller stores details. IsMissingDetails reads that null.
        /// </summary>
        private ICommandResult? _details;

        public int LineNumber { get { return _LineNumber; } private set { _LineNumber = value; } }

        public string Text2 { get { return _Text; } private set { _Text = value; } }

        public ICommandSpec Instruction { get { return _Instruction; } private set { _Instruction = value; } }

        protected List<IIndexedNode> tokens = new List<IIndexedNode>();

        public ViewLine(DisassemblyView view, LineWindow window, int lineNumber)
        {
            View = view ?? throw new ArgumentNullException("view");
            LineNumber = lineNumber;
            Window = window;
            Count2 = lineNumber;
        }

        /// <summary>
        /// Always stores the instruction, but rebuilds the tokens only when the text "mnemonic hex"
        /// differs from before. The return value tells the window whether anything visible changed.
        /// Details are left as they were.
        /// </summary>
        public bool SetInstruction(ICommandSpec instruction)
        {
            Instruction = instruction;
            string text = instruction.MnemonicAndArguments + " " + instruction.Hex;
            if (text == Text2)
                return false;
            Text2 = text;
            tokens.Clear();

            // The whole text goes to TokenSplitter as one token, and each piece becomes a segment
            // in order. Locate and ItemLocation rely on indexes into this list.
            var builder = new EditorDocument.SegmentBuilder(View._document, this, 16);
            foreach (LexToken token in EditorDocument.TokenSplitter.Split(new SingleItemList<LexToken>(new LexToken(null, 0, Text2.Length, Text2)), Text2))
                tokens.Add((IIndexedNode)builder.CreateSegment(token.Type, token.GetText(Text2)));
            return true;
        }

        public override IList<IIndexedNode> GetElements() => tokens;

        public static ViewLine FromSource(IEditorLine line)
        {
            return line as ViewLine;
        }

        /// <summary>
        /// Unloaded lines have no address, so FormatAddress shows them as a row of dots.
        /// </summary>
        public override string Text => View.FormatAddress(Instruction?.Address);

        public ulong? Address => Instruction?.Address;

        public ICommandResult? Details { get { return _details; } private set { _details = value; } }

        /// <summary>
        /// True only for a loaded line that has no details stored yet. FetchDetails requests the
        /// first visible run of such lines.
        /// </summary>
        public bool IsMissingDetails => Instruction != null && !Details.HasValue;

        /// <summary>
        /// Never returns null, because Window.GetLine creates the neighbor if needed.
        /// </summary>
        public ViewLine GetNeighbor(bool after)
        {
            int index = after ? LineNumber + 1 : LineNumber - 1;
            return Window.GetLine(index);
        }

        public override string ToString()
        {
            return Text;
        }

        /// <summary>
        /// Used by Rebase. Keeps LineNumber and Count2 equal.
        /// </summary>
        public void SetIndex(int index)
        {
            LineNumber = index;
            Count2 = index;
        }

        /// <summary>
        /// Re-centers the window on this line, using its instruction's location as the new request.
        /// Does nothing when the line is unloaded or is not in the window's list.
        /// </summary>
        public void SelectInWindow()
        {
            IOffsetHolder anchor = Instruction?.Location;
            if (anchor == null)
                return;
            var allLines = Window.AllLines().ToArray();
            int index = -1;
            for (int i = 0; i < allLines.Length; i++)
            {
                if (allLines[i] == this)
                {
                    index = i;
                    break;
                }
            }
            if (index < 0)
                return;
            Window.Rebase(allLines, index, anchor);
        }

        internal void SetDetails(ICommandResult details)
        {
            Details = details;
        }

        /// <summary>
        /// Expands left and right from column while the characters are identifier characters.
        /// Example: in "mov eax, ebx", column 5 expands to start 4 and end 6, since the space and
        /// comma are not identifier characters, and returns "eax". A column on a non-identifier
        /// character returns null.
        /// </summary>
        internal string GetWordAt(int column)
        {
            string text = Text2;
            if (text == null || column < 0 || column >= text.Length)
                return null;
            if (!CStyleTokenizer.IsIdentifierChar(text[column]))
                return null;
            int start = column;
            for (; start > 0; start--)
            {
                if (!CStyleTokenizer.IsIdentifierChar(text[start - 1]))
                    break;
            }
            int end = column;
            for (; end < text.Length - 1; end++)
            {
                if (!CStyleTokenizer.IsIdentifierChar(text[end + 1]))
                    break;
            }
            return text.Substring(start, end - start + 1);
        }
    }

    /// <summary>
    /// Pair returned by GetInstructionInfo. Equality, hashing and Deconstruct all use both members,
    /// compared with the default comparers. ToString gives "InstructionInfo { Instruction = ...,
    /// Details = ... }".
    /// </summary>
    public struct InstructionInfo : IEquatable<InstructionInfo>
    {
        public InstructionInfo(ICommandSpec instruction, ICommandResult? details)
        {
            Instruction = instruction;
            Details = details;
        }

        public ICommandSpec Instruction { [Flag] get; set; }
        public ICommandResult? Details { [Flag] get; set; }

        [Flag]
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("InstructionInfo");
            sb.Append(" { ");
            if (ObjToStringBody(sb))
                sb.Append(' ');
            sb.Append('}');
            return sb.ToString();
        }

        [Flag]
        private bool ObjToStringBody(StringBuilder sb)
        {
            sb.Append("Instruction = ");
            sb.Append((object)Instruction);
            sb.Append(", Details = ");
            sb.Append(Details.ToString());
            return true;
        }

        public static bool operator !=(InstructionInfo left, InstructionInfo right)
        {
            return !(left == right);
        }

        public static bool operator ==(InstructionInfo left, InstructionInfo right)
        {
            return left.Equals(right);
        }

        [Flag]
        public override int GetHashCode()
        {
            return EqualityComparer<ICommandSpec>.Default.GetHashCode(Instruction) * -1521134295 + EqualityComparer<ICommandResult?>.Default.GetHashCode(Details);
        }

        [Flag]
        public override bool Equals(object obj)
        {
            return obj is InstructionInfo && Equals((InstructionInfo)obj);
        }

        [Flag]
        public bool Equals(InstructionInfo other)
        {
            return EqualityComparer<ICommandSpec>.Default.Equals(Instruction, other.Instruction) && EqualityComparer<ICommandResult?>.Default.Equals(Details, other.Details);
        }

        [Flag]
        public void Deconstruct(out ICommandSpec instruction, out ICommandResult? details)
        {
            instruction = Instruction;
            details = Details;
        }
    }

    /// <summary>
    /// Holds an element index taken from one line. TryFind returns the start of the element at the
    /// same index on another line. It returns null when the index is out of range or the line is
    /// not a SourceLine.
    /// </summary>
    private class ItemLocation : IOptionalLookup
    {
        private int _index;

        public ItemLocation(int index)
        {
            _index = index;
        }

        public TextPosition? TryFind(IEditorLine line)
        {
            var source = line as PageCache.SourceLine;
            if (source != null)
            {
                IList<IIndexedNode> elements = source.GetElements();
                if (_index < elements.Count)
                    return new TextPosition(line, elements[_index], 0);
            }
            return null;
        }
    }

    /// <summary>
    /// Drives all loading. _summary keeps the last layout pass, and _pending holds the single
    /// running task. _readFailed stops instruction fetches after a failed read. _anchorLine and
    /// _publishedLength track which tokens have been published. _loadDepth is above 0 while inside
    /// Load.
    /// </summary>
    private class LoadController
    {
        private readonly DisassemblyView _view;
        public readonly IAsyncTaskSource settings;
        private readonly TaskDispatcher _dispatcher;
        private EditorLayoutPassSummary _summary;
        private ViewLine _currentLine;
        private IPendingTask _pending;
        private bool _readFailed;
        private ViewLine _anchorLine;
        /// <summary>
        /// Total token count last published for the anchor. Tokens are published again only when
        /// the contiguous run around the anchor grows past it.
        /// </summary>
        private int _publishedLength;
        private int _loadDepth;

        public ViewLine CurrentLine
        {
            get { return _currentLine; }
            // Moving to a new line clears the failed flag, so scrolling or a new window retries
            // reads.
            set
            {
                _currentLine = value;
                _readFailed = false;
            }
        }

        /// <summary>
        /// Options passed with every details request.
        /// </summary>
        private LoadOptions _options = LoadOptions.Cached | LoadOptions.Async;

        public LoadController(DisassemblyView view, IAsyncTaskSource settings, TaskDispatcher dispatcher)
        {
            _view = view;
            this.settings = settings;
            _dispatcher = dispatcher;
        }

        /// <summary>
        /// Cancels any previous task, then subscribes for status updates and tries to complete the
        /// new one at once. _pending is set before TryComplete so that a synchronous Complete finds
        /// itself pending. The check at 720 matters because that callback may already have started
        /// a newer task, which must stay pending.
        /// </summary>
        private void SetPendingTask(IPendingTask task)
        {
            _pending?.Cancel();
            _pending = task;
            if (task != null)
            {
                task.Task.PropertyChanged += OnTaskPropertyChanged;
                _view._document.ScheduleTaskStatus(task.Task.StatusMessage);
                if (task.TryComplete())
                {
                    task.Task.PropertyChanged -= OnTaskPropertyChanged;
                    if (_pending == task)
                    {
                        _pending = null;
                        _view._document.ScheduleTaskStatus(null);
                    }
                }
            }
            else
                _view._document.ScheduleTaskStatus(null);
        }

        /// <summary>
        /// Forwards status changes only from the currently pending task. Events from superseded
        /// tasks are ignored.
        /// </summary>
        private void OnTaskPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "StatusMessage")
            {
                var task = sender as MeldeTia.Tasks.IRunningTask;
                if (task != null && _pending?.Task == task)
                    _view._document.ScheduleTaskStatus(task.StatusMessage);
            }
        }

        /// <summary>
        /// _loadDepth counts nesting, so results completing synchronously inside Load dispatch
        /// NotifyChanged instead of calling it directly.
        /// </summary>
        public void Load(EditorLayoutPassSummary summary)
        {
            try
            {
                _loadDepth++;
                _summary = summary;
                FetchInstructions();
                _view._document.ApplyInitialSelection(summary.PresentedLines);
            }
            finally
            {
                _loadDepth--;
            }
        }

        /// <summary>
        /// Gives -1, -1 and null when either visible end is not a ViewLine or the two ends lie in
        /// different windows.
        /// </summary>
        private LineWindow GetVisibleWindow(out int first, out int last)
        {
            EditorLayoutPassSummary summary = _summary;
            ViewLine firstLine = ViewLine.FromSource(summary.FirstLine);
            ViewLine lastLine = ViewLine.FromSource(summary.LastLine);
            if (firstLine == null || lastLine == null)
            {
                first = last = -1;
                return null;
            }
            if (firstLine.Window != lastLine.Window)
            {
                first = last = -1;
                return null;
            }
            first = firstLine.LineNumber;
            last = lastLine.LineNumber;
            return firstLine.Window;
        }

        /// <summary>
        /// Stops while a task is pending, while IsCancelable is true, or after a failed read. It
        /// first publishes anchor tokens if their run grew, then updates the empty state. Details
        /// are requested only when no instruction fetch is needed for the visible lines.
        /// </summary>
        private void FetchInstructions()
        {
            if (_pending != null || settings.IsCancelable)
                return;
            if (_readFailed)
                return;

            int first, last;
            LineWindow window = GetVisibleWindow(out first, out last);
            if (window == null)
                return;

            if (_anchorLine?.Window == window)
            {
                TokenPair pair = window.GetInstructionsAround(first, last, _anchorLine.LineNumber);
                if (pair.TotalLength > _publishedLength)
                {
                    _publishedLength = pair.TotalLength;
                    _view._document.PublishTokens(pair);
                }
            }

            _view._document.SetEmptyState(!window.HasAnyInstruction(first, last));
            FetchRange range = window.GetFetchRange(first, last);
            if (range.Request != null && range.Count > 0)
            {
                // The callback captures window and range, so the result is applied to the window
                // that asked for it, even if Refresh has replaced the current line since.
                TrackTask<DisassemblyResult>(settings.StartTask(range), result => OnDisassemblyRead(window, range, result));
                return;
            }
            FetchDetails();
        }

        /// <summary>
        /// When lines changed, it notifies and returns; more fetching then waits for the next Load.
        /// When nothing changed, it moves straight to details. An empty or null result sets
        /// _readFailed and throws. OnCompleted reports that exception as a status message.
        /// </summary>
        private void OnDisassemblyRead(LineWindow window, FetchRange range, IResultTask<DisassemblyResult> result)
        {
            if (result.Result?.Instructions?.Length > 0)
            {
                ViewLine anchor;
                bool changed = window.ApplyFetchedInstructions(range.Order, result.Result?.Instructions, out anchor);
                if (anchor != null)
                    SetAnchorLine(anchor);
                if (changed)
                {
                    if (_loadDepth > 0)
                    {
                        _dispatcher.InvokeOrDispatch(() => _view._document.NotifyChanged(false), ViewMode.Detailed);
                        return;
                    }
                    _view._document.NotifyChanged(false);
                    return;
                }
                FetchDetails();
                return;
            }

            _readFailed = true;
            throw new Exception("Could not read any disassembly instructions");
        }

        private void FetchDetails()
        {
            if (_pending != null || settings.IsCancelable)
                return;

            int first, last;
            LineWindow window = GetVisibleWindow(out first, out last);
            if (window == null || last < first)
                return;

            ViewLine[] lines = Enumerable.Range(first, last - first + 1)
                .Select(window.GetLine)
                .SkipWhile(line => !line.IsMissingDetails)
                .TakeWhile(line => line.IsMissingDetails)
                .ToArray();
            if (lines.Length != 0)
            {
                ICommandSpec[] instructions = MeldeTia.Tools.DataExtensions.ArraySelect(lines, line => line.Instruction);
                TrackTask<ICommandResult[]>(settings.StartTaskWithOptions(instructions, _options), result => OnDetailsRead(lines, instructions, result));
            }
        }

        /// <summary>
        /// Assigns details by position. A null result gives every line the default value. Either
        /// way each line now has a value, so IsMissingDetails turns false and those lines are not
        /// requested again.
        /// </summary>
        private void OnDetailsRead(ViewLine[] lines, ICommandSpec[] instructions, IResultTask<ICommandResult[]> result)
        {
            ICommandResult[] details = result.Result;
            for (int i = 0; i < instructions.Length; i++)
            {
                ViewLine line = lines[i];
                ICommandResult value;
                if (details == null)
                    value = default(ICommandResult);
                else
                    value = MeldeTia.Tools.DataExtensions.TryGet(details, i);
                line.SetDetails(value);
            }
            _view._document.NotifyChanged(false);
        }

        /// <summary>
        /// A null task returns false and leaves the pending task untouched. Refresh relies on that
        /// to fall back to building a new window.
        /// </summary>
        private bool TrackTask<T1>(IResultTask<T1> task, Action<IResultTask<T1>> callback) where T1 : class
        {
            if (task == null)
                return false;
            SetPendingTask(new PendingTaskWithCallback<T1>(this, task, callback));
            return true;
        }

        /// <summary>
        /// With a current line present, it first queries the request's address, and OnAnchorRead
        /// decides whether to re-center or rebuild. Without a current line, or when no query task
        /// starts, it builds a new window at once.
        /// </summary>
        internal void Refresh(MemoryLocationRequest request, bool reset)
        {
            _readFailed = false;
            if (reset)
                SetAnchorLine(null);

            if (CurrentLine != null && TrackTask<IOffsetHolder>(((IQueryableSource)settings).Query(request, false), result => OnAnchorRead(request, reset, result)))
                return;

            // The new window is reachable only through its center line, which becomes the current
            // line.
            CurrentLine = new LineWindow(_view, request, reset).CurrentLine;
            _view._document.NotifyChanged(true);
        }

        /// <summary>
        /// If the queried address is already in the current window, it re-centers there. It makes
        /// that line the anchor and puts the caret at its start, with no new window. Rebase makes
        /// the next fetch reload forward from that center. A null result throws, and an address not
        /// found in the window leads to a rebuild.
        /// </summary>
        private void OnAnchorRead(MemoryLocationRequest request, bool reset, IResultTask<IOffsetHolder> result)
        {
            IOffsetHolder anchor = result.Result;
            if (anchor != null)
            {
                ViewLine line = CurrentLine?.Window?.FindByAnchor(anchor);
                if (line != null)
                {
                    SetAnchorLine(line);
                    line.SelectInWindow();
                    _view._document.Caret = new TextPosition(line, null, 0);
                    _view._document.NotifyChanged(false);
                    return;
                }
            }
            else
                throw new Exception("Failed to read disassembly");

            CurrentLine = new LineWindow(_view, request, reset).CurrentLine;
            _view._document.NotifyChanged(true);
        }

        /// <summary>
        /// Resetting the published length makes the next FetchInstructions publish tokens again for
        /// the new anchor.
        /// </summary>
        private void SetAnchorLine(ViewLine line)
        {
            _anchorLine = line;
            _publishedLength = 0;
        }

        /// <summary>
        /// Wraps one result task. Complete runs either synchronously from TryComplete, when Result
        /// is already non-null, or from the Completed event. OnCompleted ignores tasks that are no
        /// longer pending. Exceptions from Cancel are ignored.
        /// </summary>
        private abstract class PendingTaskBase<T1> : IPendingTask where T1 : class
        {
            protected readonly LoadController owner;
            protected readonly IResultTask<T1> operation;

            protected abstract void Complete();

            public MeldeTia.Tasks.IRunningTask Task => operation;

            protected PendingTaskBase(LoadController owner, IResultTask<T1> operation)
            {
                this.owner = owner;
                this.operation = operation;
            }

            public void Cancel()
            {
                try
                {
                    operation.Cancel();
                }
                catch
                {
                }
            }

            /// <summary>
            /// Returns true only in the synchronous case. Exceptions thrown by Complete there are
            /// discarded, not shown as status.
            /// </summary>
            public bool TryComplete()
            {
                if (operation.Result != null)
                {
                    try
                    {
                        Complete();
                    }
                    catch
                    {
                    }
                    return true;
                }
                operation.Completed += OnCompleted;
                // The operation may have finished while the handler was being attached.
                if (operation.IsCompleted)
                    OnCompleted(operation, EventArgs.Empty);
                return false;
            }

            /// <summary>
            /// Clears _pending before Complete runs, so the callback can start the next fetch. A
            /// thrown exception becomes the status message.
            /// </summary>
            private void OnCompleted(object sender, EventArgs e)
            {
                if (owner._pending != this)
                    return;
                owner._pending = null;
                owner._view._document.ScheduleTaskStatus(null);
                try
                {
                    Complete();
                }
                catch (Exception ex)
                {
                    owner._view._document.ScheduleTaskStatus(new StatusMessage(ex));
                }
            }
        }

        private class PendingTaskWithCallback<T1> : PendingTaskBase<T1> where T1 : class
        {
            private readonly Action<IResultTask<T1>> _callback;

            public PendingTaskWithCallback(LoadController owner, IResultTask<T1> operation, Action<IResultTask<T1>> callback)
                : base(owner, operation)
            {
                _callback = callback;
            }

            /// <summary>
            /// Clears _pending when it still points here, as on the synchronous path. Without this,
            /// the callback's fetch methods would see a pending task and return.
            /// </summary>
            protected override void Complete()
            {
                if (owner._pending == this)
                {
                    owner._pending = null;
                    owner._view._document.ScheduleTaskStatus(null);
                }
                _callback(operation);
            }
        }

        private interface IPendingTask
        {
            bool TryComplete();
            void Cancel();
            MeldeTia.Tasks.IRunningTask Task { get; }
        }
    }
}
