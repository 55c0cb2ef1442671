/*
 * Hosts a hex editing session over an index source. It owns a HexEditorView built on that source,
 * keeps the caret and selection, and raises ViewChanged when layout settings, the caret, the
 * selection or the source data change. DataChanged events from the source invalidate the view's
 * layout before listeners are notified. A stick-to-end flag is updated from caret changes and from
 * scroll direction in ApplyViewUpdate; when partial caret recognition was enabled at construction,
 * it adds MultiLineSelectionChanged to each notification. CreateGridCell derives the column count
 * for a row, OpenChannel writes typed text into the character under the caret, and SendPacket
 * passes raw bytes to a source that accepts them.
 */
using MeldeTia.Tools;
using System;
using System.Linq;

public class HexEditor : TextViewBase, IRemoteSession, ISessionBase, ISystematicHolder, IDisposable, IEditorSource
{
    private readonly HexEditorView _View;
    private bool _SnapToPowerOfTwo;
    private bool _DoubleWidth;
    private readonly IIndexSource _Source;
    private TextPosition _Caret;
    private TextRange _Selection;
    private int _LineOffset;
    private readonly IEnumValueHandler<Capability> _UndoHistory;
    private ILanguageService2 _Editor;

    private double _LastScrollPosition;
    private bool _InsideWord;
    private readonly bool _EnablePartialCaretRecognition;
    private IFocusable _Style;

    public int SessionId
    {
        // Returns the source's DisplayWidth value rather than any stored identifier.
        get { return _Source.DisplayWidth; }
    }

    /// <summary>
    /// This setting, DoubleWidth and ColumnSpan raise a notification on every set, even when the
    /// value is unchanged, and CreateGridCell reads all three.
    /// </summary>
    public bool SnapToPowerOfTwo
    {
        get { return _SnapToPowerOfTwo; }
        set
        {
            _SnapToPowerOfTwo = value;
            NotifyChanged();
        }
    }

    public bool DoubleWidth
    {
        get { return _DoubleWidth; }
        set
        {
            _DoubleWidth = value;
            NotifyChanged();
        }
    }

    public int ColumnSpan
    {
        get { return _ColumnSpan; }
        set
        {
            _ColumnSpan = value;
            NotifyChanged();
        }
    }

    /// <summary>
    /// The column span starts at 1, and the stick-to-end flag starts out set.
    /// </summary>
    private int _ColumnSpan = 1;
    private bool _StickToEnd = true;

    public HexEditor(IAttachable root,
        IIndexSource source, bool enablePartialCaretRecognition,
        IEnumValueHandler<Capability> undoHistory = null)
        : base(root)
    {
        _EnablePartialCaretRecognition = enablePartialCaretRecognition;
        _Source = source;
        _Source.DataChanged += SourceOnDataChanged;

        // The view is created after the source is stored and subscribed, so it is built on the
        // same source object.
        _View = new HexEditorView(this, source);
        _UndoHistory = undoHistory;
    }

    private void SourceOnDataChanged(object sender, StateChangedEventArgs args)
    {
        // A null argument invalidates the layout with false.
        _View.InvalidateLayout(args?.IsActive ?? false);
        NotifyChanged();
    }

    public TextPosition Caret
    {
        // The raw caret is stored, and the getter returns its canonical form each time it is read.
        get { return HexEditorView.GetCanonicalPosition(_Caret); }
        set
        {
            if (value.SameAs(_Caret))
                return;
            _Caret = value;
            UpdateCachedInfo();
        }
    }

    public TextRange SelectionRange
    {
        get
        {
            if (!_Selection.IsValid)
                return default(TextRange);
            return new TextRange(HexEditorView.GetCanonicalPosition(_Selection.Start),
                HexEditorView.GetCanonicalPosition(_Selection.End));
        }
        set
        {
            // Unlike the caret setter, this always stores the value and raises ViewChanged, even
            // when the range is unchanged.
            _Selection = value;
            UpdateCachedInfo();
        }
    }

    /// <summary>
    /// ViewChanged fires before the flag is recomputed. Any valid selection clears the flag. With
    /// no selection, the flag is set only when the caret has a line and the view enumerates nothing
    /// from it; a null line or a non-empty enumeration clears it.
    /// </summary>
    private void UpdateCachedInfo()
    {
        ViewChanged?.Invoke(this, new OptionsEventArgs.OptionFlags(false, true));
        if (_Selection.IsValid)
        {
            _StickToEnd = false;
            return;
        }

        var line = _Caret.Line;
        if (line != null && !_View.EnumerateRange(line, 1, 1, false).Any())
        {
            _StickToEnd = true;
            return;
        }

        _StickToEnd = false;
    }

    public IOutlineCursor Presenter
    {
        get { return _View; }
    }

    public int LineOffset
    {
        get { return _LineOffset; }
        private set { _LineOffset = value; }
    }

    public IEnumValueHandler<Capability> UndoHistory
    {
        get { return _UndoHistory; }
    }

    public ILanguageService2 Editor
    {
        get { return _Editor; }
        set { _Editor = value; }
    }

    public event EventHandler<OptionsEventArgs> ViewChanged;

    public ZalmeZa.Editor.Interfaces.EditingParameters GetParameters()
    {
        return default(ZalmeZa.Editor.Interfaces.EditingParameters);
    }

    public Margins GetStyle()
    {
        return default(Margins);
    }

    public void ApplyViewUpdate(EditorLayoutPassSummary summary)
    {
        if (this.PartialCaretRecognitionEnabled)
        {
            // Scrolling forward to a summary marked as the end sets the flag, and scrolling back
            // while not at the end clears it. For example, going from 100 to 140 with IsAtEnd true
            // sets it. Any other case keeps the flag, and the new position is then stored for the
            // next comparison.
            double position = this.Presenter.Position.Offset;
            if (position > this._LastScrollPosition && summary.IsAtEnd)
            {
                this._StickToEnd = true;
            }
            else if (position < this._LastScrollPosition && !summary.IsAtEnd)
            {
                this._StickToEnd = false;
            }

            this._LastScrollPosition = position;
        }

        if (this._Source is INodeArrayWriter writer)
        {
            // A writable source receives the start node of each presented line, or null when the
            // summary has no lines.
            IEditorLine[] lines = summary.PresentedLines;
            writer.ApplyNodes(
                (lines != null)
                    ? DataExtensions.ArraySelect<IEditorLine, INode2>(lines, HexEditorView.GetStartNode)
                    : null);
        }
    }

    public void OnLayoutChanged(Severity severity, int value)
    {
    }

    public LexToken ToScreenPoint(ZalmeZa.Editor.Coordinates.SourceCoordinates coordinates,
        ExpandMode mode = ExpandMode.Default)
    {
        return default(LexToken);
    }

    public void ApplyKey(LengthBase key)
    {
        _View.SetTarget(key);
    }

    internal void NotifyChanged()
    {
        var flags = AccessRights.DimensionsModified;
        if (this.PartialCaretRecognitionEnabled && this._StickToEnd)
        {
            flags |= AccessRights.MultiLineSelectionChanged;
        }

        this.ViewChanged?.Invoke(this, new OptionsEventArgs(flags));
    }

    /// <summary>
    /// The counter's step count is divided by the characters each column needs: ColumnSpan*2+1,
    /// plus ColumnSpan more in double width. Snapping rounds counts above 16 down to a multiple of
    /// 16 and counts from 1 to 16 down to a power of two, while 0 stays 0. With ColumnSpan 1 and 40
    /// steps, 40/3 is 13, which snaps to 8; 100 steps give 33, which snaps to 32.
    /// </summary>
    internal GridCell CreateGridCell(StepCounter counter)
    {
        int bytesPerLine = Math.Max(1, counter.CountSteps(this.DoubleWidth ? counter.Kind * 2 : 0));
        int columnsPerLine = this.ColumnSpan * 2 + 1;
        if (this.DoubleWidth)
        {
            columnsPerLine += this.ColumnSpan;
        }

        int columnCount = bytesPerLine / columnsPerLine;
        if (this.SnapToPowerOfTwo)
        {
            if (columnCount > 16)
            {
                columnCount = columnCount & ~15;
            }
            else if (columnCount > 0)
            {
                int istart = 1;
                while (istart * 2 <= columnCount)
                {
                    istart *= 2;
                }

                columnCount = istart;
            }
        }

        return new GridCell(columnCount, this.ColumnSpan);
    }

    /// <summary>
    /// Only an IChainable anchor is edited, and the selection is cleared before the replacement is
    /// tried, even if that attempt then fails. If the next offset would reach the anchor's Index,
    /// the caret is left in place and RequiresNextCharacter is returned; otherwise the caret
    /// advances by one, capped at the name's length. With Index 2, offset 0 moves the caret to 1,
    /// and offset 1 returns RequiresNextCharacter.
    /// </summary>
    public ToggleKind OpenChannel(string text)
    {
        var position = Caret;
        if (position.IsValid)
        {
            if (position.Anchor is IChainable parentLine)
            {
                SelectionRange = default(TextRange);
                if (parentLine.TryReplaceCharacter(position.Offset, text) == null)
                    return ToggleKind.NothingChanged;
                if (position.Offset + 1 >= parentLine.Index)
                {
                    _InsideWord = false;
                    return ToggleKind.RequiresNextCharacter;
                }

                Caret = new TextPosition(position.Line, parentLine,
                    Math.Min(position.Offset + 1, parentLine.Name.Length));
                _InsideWord = true;
                return ToggleKind.NothingChanged;
            }
        }

        return ToggleKind.NothingChanged;
    }

    /// <summary>
    /// This does nothing when the source does not implement IRecordWriter.
    /// </summary>
    public void SendPacket(byte[] arr)
    {
        (_Source as IRecordWriter)?.WriteBytes(arr);
    }

    private bool PartialCaretRecognitionEnabled
    {
        get { return _EnablePartialCaretRecognition; }
    }

    public IFocusable Style
    {
        get { return _Style; }
        set { _Style = value; }
    }
}
