/*
 * Keeps a per-line, tokenized model of a text document for an editor view. Each EditorLine holds
 * the tokenizer state it started from, its tokens, the display segments built from them, its
 * anchors and its unsaved or edited status. Document edits reach ApplyEdit, which retokenizes the
 * changed lines and reuses old segment objects whose type and text still match. It then moves or
 * detaches anchors, splices the line list, and retokenizes the following lines until the carried
 * state matches a stored one. Changes go out through LineCollection events and ViewChanged, while
 * the caret and selection are remapped or invalidated. The rebuild, edit, save and lookup paths
 * lock _Lines, and page-cache commits wait until each EditBatch is disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Auxiliary;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;

public partial class EditorDocument : TextViewBase, ISelectionManager, ISession4, ISessionBase, ISystematicHolder, IDisposable, IEditorSource
{
    /// <summary>
    /// Holds the caret and selection endpoints. Its Changed event drives OnPositionChanged, and
    /// each edit either remaps these positions or invalidates them.
    /// </summary>
    private readonly SelectionPositions _Selection;
    /// <summary>
    /// When true, ApplyEdit throws after the splice if any line's stored index Count2 differs from
    /// its position in the list.
    /// </summary>
    private readonly bool _VerifyLineIndices;
    /// <summary>
    /// Raised by each EditorLine constructor for this owner. ApplyEdit reports the difference over
    /// one edit in its log message.
    /// </summary>
    private int _CreatedLineCount;
    /// <summary>
    /// Read before and after ApplyEdit to report how many elements the edit created.
    /// </summary>
    internal int createdElements;
    /// <summary>
    /// Raised by one for each edit that OnDocumentEdited applies.
    /// </summary>
    private int _LineOffset;
    private readonly PageCache _PageCache;
    /// <summary>
    /// Set only by the DocumentSnapshot constructor. EditorLine constructors read it to flag
    /// snapshot lines.
    /// </summary>
    private bool _IsSnapshot;
    private readonly TextDocument _TextDocument;
    /// <summary>
    /// When true, lines keep an unsaved and a recently-edited status. Edits update that status and
    /// a successful save clears the unsaved mark.
    /// </summary>
    private readonly bool _TrackLineStatus;
    /// <summary>
    /// Counts line properties such as leading spaces, tabs and line endings. Lines are tracked when
    /// built and untracked before they are rebuilt or dropped, so the counts stay balanced.
    /// </summary>
    private LineStatistics _LineStatistics;
    private readonly ObservableSetting<EditingParameters> _EditingParametersSetting;
    /// <summary>
    /// The parameters in effect: the setting's value with any pending tab or line-ending choice
    /// from OnLayoutChanged applied on top.
    /// </summary>
    private EditingParameters _EditingParameters;
    private readonly IEnumValueHandler<Capability> _UndoHistory;
    /// <summary>
    /// LineCollection wraps this same list object, so changes made here are what its indexer and
    /// enumerator see.
    /// </summary>
    private readonly List<EditorLine> _Lines;
    private readonly LineCollection _LineCollection;
    /// <summary>
    /// Null until AddLineTokenizedHandler is first called; while it is null, TokenizeLine does no
    /// handler work.
    /// </summary>
    private List<ILineTokenizedHandler> _LineTokenizedHandlers;
    /// <summary>
    /// The presenter's scroll offset at the previous ApplyViewUpdate, used to tell which way the
    /// view scrolled.
    /// </summary>
    private double _LastScrollPosition;
    /// <summary>
    /// Set by OnLayoutChanged. UpdateEditingParameters keeps applying it over later values of the
    /// setting.
    /// </summary>
    private bool? _PendingTabsMode;
    private LineEndingMode? _PendingLineEnding;
    private ILanguageService2 _Editor;
    /// <summary>
    /// _CaretTracking turns the follow-the-end feature on. _FollowEnd says whether the caret is
    /// currently following the last line. CaretTrackingEnabled sets both together.
    /// </summary>
    private bool _CaretTracking;
    private bool _FollowEnd;

    /// <summary>
    /// The lines are tokenized from the document at once and follow its edits from then on. A
    /// setting that tells of its changes is followed; with trackLineStatus the unsaved and edited
    /// state of each line is kept.
    /// </summary>
    public EditorDocument(ISystematicHolder holder, TextDocument document, bool trackLineStatus, ObservableSetting<EditingParameters> editingParametersSetting, IEnumValueHandler<Capability> undoHistory)
        : base(holder?.SystematicNode)
    {
        _TextDocument = document;
        _TrackLineStatus = trackLineStatus;
        _UndoHistory = undoHistory;
        _Lines = new List<EditorLine>();
        _LineCollection = new LineCollection(_Lines);
        _LineStatistics = new LineStatistics();
        // Presenter returns _PageCache, so the cache must be created before the selection.
        _PageCache = new PageCache(_LineCollection, undoHistory, trackLineStatus);
        // A cache rebuild reaches ViewChanged through RaiseViewChanged, which also re-resolves the
        // caret and the selection.
        _PageCache.LinesRebuilt += OnPresenterChanged;
        _Selection = new SelectionPositions(Presenter, document, undoHistory);
        _Selection.Changed += OnPositionChanged;
        _EditingParametersSetting = editingParametersSetting;
        // Changes to the setting are followed only when it also implements IObservableValue.
        if (editingParametersSetting is IObservableValue<EditingParameters> observable)
            observable.ValueChanged += OnEditingParametersChanged;
        // Parameters must exist before RetokenizeAll, which reads the indent size from them.
        UpdateEditingParameters();
        document.Stopped += OnDocumentSaved;
        document.StateChanged += OnDocumentRestored;
        // Document edits arrive through this subscription. The handler returns default(ErrorCode)
        // in every case.
        document.Breakpoints.Subscribe((sender, e) =>
        {
            OnDocumentEdited(sender, e);
            return default(ErrorCode);
        });
        // Builds every line from the current text. It runs last because it uses the cache, the
        // selection and the parameters set up above.
        RetokenizeAll();
    }

    /// <summary>
    /// Counts the edits applied since construction; OnDocumentEdited raises it before each
    /// ApplyEdit.
    /// </summary>
    public int LineOffset { get => _LineOffset; private set => _LineOffset = value; }

    public IOutlineCursor Presenter => _PageCache;

    public bool IsSnapshot { get => _IsSnapshot; private set => _IsSnapshot = value; }

    /// <summary>
    /// Returns a DocumentSnapshot that has its own TextDocument holding this document's full text,
    /// plus copies of this document's lines.
    /// </summary>
    internal EditorDocument CloneDocument()
    {
        var snapshot = new DocumentSnapshot(null);
        // The requestor is a PlaceholderEdit, the type that OnDocumentEdited returns early for, so
        // the text is copied in one replace-all without rebuilding lines.
        snapshot.Document.ResolveRange(new PlaceholderEdit(), new[] { TextEdit.ReplaceAll(EditorTextExtensions.GetTextInRange(Document, SourceRange.EntireDocument), LineBreakHandling.KeepTextBreaks) });
        // The lines the snapshot's constructor built are detached and replaced by clones.
        // IsSnapshot is already true at this point, so each clone gets the Severity2.Critical flag
        // in the EditorLine constructor.
        foreach (var line in snapshot._Lines)
            line.Detach(null);
        snapshot._Lines.Clear();
        foreach (var line in _Lines)
            snapshot._Lines.Add(line.CloneLine(snapshot));
        return snapshot;
    }

    /// <summary>
    /// After a save that was not cancelled, clears the unsaved mark on every line when status is
    /// tracked. Only lines whose status actually changed are reported to the cache.
    /// </summary>
    private void OnDocumentSaved(IDebugSession document, bool cancelled)
    {
        if (!cancelled && _TrackLineStatus)
        {
            var changedLines = new List<PageCache.SourceLine>();
            lock (_Lines)
            {
                foreach (var line in _Lines)
                {
                    bool changed = false;
                    // Passing null for the edited flag leaves the recent-edit status as it is;
                    // only the unsaved mark is cleared.
                    line.UpdateStatus(false, null, ref changed);
                    if (changed)
                        changedLines.Add(line);
                }
            }
            _PageCache.NotifyLinesAdded(changedLines);
            // One TextChanged notification covers the whole save.
            ViewChanged?.Invoke(this, new OptionsEventArgs(AccessRights.TextChanged));
        }
    }

    public event EventHandler Disposed;

    /// <summary>
    /// Disposes the editing setting first, then the base view, and raises Disposed last.
    /// </summary>
    public override void Dispose()
    {
        _EditingParametersSetting?.Dispose();
        base.Dispose();
        Disposed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Every position change is forwarded as ViewChanged with the change's reason. A caret change
    /// of kind Binary also moves the page cache's coordinates.
    /// </summary>
    private void OnPositionChanged(object sender, ChangedEventArgs e)
    {
        ViewChanged?.Invoke(this, new OptionsEventArgs.OptionFlags(e.Reason));
        if (sender == _Selection.Caret2 && e.Kind == OutputKind.Binary)
            _PageCache.OnCoordinatesChanged(_Selection.Caret2.Logical);
        if (sender == _Selection.Caret2 && _CaretTracking)
        {
            SourceCoordinates coords = _Selection.Caret2.Logical;
            // With tracking on, placing the caret on any valid line above the last one (index
            // ThreadId - 1) stops following the end.
            if (coords.Valid && coords.Line < _TextDocument.ThreadId - 1)
                _FollowEnd = false;
        }
    }

    /// <summary>
    /// Starts from the setting's value, or from EditingParameters.Default when there is no setting,
    /// then applies the pending overrides that OnLayoutChanged recorded.
    /// </summary>
    private void UpdateEditingParameters()
    {
        EditingParameters parameters = _EditingParametersSetting?.Value ?? EditingParameters.Default;
        if (_PendingTabsMode.HasValue)
            parameters.Indentation.SetTabsMode(_PendingTabsMode.Value);
        if (_PendingLineEnding.HasValue)
            parameters.DefaultLineEnding = _PendingLineEnding.Value;
        _EditingParameters = parameters;
    }

    public IEnumValueHandler<Capability> UndoHistory => _UndoHistory;

    /// <summary>
    /// Rebuilds every line from scratch inside one batch. Each index gets a fresh EditorLine, old
    /// lines are detached, and lines past the document's end are removed.
    /// </summary>
    private void RetokenizeAll()
    {
        using (var batch = new EditBatch(_PageCache))
        {
            lock (_Lines)
            {
                // Reserves room for the document's line count (ThreadId) without going below the
                // current size, because List.Capacity cannot be set smaller than Count.
                _Lines.Capacity = Math.Max(_TextDocument.ThreadId, _Lines.Count);
                IMatchableNode state = null;
                // Without a language service a plain request is used, and TokenizeLine then falls
                // back to one untyped token per line.
                DocumentReference request = Editor?.CreateTokenizationRequestTemplate() ?? new DocumentReference(null, -1, null, null, LoadOptions2.None, default(DocumentPath));
                int lineCount = _TextDocument.ThreadId;
                for (int i = 0; i < lineCount; i++)
                {
                    TextLine2 textLine = _TextDocument.GetFrame(i);
                    var line = new EditorLine(this, i);
                    // The request carries the line text as Name and the line index as Position.
                    request.Name = textLine.Text;
                    request.Position = line.Count2;
                    // A line stores the state it was tokenized from, not the state after it, so a
                    // later edit can resume tokenizing at any line.
                    line.state = state;
                    LexToken[] tokens = TokenizeLine(batch, line, ref state, request);
                    // Tokens are cut at lockable anchors before segments are built. A fresh line
                    // has no anchors, so here this returns at once.
                    line.SplitTokensByTrackers(textLine.Text, ref tokens);
                    // The builder gives each new segment the site after the previous one,
                    // advancing both the column and the character offset.
                    var builder = new SegmentBuilder(this, line, _EditingParameters.Indentation.IndentSize);
                    foreach (var token in tokens)
                        line.segments.Add(builder.CreateSegment(token.Type, token.GetText(textLine.Text)));
                    line.Tokens = tokens;
                    // An old line at the same index is replaced in place. Detaching it untracks
                    // its statistics and sets its index to -1.
                    if (i < _Lines.Count)
                    {
                        _Lines[i].Detach(_LineStatistics);
                        _Lines[i] = line;
                    }
                    else
                        _Lines.Add(line);
                    // The final line gets the last-line bit instead of a line-ending bit in the
                    // statistics.
                    _LineStatistics?.Track(line, textLine, i == lineCount - 1);
                }
                // Lines beyond the new count are detached first and then dropped.
                for (int i = lineCount; i < _Lines.Count; i++)
                    _Lines[i].Detach(_LineStatistics);
                _Lines.RemoveRange(lineCount, _Lines.Count - lineCount);
            }
            // No list of lines is passed here, unlike Clear, which lists only the lines it
            // rebuilt.
            _LineCollection.NotifyUpdated(false, null);
            RaiseViewChanged(null);
        }
    }

    /// <summary>
    /// Invalidates the caret and both selection ends so they are resolved again against the current
    /// lines. A caret with no valid visual position is put at offset 0 of the first line. With no
    /// arguments, a TextChanged notification is raised.
    /// </summary>
    private void RaiseViewChanged(OptionsEventArgs args = null)
    {
        _Selection.Caret2.Invalidate();
        _Selection.SelectionStart.Invalidate();
        _Selection.SelectionEnd.Invalidate();
        if (!_Selection.Caret2.Visual.IsValid)
            _Selection.Caret2.Visual = new TextPosition(_Lines.FirstOrDefault(), null, 0);
        if (args == null)
            args = new OptionsEventArgs(AccessRights.TextChanged);
        ViewChanged?.Invoke(this, args);
    }

    void ISelectionManager.Collapse()
    {
        ViewChanged?.Invoke(this, new OptionsEventArgs(AccessRights.TextChanged));
    }

    /// <summary>
    /// Re-tokenizes each existing line with the current Editor, starting from a null state.
    /// Segments are rebuilt only on lines whose new tokens no longer match them, and only those
    /// lines are reported to listeners.
    /// </summary>
    public void Clear()
    {
        var changedLines = new List<PageCache.SourceLine>();
        using (var batch = new EditBatch(_PageCache))
        {
            lock (_Lines)
            {
                IMatchableNode state = null;
                DocumentReference request = Editor?.CreateTokenizationRequestTemplate() ?? new DocumentReference(null, -1, null, null, LoadOptions2.None, default(DocumentPath));
                for (int i = 0; i < _Lines.Count; i++)
                {
                    EditorLine line = _Lines[i];
                    TextLine2 textLine = _TextDocument.GetFrame(i);
                    string text = request.Name = textLine.Text;
                    // A null line text ends the pass, and the remaining lines keep their old
                    // segments.
                    if (request.Name == null)
                        break;
                    request.Position = line.Count2;
                    line.state = state;
                    LexToken[] tokens = TokenizeLine(batch, line, ref state, request);
                    // Tokens are stored before the tracker split, so Tokens can hold fewer, longer
                    // tokens than the segment list.
                    line.Tokens = tokens;
                    line.SplitTokensByTrackers(text, ref tokens);
                    // MatchesTokens re-sites matching segments through TryMatch, so an unchanged
                    // line keeps its segment objects with refreshed positions. Only a mismatch
                    // clears the segments and recounts the line's statistics.
                    if (!line.MatchesTokens(text, tokens, _EditingParameters.Indentation.IndentSize))
                    {
                        _LineStatistics?.Untrack(line);
                        changedLines.Add(line);
                        var builder = new SegmentBuilder(this, line, _EditingParameters.Indentation.IndentSize);
                        line.segments.Clear();
                        foreach (var token in tokens)
                            line.segments.Add(builder.CreateSegment(token.Type, token.GetText(text)));
                        _LineStatistics?.Track(line, textLine, i == _Lines.Count - 1);
                    }
                }
            }
            _LineCollection.NotifyUpdated(false, changedLines);
            RaiseViewChanged(null);
        }
    }

    /// <summary>
    /// Runs the language tokenizer for one line, advancing state by reference, and returns the
    /// tokens split by TokenSplitter. Registered handlers see both token lists and may add markers
    /// and edits to the batch.
    /// </summary>
    private LexToken[] TokenizeLine(EditBatch batch, EditorLine line, ref IMatchableNode state, DocumentReference request)
    {
        LexToken[] tokens = Editor?.Tokenizer?.TokenizeLine(request, ref state)?.ToArray();
        if (tokens == null)
            tokens = new[] { new LexToken(null, 0, request.Name.Length, request.Name) };
        // Fills untyped gaps and gives each whitespace character its own token. Example: "a\tb"
        // with one token covering "a" becomes "a", a Tab token and an untyped "b".
        LexToken[] split = TokenSplitter.Split(tokens, request.Name);
        if (_LineTokenizedHandlers != null)
        {
            var context = new TokenizedLineContext(line, tokens, split);
            foreach (var handler in _LineTokenizedHandlers)
                handler.OnLineTokenized(context);
            // UpdateMarkers returns true when the old or new markers include an ILockable
            // annotation. Markers from Dispatch carry a FixedDecorationList, which implements
            // ILockable, so any Dispatch call qualifies. Only then are the edits queued and the
            // batch marked, which makes EditBatch commit them or invalidate the cache when it is
            // disposed.
            if (line.UpdateMarkers(context.Markers))
            {
                foreach (var edit in context.Edits)
                    batch.AddEdit(edit);
                batch.MarkCommitted();
            }
        }
        // Returns the split tokens; the handlers were also given the unsplit ones.
        return split;
    }

    /// <summary>
    /// Applies a document edit to the lines, then brings the caret and selection up to date.
    /// </summary>
    private void OnDocumentEdited(object sender, EditEventArgs e)
    {
        if (e.Target is PlaceholderEdit)
            return;
        LineOffset++;
        ApplyEdit(e.Target, e.Document);
        // While following the end, the caret is only invalidated so it is resolved again.
        // Otherwise the caret and selection are mapped through the edit's replacement mapping.
        if (_CaretTracking && _FollowEnd)
            _Selection.Caret2.Invalidate();
        else
        {
            RangeMapping mapping = e.Document.ToTextReplacement();
            SourceCoordinates newCoords;
            if (mapping.TransformCoordinates(_Selection.Caret2.Logical, out newCoords))
                _Selection.Caret2.Logical = newCoords;
            var enabledItem = e.Target as IEnabledItem;
            // An enabled IEnabledItem requestor clears the selection. Otherwise a selection with
            // both ends valid has each end remapped, and an end whose mapping fails stays where it
            // was.
            if (enabledItem != null && enabledItem.IsEnabled)
            {
                _Selection.SelectionStart.Logical = _Selection.SelectionEnd.Logical = SourceCoordinates.Invalid;
            }
            else if (_Selection.SelectionStart.Logical.Valid && _Selection.SelectionEnd.Logical.Valid)
            {
                if (mapping.TransformCoordinates(_Selection.SelectionStart.Logical, out newCoords))
                    _Selection.SelectionStart.Logical = newCoords;
                if (mapping.TransformCoordinates(_Selection.SelectionEnd.Logical, out newCoords))
                    _Selection.SelectionEnd.Logical = newCoords;
            }
        }
        // A document reduced to one line with no segments switches following back on.
        if (_CaretTracking && _Lines.Count == 1 && _Lines[0].segments.Count == 0)
            _FollowEnd = true;
    }

    /// <summary>
    /// Only a RestoreStateEventArgs raises a view change. AutoScroll is added to TextChanged while
    /// the caret is following the end.
    /// </summary>
    private void OnDocumentRestored(object sender, DocumentEventArgs e)
    {
        if (e is RestoreStateEventArgs)
        {
            AccessRights rights = AccessRights.TextChanged;
            if (_CaretTracking && _FollowEnd)
                rights |= AccessRights.AutoScroll;
            ViewChanged?.Invoke(this, new OptionsEventArgs.SimpleFlagsEventArgs(rights));
        }
    }

    /// <summary>
    /// Rebuilds the lines an edit touched, then splices them into _Lines. Elements are reused from
    /// the first old line, anchors are moved, status is updated, and later lines are retokenized
    /// while the tokenizer state differs. Returns the edit's new end.
    /// </summary>
    private SourceCoordinates ApplyEdit(IEditRequestor requestor, TranslatedEdit edit)
    {
        using (var batch = new EditBatch(_PageCache))
        {
            lock (_Lines)
            {
                // Lines present in both the old and new ranges are replaced in place; the rest are
                // inserted or removed. Example: 2 old lines becoming 5 gives 2 replacements and 3
                // insertions.
                int commonLineCount = Math.Min(edit.OldLineCount, edit.NewLineCount);
                // True when the edit reaches the last line, so the final new line is counted as
                // last in the statistics.
                bool editsLastLine = edit.OldRange.ExclusiveEnd.Line == _Lines.Count - 1;
                UndoHistory?.HandleValue(Capability.Execute, string.Format("Applying edit: {0}", edit));
                int oldCreatedLines = _CreatedLineCount;
                int oldCreatedElements = createdElements;
                var newLines = new EditorLine[edit.NewLineCount];
                // Tokenizing resumes from the state stored on the first edited line, which is the
                // state that line started from.
                IMatchableNode state = _Lines[edit.StartLine].state;
                DocumentReference request = Editor?.CreateTokenizationRequestTemplate() ?? new DocumentReference(null, -1, null, null, LoadOptions2.None, default(DocumentPath));
                // parts[i] supplies the text of new line i. The first part's Prefix and Suffix
                // locate the old text kept around the change.
                TranslatedEdit.EditPart[] parts = edit.ToParts();
                bool keepLastLineStatus = false;
                // Sets keepLastLineStatus when the last part has no prefix and empty outside text,
                // and its suffix starts at column 0 of the old end line and spans that whole line.
                // The last new line is then that old line unchanged, and its status is left alone.
                if (_TrackLineStatus && parts.Length > 1 && parts[parts.Length - 1].Prefix == null)
                {
                    TranslatedEdit.Segment.OutsideSegment outside = parts[parts.Length - 1].Outside;
                    if (outside != null && outside.Text?.Length == 0)
                    {
                        TranslatedEdit.EditPart lastPart = parts[parts.Length - 1];
                        if (lastPart.Suffix?.Start == new SourceCoordinates(edit.OldRange.ExclusiveEnd.Line, 0))
                        {
                            TextLine2 textLine = _TextDocument.GetFrame(lastPart.Suffix.Start.Line);
                            if (textLine.Length == lastPart.Suffix.Length)
                                keepLastLineStatus = true;
                        }
                    }
                }

                for (int i = 0; i < edit.NewLineCount; i++)
                {
                    TranslatedEdit.EditPart part = parts[i];
                    string text = part.Text;
                    IMatchableNode previousState = state;
                    request.Name = text;
                    request.Position = edit.StartLine + i;
                    LexToken[] tokens;
                    EditorLine line;
                    if (i == 0)
                    {
                        // The first new line reuses the existing EditorLine object, so it keeps
                        // its identity and whatever trackers UpdateTrackers leaves on it.
                        line = newLines[i] = _Lines[edit.StartLine + i];
                        tokens = TokenizeLine(batch, line, ref state, request);
                        _LineStatistics?.Untrack(line);
                        var builder = new SegmentBuilder(this, line, _EditingParameters.Indentation.IndentSize);
                        // Old segments are matched first against the kept prefix of the old line.
                        // The cursor's Offset converts old positions into new ones.
                        ChunkCursor cursor = ChunkCursor.Create(part.Prefix, _Lines, 0);
                        bool inPrefix = true;
                        var patcher = new TokenListPatcher(line);
                        foreach (var token in tokens)
                        {
                            PageCache.TextElement reused = null;
                            string tokenText = token.GetText(text);
                            while (true)
                            {
                                PageCache.TextElement candidate = cursor.Current;
                                // When the prefix runs out and the suffix lies on the same old
                                // line, matching switches to the suffix. Its cursor offset maps
                                // the old suffix positions onto the new text after part.EndOffset.
                                if (candidate == null && inPrefix)
                                {
                                    if (part.Suffix?.Start.Line == edit.StartLine)
                                    {
                                        cursor = ChunkCursor.Create(part.Suffix, _Lines, part.EndOffset);
                                        inPrefix = false;
                                        candidate = cursor.Current;
                                    }
                                }
                                // Candidates are skipped until one matches, and the search stops
                                // at a candidate that would start after the token. Example: a
                                // suffix at old offset 10 placed at new offset 7 gives Offset -3,
                                // so an old element at 12 is compared as 9.
                                if (candidate == null || candidate.Site.Offset + cursor.Offset > token.Start)
                                    break;
                                // On a match, TryMatch also moves the reused element to the
                                // builder's current column and offset.
                                if (builder.TryMatch(token.Type, tokenText, candidate))
                                {
                                    cursor.Advance();
                                    reused = candidate;
                                    break;
                                }
                                cursor.Advance();
                            }
                            // Each token becomes either a reused old element or a new one. The
                            // patcher keeps unchanged runs in place instead of rebuilding the
                            // list.
                            if (reused == null)
                                patcher.AddSegment(builder.CreateSegment(token.Type, tokenText), false);
                            else
                                patcher.AddSegment(reused, true);
                        }
                        patcher.Commit();
                    }
                    else
                    {
                        // Every other new line is a fresh object. It takes the status of the old
                        // line at the same index if there is one; past the end nothing is copied.
                        line = newLines[i] = new EditorLine(this, edit.StartLine + i) { Count2 = edit.StartLine + i };
                        line.CopyStatusFrom(DataExtensions.TryGet<EditorLine>(_Lines, edit.StartLine + i));
                        tokens = TokenizeLine(batch, line, ref state, request);
                        var builder = new SegmentBuilder(this, line, _EditingParameters.Indentation.IndentSize);
                        foreach (var token in tokens)
                            line.segments.Add(builder.CreateSegment(token.Type, token.GetText(text)));
                    }
                    // The line stores the state it started from, while state itself goes on to the
                    // next line.
                    line.state = previousState;
                    line.Tokens = tokens;
                    _LineStatistics?.Track(line, TextLine2.Create(text, part.StartsLine), i == edit.NewLineCount - 1 && editsLastLine);
                }

                // Anchors on the old lines are dropped or moved before segments are split, so
                // lockable anchors already sit on their new lines.
                UpdateTrackers(edit, newLines);
                foreach (var newLine in newLines)
                    newLine.SplitSegmentsByTrackers();

                // Captured before the splice. Its first entry is the same object as newLines[0].
                var oldLines = new EditorLine[edit.OldLineCount];
                for (int i = 0; i < edit.OldLineCount; i++)
                    oldLines[i] = _Lines[edit.StartLine + i];

                bool statusChanged = false;
                if (_TrackLineStatus)
                {
                    // The old lines' status is attached to the edit as two bit lists, unsaved and
                    // recently edited, for a requestor that implements ILineEditObserver.
                    edit.Bounds = new OptionalBounds(new BitList(oldLines.Select(l => l.IsUnsaved)), new BitList(oldLines.Select(l => l.IsRecentlyEdited)));
                    OptionalBounds observed = (requestor as ILineEditObserver)?.OnLinesEdited(edit) ?? default(OptionalBounds);
                    // An edit from a SavedStateEditRequestor marks lines as edited but not
                    // unsaved.
                    bool markUnsaved = !(requestor is SavedStateEditRequestor);
                    // Unless the requestor is a focused editor, every new line is marked recently
                    // edited. The last line is skipped when keepLastLineStatus holds.
                    if ((requestor as IFocusableEditor)?.IsFocused != true)
                    {
                        for (int i = 0; i < newLines.Length; i++)
                        {
                            if (keepLastLineStatus && i == newLines.Length - 1)
                                break;
                            newLines[i].UpdateStatus(markUnsaved, true, ref statusChanged);
                        }
                    }
                    // Bits returned by the observer override each line's status, and a missing bit
                    // keeps the current value.
                    if (observed.HasAny)
                    {
                        for (int i = 0; i < newLines.Length; i++)
                        {
                            bool? unsaved = observed.Start?.TryGetBit(i);
                            bool? recentlyEdited = observed.End?.TryGetBit(i);
                            newLines[i].UpdateStatus(unsaved ?? newLines[i].IsUnsaved, recentlyEdited ?? newLines[i].IsRecentlyEdited, ref statusChanged);
                        }
                    }
                }

                for (int i = 0; i < commonLineCount; i++)
                    _Lines[edit.StartLine + i] = newLines[i];
                if (edit.NewLineCount > edit.OldLineCount)
                {
                    // Null placeholders are inserted first and then filled with the extra new
                    // lines.
                    _Lines.InsertRange(edit.StartLine + commonLineCount, new EditorLine[edit.NewLineCount - edit.OldLineCount]);
                    for (int i = 0; i < edit.NewLineCount - commonLineCount; i++)
                        _Lines[edit.StartLine + commonLineCount + i] = newLines[commonLineCount + i];
                }
                else if (edit.OldLineCount > edit.NewLineCount)
                    _Lines.RemoveRange(edit.StartLine + edit.NewLineCount, edit.OldLineCount - edit.NewLineCount);

                // The following lines are renumbered and retokenized until the state settles.
                // Returns how many were retokenized.
                int retokenized = RetokenizeFollowingLines(batch, edit, ref state, request);
                if (_VerifyLineIndices)
                    VerifyLineIndices();

                // Listeners get the old and new line arrays together through LineRemoved.
                _LineCollection.ApplyEdit(requestor, edit, oldLines, newLines, statusChanged);
                EditorLine firstLine = newLines.FirstOrDefault();
                foreach (var oldLine in oldLines)
                {
                    // The first old line lives on as the first new line, so it is not detached.
                    if (oldLine != firstLine)
                        oldLine.Detach(_LineStatistics);
                }

                if (UndoHistory != null)
                {
                    // The counters taken before the edit give the number of lines and elements it
                    // created.
                    string message = string.Format("Applied edit with {0} new lines and {1} new elements", _CreatedLineCount - oldCreatedLines, createdElements - oldCreatedElements);
                    if (retokenized > 0)
                        message += string.Format("; ({0} lines re-tokenized)", retokenized);
                    UndoHistory?.HandleValue(Capability.Execute, message);
                }
                return edit.NewEnd;
            }
        }
    }

    public void AddLineTokenizedHandler(ILineTokenizedHandler handler)
    {
        if (_LineTokenizedHandlers == null)
            _LineTokenizedHandlers = new List<ILineTokenizedHandler>();
        _LineTokenizedHandlers.Add(handler);
    }

    /// <summary>
    /// Moves or drops anchors on each old line according to where the change falls on it. A
    /// single-line change keeps anchors after its end and shifts them onto the last new line.
    /// Across several lines, the first line loses anchors from the start column on, middle lines
    /// lose all of them, and the last line passes those after the end column on.
    /// </summary>
    private void UpdateTrackers(TranslatedEdit edit, EditorLine[] newLines)
    {
        for (int i = 0; i < edit.OldLineCount; i++)
        {
            if (edit.OldLineCount == 1)
                _Lines[edit.StartLine + i].ApplyChange(edit.Change.Range.InclusiveStart.CharOffset, edit.Change.Range.ExclusiveEnd.CharOffset, newLines.Last(), edit.LastLineLength);
            else if (i == 0)
                _Lines[edit.StartLine + i].ApplyChange(edit.Change.Range.InclusiveStart.CharOffset, int.MaxValue, null, -1);
            else if (i == edit.OldLineCount - 1)
                _Lines[edit.StartLine + i].ApplyChange(0, edit.Change.Range.ExclusiveEnd.CharOffset, newLines.Last(), edit.LastLineLength);
            else
                _Lines[edit.StartLine + i].ApplyChange(0, int.MaxValue, null, -1);
        }
    }

    /// <summary>
    /// Walks the lines after the edit, fixing each stored index and retokenizing while the carried
    /// state differs from a line's stored starting state.
    /// </summary>
    private int RetokenizeFollowingLines(EditBatch batch, TranslatedEdit edit, ref IMatchableNode state, DocumentReference request)
    {
        bool stateDiffers = true;
        int retokenized = 0;
        for (int i = edit.StartLine + edit.NewLineCount; i < _Lines.Count; i++)
        {
            // Stops once the state has settled and the line's index is already correct. Example:
            // an edit that keeps the line count stops at the first following line whose stored
            // state matches; one that adds lines renumbers every following line.
            if (_Lines[i].Count2 == i && !stateDiffers)
                break;
            _Lines[i].Count2 = i;
            if (stateDiffers)
            {
                // Once the carried state equals the stored one, later lines would tokenize the
                // same way, so only renumbering continues.
                if (EqualityHelpers.AreEquivalent(_Lines[i].state, state))
                    stateDiffers = false;
                else
                {
                    retokenized++;
                    _Lines[i].state = state;
                    // A line whose text cannot be read aborts with an exception.
                    request.Name = _TextDocument.GetFrame(i).Text ?? throw new Exception(string.Format("Failed to get line #{0}", i));
                    request.Position = i;
                    LexToken[] tokens = TokenizeLine(batch, _Lines[i], ref state, request);
                    _Lines[i].Tokens = tokens;
                    _Lines[i].SplitTokensByTrackers(request.Name, ref tokens);
                    var builder = new SegmentBuilder(this, _Lines[i], _EditingParameters.Indentation.IndentSize);
                    // The cursor spans the whole old line with no offset shift, so elements at the
                    // same positions can be reused.
                    var cursor = new ChunkCursor(_Lines[i], 0, request.Name.Length, 0);
                    var collector = new TokenCollector(_Lines[i]);
                    foreach (var token in tokens)
                    {
                        PageCache.TextElement reused = null;
                        string tokenText = token.GetText(request.Name);
                        while (true)
                        {
                            PageCache.TextElement candidate = cursor.Current;
                            if (candidate == null || candidate.Site.Offset > token.Start)
                                break;
                            if (builder.TryMatch(token.Type, tokenText, candidate))
                            {
                                cursor.Advance();
                                reused = candidate;
                                break;
                            }
                            cursor.Advance();
                        }
                        if (reused == null)
                            collector.Add4(builder.CreateSegment(token.Type, tokenText), false);
                        else
                            collector.Add4(reused, true);
                    }
                    // The collected elements replace the line's whole segment list.
                    collector.Commit();
                }
            }
        }
        return retokenized;
    }

    /// <summary>
    /// Throws on the first line whose stored index Count2 differs from its position in the list.
    /// </summary>
    private void VerifyLineIndices()
    {
        for (int i = 0; i < _Lines.Count; i++)
        {
            if (_Lines[i].Count2 != i)
                throw new Exception("Mismatching line index");
        }
    }

    /// <summary>
    /// When tracking is on, scrolling further down with the layout at the end starts following.
    /// Scrolling up with the layout not at the end stops it. In every other case the state is kept.
    /// </summary>
    public void ApplyViewUpdate(EditorLayoutPassSummary summary)
    {
        if (CaretTrackingEnabled)
        {
            double position = Presenter.Position.Offset;
            if (position > _LastScrollPosition && summary.IsAtEnd)
                _FollowEnd = true;
            else if (position < _LastScrollPosition && !summary.IsAtEnd)
                _FollowEnd = false;
            _LastScrollPosition = position;
        }
    }

    /// <summary>
    /// Returns the counts from the line statistics, or default(Margins) when there are none.
    /// </summary>
    public Margins GetStyle()
    {
        return _LineStatistics?.GetStatistics() ?? default(Margins);
    }

    /// <summary>
    /// Rewrites indentation or line endings across the document and records the choice for later
    /// edits. Warning converts spaces to tabs, Error converts tabs to spaces, Hint gives CRLF
    /// breaks and Info gives LF breaks. None does nothing.
    /// </summary>
    public void OnLayoutChanged(Severity conversion, int options)
    {
        if (conversion == Severity.None)
            return;
        var edits = new List<TextEdit>();
        // For Hint and Info the last line is skipped, since there is no line break after it to
        // replace.
        int lastLine = Document.ThreadId - 1;
        if (conversion == Severity.Hint || conversion == Severity.Info)
            lastLine--;
        // Edits are collected from the bottom line upward.
        for (int i = lastLine; i >= 0; i--)
        {
            TextLine2 textLine = Document.GetFrame(i);
            switch (conversion)
            {
                case Severity.Warning:
                    _EditingParameters.ComputeSpacesToTabsConversion(i, textLine.Text, edits);
                    break;
                case Severity.Error:
                    _EditingParameters.ComputeTabsToSpacesConversion(i, textLine.Text, edits);
                    break;
                case Severity.Hint:
                    // The edit spans the break between line i and line i+1, from the end of line
                    // i's text to column 0 of the next line.
                    if (!textLine.EndsWithCr)
                        edits.Add(new TextEdit(new SourceRange(new SourceCoordinates(i, textLine.Length), new SourceCoordinates(i + 1, 0)), "\r\n", LineBreakHandling.KeepTextBreaks));
                    break;
                case Severity.Info:
                    if (textLine.EndsWithCr)
                        edits.Add(new TextEdit(new SourceRange(new SourceCoordinates(i, textLine.Length), new SourceCoordinates(i + 1, 0)), "\n", LineBreakHandling.KeepTextBreaks));
                    break;
            }
        }
        if (edits.Count > 0)
        {
            // All collected edits are applied in one ResolveRange call inside the scope returned
            // by Attach.
            using (Document?.Attach(null, "Updating layout", true))
            {
                Document.ResolveRange(null, edits.ToArray());
            }
        }
        // The chosen mode is stored as pending, so it keeps overriding the setting after this
        // call.
        switch (conversion)
        {
            case Severity.Warning:
                _PendingTabsMode = true;
                break;
            case Severity.Error:
                _PendingTabsMode = false;
                break;
            case Severity.Hint:
                _PendingLineEnding = LineEndingMode.CRLF;
                break;
            case Severity.Info:
                _PendingLineEnding = LineEndingMode.LF;
                break;
        }
        UpdateEditingParameters();
    }

    /// <summary>
    /// Returns the tokenizer state a line started from. An index of int.MaxValue selects the last
    /// line.
    /// </summary>
    public IMatchableNode GetLineState(int index)
    {
        lock (_Lines)
        {
            EditorLine line = DataExtensions.TryGet<EditorLine>(_Lines, index);
            if (index == int.MaxValue)
                line = _Lines.LastOrDefault();
            return line?.state;
        }
    }

    /// <summary>
    /// Finds the token at a position. A line of int.MaxValue means the last line, and an offset of
    /// -1 returns a plan from the line's state when that state is an IPlanner. Otherwise it returns
    /// the first token ending after the offset, or ending at it with PreferPrevious. Example: with
    /// tokens [0,3) and [3,5), offset 3 gives the first token under PreferPrevious and the second
    /// otherwise.
    /// </summary>
    public LexToken ToScreenPoint(SourceCoordinates coords, ExpandMode mode)
    {
        lock (_Lines)
        {
            EditorLine line = DataExtensions.TryGet<EditorLine>(_Lines, coords.Line);
            if (coords.Line == int.MaxValue)
                line = _Lines.LastOrDefault();
            if (coords.CharOffset == -1)
            {
                var planner = line?.state as IPlanner;
                if (planner == null)
                    return default(LexToken);
                return planner.CreatePlan();
            }
            LexToken[] tokens = line?.Tokens;
            if (tokens == null)
                return default(LexToken);
            foreach (var token in tokens)
            {
                if (coords.CharOffset < token.End)
                    return token;
                if (coords.CharOffset == token.End && mode == ExpandMode.PreferPrevious)
                    return token;
            }
            return default(LexToken);
        }
    }

    internal ITextAnchor CreateAnchorCore(SourceCoordinates coords, SelectionMode mode, IAnchorAnnotation annotation)
    {
        // Adds a tracker to the line at coords.Line; no tracker is added when there is no line at
        // that index.
        return DataExtensions.TryGet<EditorLine>(_Lines, coords.Line)?.AddTracker(coords.CharOffset, mode, annotation);
    }

    public ITextAnchor Select(SourceCoordinates coords, SelectionMode mode, IAnchorAnnotation annotation = null)
    {
        // Anchors whose annotation is ILockable are rejected here with an exception.
        if (annotation is ILockable)
            throw new InvalidOperationException("Line-altering anchors must be injected via IDocumentAugmentationSet");
        return CreateAnchorCore(coords, mode, annotation);
    }

    public ISessionManager Snapshot()
    {
        // The augmentation is created by the page cache for this document.
        return _PageCache.CreateAugmentation(this);
    }

    public TextPosition Caret
    {
        get => _Selection.Caret2.Visual;
        set => _Selection.Caret2.Visual = value;
    }

    public TextRange SelectionRange
    {
        get => new TextRange(_Selection.SelectionStart.Visual, _Selection.SelectionEnd.Visual);
        set
        {
            // Setting a range equal to the current one is a no-op.
            if (value.Equals(SelectionRange))
                return;
            _Selection.SelectionStart.Visual = value.Start;
            _Selection.SelectionEnd.Visual = value.End;
        }
    }

    public IDebugSession Document => _TextDocument;

    public ISelectionModel Editor2 => _Selection;

    public ScrollBarTags<T> GetOptions<T>(IHighlightSource<T> option) where T : struct, Enum
    {
        return _PageCache.ConvertEnum<T>(option);
    }

    public ScrollBarTags<T> GetDefaultOptions<T>() where T : struct, Enum
    {
        return _PageCache.CreateStaticHighlights<T>();
    }

    /// <summary>
    /// Joins the segment names of each line and adds the line's terminator after every line except
    /// the last.
    /// </summary>
    public string GetText()
    {
        var builder = new StringBuilder();
        foreach (var line in _Lines)
        {
            foreach (var segment in line.segments)
                builder.Append(segment.Name);
            TextLine2 textLine = Document.GetFrame(line.Count2);
            if (line.Count2 < _Lines.Count - 1)
                builder.Append(textLine.LineTerminator);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Converts a visual position to line and column. The line comes from the position or from its
    /// anchor element's site, and it must belong to this document or Invalid is returned. With no
    /// anchor the result is the line's start; an ILocatedNode anchor supplies the coordinates.
    /// </summary>
    public SourceCoordinates ConvertPosition(TextPosition position)
    {
        var line = position.Line as EditorLine;
        if (line == null)
            line = (position.Anchor as PageCache.TextElement)?.Site.Line as EditorLine;
        if (line?.owner != this)
            return SourceCoordinates.Invalid;
        if (position.Anchor == null)
            return new SourceCoordinates(line.Count2, 0);
        var located = position.Anchor as ILocatedNode;
        if (located != null)
            return located.GetCoordinates(position.Offset);
        return SourceCoordinates.Invalid;
    }

    internal void LinkLine(int index, PageCache.SourceLine other)
    {
        // Joins a line and another line through their Next fields in both directions.
        // DocumentSnapshot.Dispose breaks these links.
        EditorLine line = DataExtensions.TryGet<EditorLine>(_Lines, index) ?? throw new IndexOutOfRangeException(string.Format("Invalid line index {0} out of {1}", index, _Lines.Count));
        line.Next = other;
        other.Next = line;
    }

    public ILanguageService2 Editor
    {
        get => _Editor;
        set
        {
            _Editor = value;
            // Setting the service re-tokenizes every line through Clear, which rebuilds only lines
            // whose tokens differ.
            Clear();
        }
    }

    /// <summary>
    /// Returns the stored parameters, except that tab mode is overridden from the statistics. When
    /// Right and Bottom add up to at least 5, tabs are on if Right exceeds Bottom.
    /// </summary>
    EditingParameters IEditorSource.GetParameters()
    {
        EditingParameters parameters = _EditingParameters;
        Margins statistics = _LineStatistics?.GetStatistics() ?? default(Margins);
        if (statistics.Right + statistics.Bottom >= 5)
            parameters.Indentation.SetTabsMode(statistics.Right > statistics.Bottom);
        return parameters;
    }

    public bool CaretTrackingEnabled
    {
        get => _CaretTracking;
        // Turning tracking on also starts following the end, and turning it off stops following.
        set { _CaretTracking = _FollowEnd = value; }
    }

    public ScrollBarTags<TextLineStatusKind> LineStatuses => _PageCache.StatusHighlights;

    public event EventHandler Invalidated;

    public event EventHandler<OptionsEventArgs> ViewChanged;

    /// <summary>
    /// The indent size is compared before the update. A change forces a full RetokenizeAll, because
    /// tab segment widths depend on it.
    /// </summary>
    private void OnEditingParametersChanged(IObservableValue<EditingParameters> sender, ValueChangedEventArgs<EditingParameters> e)
    {
        bool indentChanged = !(_EditingParameters.Indentation.IndentSize == e.Value.Indentation.IndentSize);
        UpdateEditingParameters();
        if (indentChanged)
            RetokenizeAll();
    }

    private void OnPresenterChanged(object sender, OptionsEventArgs e)
    {
        RaiseViewChanged(e);
    }

    /// <summary>
    /// Presents the shared line list to the page cache. NotifyUpdated raises LineInserted, and
    /// ApplyEdit raises LineRemoved with the full old and new line arrays.
    /// </summary>
    private class LineCollection : IEventSource, IResultList, IEnumerable<PageCache.SourceLine>
    {
        private List<EditorLine> _Lines;

        public LineCollection(List<EditorLine> lines)
        {
            _Lines = lines;
        }

        public PageCache.SourceLine this[int index] => _Lines[index];

        public int Count => _Lines.Count;

        public event EventHandler<ItemsChangedEventArgs> LineInserted;

        public event EventHandler<TextChangeEventArgs> LineRemoved;

        public IEnumerator<PageCache.SourceLine> GetEnumerator()
        {
            foreach (var line in _Lines)
                yield return line;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _Lines.GetEnumerator();
        }

        public void ApplyEdit(IEditRequestor requestor, TranslatedEdit edit, PageCache.SourceLine[] oldLines, PageCache.SourceLine[] newLines, bool statusChanged)
        {
            var args = new TextChangeEventArgs(requestor, edit, oldLines, newLines, statusChanged);
            LineRemoved?.Invoke(this, args);
        }

        public void NotifyUpdated(bool reset, List<PageCache.SourceLine> lines = null)
        {
            LineInserted?.Invoke(this, new ItemsChangedEventArgs(lines, reset));
        }
    }

    /// <summary>
    /// Marks the replace-all that fills a snapshot, so OnDocumentEdited ignores it.
    /// </summary>
    private class PlaceholderEdit : IEditRequestor
    {
    }

    /// <summary>
    /// A detached copy of an editor document with its own TextDocument, no holder, no editing
    /// setting and no line-status tracking.
    /// </summary>
    private class DocumentSnapshot : EditorDocument, IFullSession
    {
        public DocumentSnapshot(IEnumValueHandler<Capability> undoHistory = null)
            : base(null, new TextDocument(null), false, null, undoHistory)
        {
            IsSnapshot = true;
        }

        public override void Dispose()
        {
            // Breaks the two-way Next links that LinkLine created before disposing.
            foreach (var line in _Lines)
            {
                var other = line.Next as PageCache.SourceLine;
                if (other != null)
                {
                    other.Next = null;
                    line.Next = null;
                }
            }
            base.Dispose();
        }

        /// <summary>
        /// Returns a ClonedEditorLine copy of the line at index, sharing its tokens, and adds the
        /// given severity flag to the copy.
        /// </summary>
        public IPositionMapper Open(int index, Severity2 severity = Severity2.Info)
        {
            IPositionMapper mapper = ((IResultProvider)_Lines[index])?.GetResult();
            var line = mapper as PageCache.SourceLine;
            if (line != null)
                line.AddFlag(severity);
            return mapper;
        }
    }

    /// <summary>
    /// The three static instances are told apart by reference. Tab gets a tab-stop width in
    /// SegmentBuilder, Space marks whitespace gaps before they are split, and Other marks any other
    /// whitespace character.
    /// </summary>
    private class WhitespaceClassification : IPresentable, IThemedPresentable
    {
        private readonly ViewOptions _Flags;
        private object _PresenterCache;

        public ViewOptions Flags => _Flags;

        public object PresenterCache
        {
            get => _PresenterCache;
            set => _PresenterCache = value;
        }

        public object RawValueForColorMapping => null;

        public MessageKind2 Theme => MessageKind2.Output;

        public override string ToString()
        {
            return "(whitespace)";
        }

        public static readonly IPresentable Space = new WhitespaceClassification();
        public static readonly IPresentable Tab = new WhitespaceClassification();
        public static readonly IPresentable Other = new WhitespaceClassification();
    }

    public static class TokenSplitter
    {
        /// <summary>
        /// No token may be longer than this; longer tokens are cut into chunks of this size.
        /// </summary>
        private const int MaxTokenLength = 65535;

        /// <summary>
        /// Inserts tokens for text the tokenizer left uncovered, both between tokens and after the
        /// last one.
        /// </summary>
        private static List<LexToken> AddWhitespaceGaps(IEnumerable<LexToken> tokens, string text)
        {
            int position = 0;
            var result = new List<LexToken>();
            foreach (var token in tokens)
            {
                if (position < token.Start)
                    SplitWhitespaceRange(result, text, position, token.Start);
                result.Add(token);
                position = token.End;
            }
            if (position < text?.Length)
                SplitWhitespaceRange(result, text, position, text.Length);
            return result;
        }

        /// <summary>
        /// Divides a gap into alternating runs: non-whitespace runs become untyped tokens and
        /// whitespace runs become Space tokens.
        /// </summary>
        private static void SplitWhitespaceRange(List<LexToken> result, string text, int start, int end)
        {
            int i = start;
            while (i < end)
            {
                int wordEnd = i;
                while (wordEnd < end && !char.IsWhiteSpace(text[wordEnd]))
                    wordEnd++;
                if (wordEnd > i)
                    result.Add(new LexToken(null, i, wordEnd, text));
                int spaceEnd = wordEnd;
                while (spaceEnd < end && char.IsWhiteSpace(text[spaceEnd]))
                    spaceEnd++;
                if (spaceEnd > wordEnd)
                    result.Add(new LexToken(WhitespaceClassification.Space, wordEnd, spaceEnd, text));
                i = spaceEnd;
            }
        }

        /// <summary>
        /// Cuts tokens longer than chunkSize into pieces of that size and passes shorter ones
        /// through. Example: a 140000-character token becomes pieces of 65535, 65535 and 8930.
        /// </summary>
        private static IEnumerable<LexToken> SplitLongTokens(IEnumerable<LexToken> tokens, string text, int chunkSize)
        {
            foreach (var token in tokens)
            {
                if (token.Length <= chunkSize)
                {
                    yield return token;
                    continue;
                }
                for (int offset = token.Start; offset < token.End; offset += chunkSize)
                    yield return token.CopyWith(offset, Math.Min(offset + chunkSize, token.End), text);
            }
        }

        /// <summary>
        /// Cuts each token around every whitespace character. A tab becomes a one-character Tab
        /// token, any other whitespace becomes a one-character Other token, and the pieces between
        /// them keep the token's type.
        /// </summary>
        private static IEnumerable<LexToken> SplitWhitespaceCharacters(IEnumerable<LexToken> tokens, string text)
        {
            foreach (var token in tokens)
            {
                string tokenText = token.GetText(text);
                int pieceStart = 0;
                for (int i = 0; i < tokenText.Length; i++)
                {
                    if (!char.IsWhiteSpace(tokenText[i]))
                        continue;
                    if (pieceStart < i)
                        yield return token.CopyWith(token.Start + pieceStart, token.Start + i, text);
                    if (tokenText[i] == '\t')
                        yield return new LexToken(WhitespaceClassification.Tab, token.Start + i, token.Start + i + 1, text);
                    else
                        yield return new LexToken(WhitespaceClassification.Other, token.Start + i, token.Start + i + 1, text);
                    pieceStart = i + 1;
                }
                if (pieceStart < tokenText.Length)
                    yield return token.CopyWith(token.Start + pieceStart, token.Start + tokenText.Length, text);
            }
        }

        public static LexToken[] Split(IEnumerable<LexToken> tokens, string text)
        {
            tokens = AddWhitespaceGaps(tokens, text);
            LexToken[] result = SplitWhitespaceCharacters(tokens, text).ToArray();
            // The long-token pass runs over the whole array, and only when some token is too long.
            for (int i = 0; i < result.Length; i++)
            {
                if (result[i].Length > MaxTokenLength)
                {
                    result = SplitLongTokens(result, text, MaxTokenLength).ToArray();
                    break;
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Collects augmentations queued while lines are tokenized and applies them when disposed,
    /// after the line work is done.
    /// </summary>
    private class EditBatch : IDisposable
    {
        private bool _Committed;
        private readonly PageCache _PageCache;
        private HashSet<ISessionManager> _Edits = new HashSet<ISessionManager>();

        public EditBatch(PageCache pageCache)
        {
            _PageCache = pageCache;
        }

        /// <summary>
        /// Each queued augmentation is committed once, since the set drops duplicates. If nothing
        /// was queued but handler markers changed, the whole page cache is invalidated instead.
        /// </summary>
        public void Dispose()
        {
            foreach (var edit in _Edits)
                PageCache.CommitAugmentation(edit);
            if (_Edits.Count == 0 && _Committed)
                _PageCache.Invalidate();
        }

        internal void AddEdit(ISessionManager edit)
        {
            _Edits.Add(edit);
        }

        public void MarkCommitted()
        {
            _Committed = true;
        }
    }

    /// <summary>
    /// Passed to each line-tokenized handler. Anchors the handlers request become fixed markers on
    /// the line, and edits they supply are collected for the batch.
    /// </summary>
    private class TokenizedLineContext : SequenceHandlerBase
    {
        private readonly EditorLine _Line;

        public IEnumerable<ISessionManager> Edits => _Edits;

        private HashSet<ISessionManager> _Edits = new HashSet<ISessionManager>();

        public readonly List<EditorLine.IAnchorMarker> Markers = new List<EditorLine.IAnchorMarker>();

        public TokenizedLineContext(EditorLine line, LexToken[] tokens, LexToken[] splitTokens)
            : base(tokens, splitTokens, line.Count2)
        {
            _Line = line;
        }

        public override ITextAnchor Resolve(int offset, SelectionMode mode, IFixedAnchorAnnotation annotation)
        {
            EditorLine.IAnchorMarker marker = _Line.CreateMarker(offset, mode, annotation);
            Markers.Add(marker);
            return marker;
        }

        /// <summary>
        /// Places a marker with no selection mode that carries the given items. The edit is
        /// recorded only when one is given.
        /// </summary>
        public override void Dispatch(int offset, ISessionManager edit, params IIndexedNode[] items)
        {
            EditorLine.IAnchorMarker marker = _Line.CreateMarker(offset, SelectionMode.None, new FixedDecorationList(items));
            Markers.Add(marker);
            if (edit != null)
                _Edits.Add(edit);
        }

        /// <summary>
        /// IsLocked is false, but the type implements ILockable, and UpdateMarkers tests for that
        /// by type.
        /// </summary>
        private class FixedDecorationList : IFixedAnchorAnnotation, IAnchorAnnotation, IDocumentReader, ILockable, IHasFlag
        {
            private readonly IIndexedNode[] _Items;

            public FixedDecorationList(IIndexedNode[] items)
            {
                _Items = items;
            }

            public IHasFlag Attributes => this;

            public bool IsLocked => false;

            public bool IsSet => false;

            public IEnumerable<IIndexedNode> GetItems()
            {
                return _Items;
            }
        }
    }

    /// <summary>
    /// Steps through a line's segments up to a character limit. Offset is added to an element's old
    /// offset to compare it with offsets in the new text.
    /// </summary>
    private struct ChunkCursor
    {
        public readonly EditorLine Line;
        public readonly int Offset;
        private int _Index;
        private readonly int _End;

        public ChunkCursor(EditorLine line, int offset, int end, int index)
        {
            Line = line;
            Offset = offset;
            _End = end;
            _Index = index;
        }

        /// <summary>
        /// Returns the segment at the current index, or null once that segment would end past the
        /// limit.
        /// </summary>
        public PageCache.TextElement Current
        {
            get
            {
                PageCache.TextElement element = DataExtensions.TryGet<PageCache.TextElement>(Line?.segments, _Index);
                if (element?.EndOffset > _End)
                    return null;
                return element;
            }
        }

        /// <summary>
        /// Starts at the first segment ending after the segment's start column, limited to the
        /// segment's extent. A null or out-of-range segment gives a default cursor with no line.
        /// </summary>
        public static ChunkCursor Create(TranslatedEdit.Segment.DocumentSegment segment, List<EditorLine> lines, int offset)
        {
            int lineIndex = segment != null ? segment.Start.Line : -1;
            if (lineIndex < 0 || lineIndex >= lines.Count)
                return default(ChunkCursor);
            EditorLine line = lines[lineIndex];
            int index = 0;
            while (index < line.segments.Count && line.segments[index].EndOffset <= segment.Start.CharOffset)
                index++;
            return new ChunkCursor(line, offset - segment.Start.CharOffset, segment.Start.CharOffset + segment.Length, index);
        }

        public void Advance()
        {
            _Index++;
        }
    }

    /// <summary>
    /// Rewrites a line's segment list in place from the sequence of new and reused elements,
    /// keeping unchanged runs. Example: old A,B,C,D with input A, new X, reused C, reused D, new Y
    /// keeps prefix A, puts X in place of B, keeps C and D as the reused run, and appends Y, giving
    /// A,X,C,D,Y.
    /// </summary>
    private struct TokenListPatcher
    {
        public EditorLine Line;
        private int _PrefixLength;
        private PageCache.TextElement _FirstNew;
        private List<PageCache.TextElement> _NewElements;
        private List<PageCache.TextElement> _SuffixElements;
        private PatchPhase _Phase;
        private int _ReuseStart;
        private int _ReuseCount;

        public TokenListPatcher(EditorLine line)
        {
            Line = line;
            _PrefixLength = 0;
            _FirstNew = null;
            _NewElements = _SuffixElements = null;
            _Phase = PatchPhase.Start;
            _ReuseStart = -1;
            _ReuseCount = 0;
        }

        /// <summary>
        /// Elements equal by reference to the old list at the same position extend the unchanged
        /// prefix. The first run of new elements is collected next, then a run of reused elements
        /// contiguous in the old list is counted, and everything after goes to the suffix.
        /// </summary>
        public void AddSegment(PageCache.TextElement element, bool reused)
        {
            if (_Phase == PatchPhase.Start)
            {
                if (_PrefixLength < Line.segments.Count && ReferenceEquals(element, Line.segments[_PrefixLength]))
                {
                    _PrefixLength++;
                    return;
                }
                _Phase = PatchPhase.Prefix;
            }
            if (_Phase == PatchPhase.Prefix)
            {
                if (!reused)
                {
                    if (_FirstNew == null)
                    {
                        _FirstNew = element;
                        return;
                    }
                    if (_NewElements == null)
                        _NewElements = new List<PageCache.TextElement>();
                    _NewElements.Add(element);
                    return;
                }
                _Phase = PatchPhase.Middle;
            }
            if (_Phase == PatchPhase.Middle)
            {
                if (reused)
                {
                    if (_ReuseStart < 0)
                    {
                        for (int i = _PrefixLength; i < Line.segments.Count; i++)
                        {
                            if (ReferenceEquals(Line.segments[i], element))
                            {
                                _ReuseStart = i;
                                break;
                            }
                        }
                    }
                    // A reused element extends the run only when it is the next old element after
                    // the run. Otherwise it falls through to the suffix.
                    if (_ReuseStart >= 0 && _ReuseStart + _ReuseCount < Line.segments.Count && ReferenceEquals(element, Line.segments[_ReuseStart + _ReuseCount]))
                    {
                        _ReuseCount++;
                        return;
                    }
                }
                else
                    _Phase = PatchPhase.Suffix;
            }
            if (_SuffixElements == null)
                _SuffixElements = new List<PageCache.TextElement>();
            _SuffixElements.Add(element);
        }

        /// <summary>
        /// Resizes the gap between the kept prefix and the reused run to hold the new elements and
        /// writes them into it. It then trims whatever follows the reused run and appends the
        /// suffix elements. With no reused run, the run is taken to start at the end of the old
        /// list.
        /// </summary>
        public void Commit()
        {
            int newCount = _NewElements?.Count ?? 0;
            if (_FirstNew != null)
                newCount++;
            if (_ReuseStart < 0)
            {
                _ReuseStart = Line.segments.Count;
                _ReuseCount = 0;
            }
            int replacedCount = _ReuseStart - _PrefixLength;
            if (newCount > replacedCount)
                Line.segments.InsertRange(_PrefixLength, new PageCache.TextElement[newCount - replacedCount]);
            else if (newCount < replacedCount)
                Line.segments.RemoveRange(_PrefixLength, replacedCount - newCount);
            for (int i = 0; i < newCount; i++)
            {
                if (i == 0)
                    Line.segments[_PrefixLength + i] = _FirstNew;
                else
                    Line.segments[_PrefixLength + i] = _NewElements[i - 1];
            }
            int remaining = Line.segments.Count - (_PrefixLength + newCount);
            if (remaining > _ReuseCount)
            {
                int excess = remaining - _ReuseCount;
                Line.segments.RemoveRange(Line.segments.Count - excess, excess);
            }
            else if (remaining < _ReuseCount)
                throw new Exception("Too many elements reused in second chunk");
            if (_SuffixElements != null)
                Line.segments.AddRange(_SuffixElements);
        }

        /// <summary>
        /// Start means still equal to the old list, Prefix means collecting new elements, Middle
        /// means counting a reused run, and Suffix means appending everything else.
        /// </summary>
        private enum PatchPhase
        {
            Start = 0,
            Prefix = 1,
            Middle = 2,
            Suffix = 3,
        }
    }

    /// <summary>
    /// Collects the elements in order, ignoring the reused flag, and on Commit replaces the line's
    /// whole segment list with them.
    /// </summary>
    private struct TokenCollector
    {
        private List<PageCache.TextElement> _Elements;
        public EditorLine Line;

        public TokenCollector(EditorLine line)
        {
            Line = line;
            _Elements = new List<PageCache.TextElement>();
        }

        public void Add4(PageCache.TextElement element, bool reused)
        {
            _Elements.Add(element);
        }

        public void Commit()
        {
            Line.segments.Clear();
            Line.segments.AddRange(_Elements);
        }
    }

    /// <summary>
    /// A segment of non-whitespace text whose character count and display width are both the length
    /// of its text.
    /// </summary>
    private class TextSegment : PageCache.TextElement, IStyledElement, IIndexedNode, IModelHolder
    {
        private readonly IPresentable _Appearance;

        public IPresentable Appearance => _Appearance;

        public TextSegment(ISessionBase session, IPresentable appearance, string text)
            : base(session, text)
        {
            _Appearance = appearance;
        }

        public override int Index => Name.Length;

        public override int Width => Name.Length;

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Returns a new segment for text[start, end) whose site is shifted by start in offset and
        /// column. Out-of-range bounds return null, including start equal to the length. Example:
        /// "hello" at offset 10 sliced with (2, 5) gives "llo" at offset 12.
        /// </summary>
        public override PageCache.TextElement Slice(int start, int end)
        {
            if (start < 0 || start >= Name.Length || end < start || end > Name.Length)
                return null;
            PageCache.ElementSite site = Site;
            site.Offset += start;
            site.Column += start;
            return new TextSegment(_Session, Appearance, Name.Substring(start, end - start)) { Site = site };
        }
    }

    /// <summary>
    /// A one-character whitespace segment. Its display width is Limit, the tab-stop distance for
    /// tabs, or 1 otherwise. It cannot be sliced.
    /// </summary>
    private class WhitespaceSegment : PageCache.TextElement, IRangedSetting, IIndexedNode, IModelHolder
    {
        private readonly int? _Limit;

        public int? Limit => _Limit;

        public WhitespaceSegment(ISessionBase session, string text, int? limit = null)
            : base(session, text)
        {
            _Limit = limit;
        }

        public override int Index => 1;

        public override int Width => Limit.GetValueOrDefault(1);

        public override string ToString()
        {
            return "<whitespace>";
        }

        public override PageCache.TextElement Slice(int start, int end)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds segments or re-places reused ones one after another, keeping a running site of column
    /// and character offset along the line.
    /// </summary>
    internal struct SegmentBuilder
    {
        public readonly ISessionBase owner;
        public readonly int indentSize;
        public PageCache.ElementSite cursor;

        public static IPresentable OtherKind => WhitespaceClassification.Other;

        public SegmentBuilder(ISessionBase owner, PageCache.SourceLine line, int indentSize)
        {
            this.owner = owner;
            this.indentSize = indentSize;
            cursor = new PageCache.ElementSite(line);
        }

        public PageCache.TextElement CreateSegment(IPresentable kind, string text)
        {
            PageCache.TextElement segment = Construct(kind, text);
            Place(segment);
            return segment;
        }

        /// <summary>
        /// Records the current site on the element, then advances the column by its Width and the
        /// offset by its Index. Example: a TextSegment "abc" advances both by 3, while a tab
        /// advances the offset by 1 and the column by its limit.
        /// </summary>
        private void Place(PageCache.TextElement segment)
        {
            segment.Site = cursor;
            cursor.Column += segment.Width;
            cursor.Offset += segment.Index;
        }

        /// <summary>
        /// Reuses the element only if it matches the token, and then moves it to the current site
        /// just as a new element would be placed.
        /// </summary>
        public bool TryMatch(IPresentable kind, string text, PageCache.TextElement segment)
        {
            if (!Matches(kind, text, segment))
                return false;
            Place(segment);
            return true;
        }

        /// <summary>
        /// Whitespace matches a WhitespaceSegment with the same limit, which a Tab has only when
        /// indentSize is positive. Any other kind needs a TextSegment with the same appearance
        /// object and equal text.
        /// </summary>
        private bool Matches(IPresentable kind, string text, PageCache.TextElement segment)
        {
            if (kind is WhitespaceClassification)
            {
                int? limit = null;
                if (kind == WhitespaceClassification.Tab && indentSize > 0)
                    limit = LineTokenizer.DistanceToNextTabStop(cursor.Column, indentSize);
                var whitespace = segment as WhitespaceSegment;
                if (whitespace != null && whitespace.Limit == limit)
                    return true;
            }
            else
            {
                var textSegment = segment as TextSegment;
                if (textSegment != null && textSegment.Appearance == kind && textSegment.Name == text)
                    return true;
            }
            return false;
        }

        public override string ToString()
        {
            return cursor.ToString();
        }

        /// <summary>
        /// Whitespace kinds make WhitespaceSegments, with a Tab limit from
        /// LineTokenizer.DistanceToNextTabStop at the current column. Every other kind makes a
        /// TextSegment.
        /// </summary>
        private PageCache.TextElement Construct(IPresentable kind, string text)
        {
            if (kind is WhitespaceClassification)
            {
                int? limit = null;
                if (kind == WhitespaceClassification.Tab && indentSize > 0)
                    limit = LineTokenizer.DistanceToNextTabStop(cursor.Column, indentSize);
                return new WhitespaceSegment(owner, text, limit);
            }
            return new TextSegment(owner, kind, text);
        }
    }

    private partial class EditorLine : PageCache.SourceLine, IEditorLine, IItemProvider, IResultProvider
    {
        /// <summary>
        /// The document this line belongs to; ConvertPosition rejects lines whose owner is another
        /// document.
        /// </summary>
        public readonly EditorDocument owner;
        private bool _IsUnsaved;
        private bool _IsRecentlyEdited;
        /// <summary>
        /// Tokenizer state at the start of this line.
        /// </summary>
        public IMatchableNode state;
        private LexToken[] _Tokens;
        /// <summary>
        /// Anchors kept in order of offset, or null when there are none.
        /// </summary>
        private List<LineAnchor> _Trackers;
        /// <summary>
        /// The statistics flags this line was last counted with, so Untrack subtracts exactly what
        /// Track added.
        /// </summary>
        private int _Flags5;
        /// <summary>
        /// Fixed markers from tokenization handlers, sorted by offset, or null when there are none.
        /// </summary>
        private FixedAnchor[] _Markers;

        public bool IsUnsaved
        {
            get => _IsUnsaved;
            private set => _IsUnsaved = value;
        }

        public bool IsRecentlyEdited
        {
            get => _IsRecentlyEdited;
            private set => _IsRecentlyEdited = value;
        }

        /// <summary>
        /// Sets the status and raises changed only when a value actually differs. A null
        /// recentlyEdited leaves that flag as it is.
        /// </summary>
        public void UpdateStatus(bool unsaved, bool? recentlyEdited, ref bool changed)
        {
            if (unsaved != IsUnsaved)
            {
                IsUnsaved = unsaved;
                changed = true;
            }
            if (recentlyEdited.HasValue && recentlyEdited.Value != IsRecentlyEdited)
            {
                IsRecentlyEdited = recentlyEdited.Value;
                changed = true;
            }
        }

        public override IList<IIndexedNode> GetElements()
        {
            return segments;
        }

        public LexToken[] Tokens
        {
            get => _Tokens;
            internal set => _Tokens = value;
        }

        /// <summary>
        /// Unsaved takes priority over recently edited.
        /// </summary>
        public override TextLineStatusKind Status
        {
            get
            {
                if (IsUnsaved)
                    return TextLineStatusKind.Unsaved;
                if (IsRecentlyEdited)
                    return TextLineStatusKind.RecentlyEdited;
                return TextLineStatusKind.None;
            }
        }

        public bool HasTrackers => !DataExtensions.IsNullOrEmpty<LineAnchor>(_Trackers);

        public readonly LineSegmentList segments = new LineSegmentList();

        /// <summary>
        /// Counts itself in the owner's created-line total. Lines built while the document is a
        /// snapshot get the Severity2.Critical flag.
        /// </summary>
        public EditorLine(EditorDocument document, int index)
        {
            owner = document;
            if (owner != null)
                owner._CreatedLineCount++;
            Count2 = index;
            if (document.IsSnapshot)
                AddFlag(Severity2.Critical);
        }

        private List<PageCache.TextElement> SegmentList => segments;

        public override string ToString()
        {
            return string.Format("#(l={0},v={1}): ", Count2 + 1, VisualIndex) + string.Join("", SegmentList.Select(s => s.Name ?? "").ToArray()) + (_Trackers == null ? "" : string.Format("+ {0} trackers", _Trackers?.Count));
        }

        /// <summary>
        /// True when there is one segment per token and each token matches its segment in turn. The
        /// builder re-sites every segment that matches along the way.
        /// </summary>
        public bool MatchesTokens(string text, LexToken[] tokens, int indentSize)
        {
            if (tokens.Length != segments.Count)
                return false;
            var builder = new SegmentBuilder(owner, this, indentSize);
            for (int i = 0; i < tokens.Length; i++)
            {
                if (!builder.TryMatch(tokens[i].Type, tokens[i].GetText(text), segments[i]))
                    return false;
            }
            return true;
        }

        internal int Flags5
        {
            get => _Flags5;
            set => _Flags5 = value;
        }

        /// <summary>
        /// Adds an anchor in offset order. A locked annotation splits the line's segments at once
        /// so an element boundary falls at the anchor.
        /// </summary>
        public ITextAnchor AddTracker(int offset, SelectionMode mode, IAnchorAnnotation annotation)
        {
            var anchor = new LineAnchor(this, offset, annotation, mode);
            InsertTracker(anchor);
            if ((annotation as ILockable)?.IsLocked ?? false)
                SplitSegmentsByTrackers();
            return anchor;
        }

        /// <summary>
        /// Inserts before the first anchor with a larger offset, so an anchor goes after others at
        /// the same offset. Example: with anchors at 3 and 7, a new one at 7 is placed after the
        /// existing 7.
        /// </summary>
        private void InsertTracker(LineAnchor anchor)
        {
            int offset = anchor.Offset;
            if (_Trackers == null)
                _Trackers = new List<LineAnchor>();
            for (int i = 0; i < _Trackers.Count; i++)
            {
                if (_Trackers[i].Position.CharOffset > offset)
                {
                    _Trackers.Insert(i, anchor);
                    return;
                }
            }
            _Trackers.Add(anchor);
        }

        private void RemoveTracker(LineAnchor anchor)
        {
            if (_Trackers == null || anchor == null)
                return;
            int index = _Trackers.IndexOf(anchor);
            if (index >= 0)
                _Trackers.RemoveAt(index);
        }

        /// <summary>
        /// Untracks the line's statistics and marks it as no longer in the list by setting its
        /// index to -1.
        /// </summary>
        internal void Detach(LineStatistics statistics)
        {
            statistics?.Untrack(this);
            Count2 = -1;
        }

        /// <summary>
        /// Returns anchors and markers together in offset order. Returns null when the line has
        /// neither.
        /// </summary>
        public IEnumerable<ITextAnchor> GetItems()
        {
            if (_Trackers != null && _Markers != null)
                return MergeTrackers();
            if (_Trackers != null)
                return _Trackers.ToArray();
            FixedAnchor[] markers = _Markers;
            if (markers == null)
                return null;
            return markers.ToArray();
        }

        /// <summary>
        /// Merges two lists that are each sorted by offset. On equal offsets the marker comes
        /// first.
        /// </summary>
        private IEnumerable<ITextAnchor> MergeTrackers()
        {
            int trackerIndex = 0;
            int markerIndex = 0;
            while (trackerIndex < _Trackers.Count || markerIndex < _Markers.Length)
            {
                if (trackerIndex < _Trackers.Count && (markerIndex >= _Markers.Length || _Trackers[trackerIndex].Offset < _Markers[markerIndex].Offset))
                {
                    yield return _Trackers[trackerIndex];
                    trackerIndex++;
                }
                else
                {
                    yield return _Markers[markerIndex];
                    markerIndex++;
                }
            }
        }

        /// <summary>
        /// Handles an edit covering [start, end) on this line. Anchors inside the range are
        /// detached and those after it move to targetLine shifted by newEndOffset - end. A null
        /// target detaches everything from start on, and [0, MaxValue) clears all anchors. Example:
        /// for the range 5 to 8 with newEndOffset 7 on the same line, anchors at 2, 6 and 10 become
        /// 2 and 9.
        /// </summary>
        public void ApplyChange(int start, int end, EditorLine targetLine, int newEndOffset)
        {
            if (_Trackers == null)
                return;
            if (start == 0 && end == int.MaxValue)
            {
                foreach (var tracker in _Trackers)
                    tracker.Detach();
                _Trackers = null;
                return;
            }
            if (targetLine == null)
                end = int.MaxValue;
            int first = 0;
            while (first < _Trackers.Count && _Trackers[first].Offset < start)
                first++;
            if (first >= _Trackers.Count)
                return;
            int next = first;
            while (next < _Trackers.Count && _Trackers[next].Offset < end)
                _Trackers[next++].Detach();
            if (targetLine == this)
            {
                _Trackers.RemoveRange(first, next - first);
                while (first < _Trackers.Count)
                    _Trackers[first++].MoveTo(targetLine, newEndOffset - end);
                return;
            }
            while (next < _Trackers.Count)
            {
                LineAnchor moved = _Trackers[next++];
                moved.MoveTo(targetLine, newEndOffset - end);
                targetLine?.InsertTracker(moved);
            }
            _Trackers.RemoveRange(first, _Trackers.Count - first);
        }

        /// <summary>
        /// A copy owned by another document, with the same index and copied segments but no anchors
        /// or status.
        /// </summary>
        public EditorLine CloneLine(EditorDocument newOwner)
        {
            var clone = new EditorLine(newOwner, Count2);
            CopySegmentsTo(clone);
            return clone;
        }

        /// <summary>
        /// Returns a ClonedEditorLine owned by the same document that shares this line's token
        /// array and has copied segments.
        /// </summary>
        IPositionMapper IResultProvider.GetResult()
        {
            var clone = new ClonedEditorLine(owner, Count2) { Tokens = Tokens };
            CopySegmentsTo(clone);
            return clone;
        }

        /// <summary>
        /// Copies are cut loose from their Model and re-sited onto the target line.
        /// </summary>
        private void CopySegmentsTo(EditorLine target)
        {
            foreach (var segment in segments)
            {
                PageCache.TextElement copy = segment.Clone();
                copy.Model = null;
                PageCache.ElementSite site = copy.Site;
                site.Line = target;
                copy.Site = site;
                target.segments.Add(copy);
            }
        }

        /// <summary>
        /// Splits segments at lockable anchors that fall strictly inside them. WhitespaceSegment
        /// slices return null, so whitespace is never split.
        /// </summary>
        internal void SplitSegmentsByTrackers()
        {
            if (_Trackers == null)
                return;
            int trackerIndex = 0;
            for (int i = 0; i < segments.Count; i++)
            {
                PageCache.TextElement segment = segments[i];
                // Skips anchors that are not lockable or that sit at or before the segment's
                // start.
                for (; trackerIndex < _Trackers.Count; trackerIndex++)
                {
                    if (_Trackers[trackerIndex].Annotation is ILockable && _Trackers[trackerIndex].Offset > segment.StartOffset)
                        break;
                }
                if (trackerIndex >= _Trackers.Count)
                    break;
                if (_Trackers[trackerIndex].Offset < segment.EndOffset)
                {
                    PageCache.TextElement head = segment.Slice(0, _Trackers[trackerIndex].Offset - segment.StartOffset);
                    PageCache.TextElement tail = segment.Slice(_Trackers[trackerIndex].Offset - segment.StartOffset, segment.Index);
                    // Calling through the List<TextElement> type reaches the base Insert;
                    // LineSegmentList's own Insert(int, IIndexedNode) throws.
                    List<PageCache.TextElement> list = segments;
                    if (head != null && tail != null)
                    {
                        list[i] = head;
                        // The tail is inserted after the head and examined next. The tracker at its
                        // start is skipped, and the next tracker is then checked against the tail.
                        list.Insert(i + 1, tail);
                    }
                }
            }
        }

        /// <summary>
        /// Cuts tokens at lockable anchors that fall strictly inside them and replaces the array
        /// only if something was cut. Example: a token [0,10) with lockable anchors at 3 and 7
        /// becomes [0,3), [3,7) and [7,10).
        /// </summary>
        internal void SplitTokensByTrackers(string text, ref LexToken[] tokens)
        {
            if (_Trackers == null)
                return;
            List<LexToken> result = null;
            int trackerIndex = 0;
            int i = 0;
            for (; i < tokens.Length; i++)
            {
                LexToken token = tokens[i];
                for (; trackerIndex < _Trackers.Count; trackerIndex++)
                {
                    if (_Trackers[trackerIndex].Annotation is ILockable && _Trackers[trackerIndex].Offset > token.Start)
                        break;
                }
                if (trackerIndex >= _Trackers.Count)
                    break;
                if (_Trackers[trackerIndex].Offset < token.End)
                {
                    if (result == null)
                    {
                        // The result list is created only at the first cut, seeded with the tokens
                        // before it.
                        result = new List<LexToken> { Capacity = i };
                        result.AddRange(tokens.Take(i));
                    }
                    LexToken head = token.CopyWith(token.Start, _Trackers[trackerIndex].Offset, text);
                    LexToken tail = token.CopyWith(_Trackers[trackerIndex].Offset, token.End, text);
                    result.Add(head);
                    // The tail is split again at each later lockable tracker that falls inside it.
                    while (++trackerIndex < _Trackers.Count && _Trackers[trackerIndex].Offset < tail.End)
                    {
                        if (_Trackers[trackerIndex].Annotation is ILockable && _Trackers[trackerIndex].Offset > tail.Start)
                        {
                            result.Add(tail.CopyWith(tail.Start, _Trackers[trackerIndex].Offset, text));
                            tail = tail.CopyWith(_Trackers[trackerIndex].Offset, tail.End, text);
                        }
                    }
                    result.Add(tail);
                }
                else
                    result?.Add(token);
            }
            if (result != null)
            {
                // Tokens after the last relevant anchor are appended unchanged.
                for (int j = i; j < tokens.Length; j++)
                    result.Add(tokens[j]);
                tokens = result.ToArray();
            }
        }

        /// <summary>
        /// A null source, such as a new line past the old end, leaves the status unchanged.
        /// </summary>
        public void CopyStatusFrom(EditorLine other)
        {
            if (other == null)
                return;
            IsUnsaved = other.IsUnsaved;
            IsRecentlyEdited = other.IsRecentlyEdited;
        }

        /// <summary>
        /// Replaces the markers with the FixedAnchor ones sorted by offset. Returns true when the
        /// old or the new markers include an ILockable annotation.
        /// </summary>
        public bool UpdateMarkers(List<IAnchorMarker> markers)
        {
            FixedAnchor[] oldMarkers = _Markers;
            bool hadLocked = oldMarkers != null && oldMarkers.Any(m => m?.Annotation is ILockable);
            if (DataExtensions.IsNullOrEmpty<IAnchorMarker>(markers))
                _Markers = null;
            else
                _Markers = markers.OfType<FixedAnchor>().OrderBy(m => m.Offset).ToArray();
            bool hasLocked = markers.Any(m => m?.Annotation is ILockable);
            return hadLocked | hasLocked;
        }

        internal IAnchorMarker CreateMarker(int offset, SelectionMode mode, IFixedAnchorAnnotation annotation)
        {
            return new FixedAnchor(this, offset, annotation, mode);
        }

        /// <summary>
        /// Also serves as a read-only IList of IIndexedNode. Every mutating member of that
        /// interface throws, and IndexOf compares by reference.
        /// </summary>
        public class LineSegmentList : List<PageCache.TextElement>, IList<IIndexedNode>
        {
            IIndexedNode IList<IIndexedNode>.this[int index]
            {
                get => base[index];
                set => throw new NotSupportedException();
            }

            int ICollection<IIndexedNode>.Count => Count;

            bool ICollection<IIndexedNode>.IsReadOnly => false;

            int IList<IIndexedNode>.IndexOf(IIndexedNode item)
            {
                for (int i = 0; i < Count; i++)
                {
                    if ((object)base[i] == item)
                        return i;
                }
                return -1;
            }

            public void Insert(int index, IIndexedNode item)
            {
                throw new NotSupportedException();
            }

            void ICollection<IIndexedNode>.Add(IIndexedNode item)
            {
                throw new NotSupportedException();
            }

            void ICollection<IIndexedNode>.Clear()
            {
                throw new NotSupportedException();
            }

            bool ICollection<IIndexedNode>.Contains(IIndexedNode item)
            {
                return ((IList<IIndexedNode>)this).IndexOf(item) >= 0;
            }

            void ICollection<IIndexedNode>.CopyTo(IIndexedNode[] array, int arrayIndex)
            {
                throw new NotSupportedException();
            }

            IEnumerator<IIndexedNode> IEnumerable<IIndexedNode>.GetEnumerator()
            {
                foreach (var segment in this)
                    yield return segment;
            }

            bool ICollection<IIndexedNode>.Remove(IIndexedNode item)
            {
                throw new NotSupportedException();
            }
        }

        private abstract class LineAnchorBase
        {
            protected EditorLine line;
            private int _Offset;

            public EditorLine Line2
            {
                get => line;
                // OnLineChanged runs only when the line actually changes, which includes detaching
                // to null.
                protected set
                {
                    if (line == value)
                        return;
                    line = value;
                    OnLineChanged();
                }
            }

            public int Offset
            {
                get => _Offset;
                protected set => _Offset = value;
            }

            public LineAnchorBase(EditorLine line, int offset)
            {
                this.line = line;
                Offset = offset;
            }

            protected virtual void OnLineChanged()
            {
            }
        }

        /// <summary>
        /// An anchor that follows edits. ApplyChange moves it between lines or detaches it, and
        /// ChangeCount counts the moves.
        /// </summary>
        private class LineAnchor : LineAnchorBase, ITextAnchor, IDisposable
        {
            private readonly SelectionMode _Options;
            private IVisitor _Visitor;
            private readonly IAnchorAnnotation _Annotation;
            private int _ChangeCount;

            public SelectionMode Options => _Options;

            public IAnchorAnnotation Annotation => _Annotation;

            public int ChangeCount
            {
                get => _ChangeCount;
                private set => _ChangeCount = value;
            }

            IItemProvider ITextAnchor.Line => Line2;

            public LineAnchor(EditorLine line, int offset, IAnchorAnnotation annotation, SelectionMode options)
                : base(line, offset)
            {
                _Annotation = annotation;
                _Options = options;
                _Visitor = annotation as IVisitor;
            }

            /// <summary>
            /// An annotation that is an IVisitor is told each time the anchor changes line.
            /// </summary>
            protected override void OnLineChanged()
            {
                _Visitor?.Visit(this);
            }

            /// <summary>
            /// Line is -1 once the anchor is detached.
            /// </summary>
            public SourceCoordinates Position => new SourceCoordinates(Line2?.Count2 ?? -1, Offset);

            /// <summary>
            /// Takes the anchor off its line's list, if it is still on one.
            /// </summary>
            public void Dispose()
            {
                Line2?.RemoveTracker(this);
            }

            /// <summary>
            /// Resolves to a text position on the current line, preferring the following element. A
            /// detached anchor gives the default position.
            /// </summary>
            public TextPosition GetSelection()
            {
                return Line2?.Split(Offset, ExpandMode.PreferNext) ?? default(TextPosition);
            }

            /// <summary>
            /// After this, Offset is -1 and later moves are ignored.
            /// </summary>
            internal void Detach()
            {
                Line2 = null;
                Offset = -1;
            }

            /// <summary>
            /// Counts the move even if it is ignored. Detached anchors stay detached, and an offset
            /// of int.MaxValue is not shifted.
            /// </summary>
            public void MoveTo(EditorLine newLine, int delta)
            {
                ChangeCount++;
                if (Line2 == null || Offset < 0)
                    return;
                Line2 = newLine;
                if (Offset != int.MaxValue)
                    Offset += delta;
            }
        }

        /// <summary>
        /// A marker created during tokenization. It has no move method and ChangeCount is 0;
        /// UpdateMarkers replaces the set after each tokenization.
        /// </summary>
        private class FixedAnchor : LineAnchorBase, ITextAnchor, IDisposable, IAnchorMarker
        {
            private readonly SelectionMode _Options;
            private readonly IAnchorAnnotation _Annotation;

            public SelectionMode Options => _Options;

            public IItemProvider Line => line;

            public SourceCoordinates Position => new SourceCoordinates(line?.Count2 ?? -1, Offset);

            public IAnchorAnnotation Annotation => _Annotation;

            public int ChangeCount => 0;

            public FixedAnchor(EditorLine line, int offset, IFixedAnchorAnnotation annotation, SelectionMode options)
                : base(line, offset)
            {
                _Annotation = annotation;
                _Options = options;
            }

            public void Dispose()
            {
                line = null;
            }

            public TextPosition GetSelection()
            {
                return line?.Split(Offset, ExpandMode.PreferNext) ?? default(TextPosition);
            }
        }
    }

    /// <summary>
    /// A copy of a line returned by GetResult. It has the Severity2.Fatal flag and a null Text, and
    /// it can hand out LineSlice ranges over its segments.
    /// </summary>
    private class ClonedEditorLine : EditorLine, IPositionMapper
    {
        public ClonedEditorLine(EditorDocument document, int index)
            : base(document, index)
        {
            AddFlag(Severity2.Fatal);
        }

        public override string Text => null;

        public override string ToString()
        {
            return "[CLONED] " + base.ToString();
        }

        public IToggleSetting MapPosition(int start, int length, IHasFlag attributes = null)
        {
            return new LineSlice(this, start, length, attributes);
        }

        /// <summary>
        /// A locked annotation over [start, start + length) of a cloned line that yields the
        /// segments in that range.
        /// </summary>
        public class LineSlice : IToggleSetting, IAnchorAnnotation, IDocumentReader, ILockable
        {
            private readonly ClonedEditorLine _Line;
            private int _Start;
            private int _End;
            private readonly IHasFlag _Attributes;
            private bool _Enabled;

            public IHasFlag Attributes => _Attributes;

            public LineSlice(ClonedEditorLine line, int start, int length, IHasFlag attributes)
            {
                _Line = line;
                _Start = start;
                _End = start + length;
                _Attributes = attributes;
            }

            public bool IsLocked => true;

            public bool Enabled
            {
                get => _Enabled;
                set => _Enabled = value;
            }

            /// <summary>
            /// Yields nothing while Enabled. Otherwise yields the overlapping segments, whole ones
            /// unchanged and partly covered ones sliced. Example: with range [12,20), a segment
            /// "hello" at 10 yields "llo", and segments past 20 end the walk.
            /// </summary>
            public IEnumerable<IIndexedNode> GetItems()
            {
                if (Enabled)
                    yield break;
                foreach (var segment in _Line.segments)
                {
                    if (segment.EndOffset <= _Start)
                        continue;
                    if (segment.StartOffset >= _End)
                        yield break;
                    int sliceStart = 0;
                    int sliceEnd = segment.Index;
                    if (_Start > segment.StartOffset)
                        sliceStart = _Start - segment.StartOffset;
                    if (_End < segment.EndOffset)
                        sliceEnd = _End - segment.StartOffset;
                    if (sliceStart == 0 && sliceEnd == segment.Index)
                    {
                        yield return segment;
                        continue;
                    }
                    PageCache.TextElement slice = segment.Slice(sliceStart, sliceEnd);
                    if (slice != null)
                        yield return slice;
                }
            }
        }
    }

    /// <summary>
    /// Counts how many lines carry each of five flag bits.
    /// </summary>
    private class LineStatistics
    {
        /// <summary>
        /// Bit 8 means the text starts with two spaces and bit 4 means it contains a tab. The
        /// ending bit is 16 for the last line, 1 for a line ending with CR and 2 otherwise.
        /// Example: a last line "\tfoo" gives 4 | 16 = 20.
        /// </summary>
        public static int ComputeFlags(TextLine2 line, bool isLast)
        {
            int flags = 0;
            if (line.Text.StartsWith("  "))
                flags |= 8;
            if (Enumerable.Contains(line.Text, '\t'))
                flags |= 4;
            if (isLast)
                flags |= 16;
            else if (line.EndsWithCr)
                flags |= 1;
            else
                flags |= 2;
            return flags;
        }

        /// <summary>
        /// Stores the flags on the line and raises counter i for each set bit 1 &lt;&lt; i.
        /// </summary>
        public void Track(EditorLine line, TextLine2 textLine, bool isLast)
        {
            int flags = ComputeFlags(textLine, isLast);
            line.Flags5 = flags;
            for (int i = 0; i < 5; i++)
            {
                if ((flags & 1 << i) != 0)
                    _Counts[i]++;
            }
        }

        /// <summary>
        /// Subtracts the flags stored on the line rather than recomputing them, then clears them so
        /// a second Untrack changes nothing.
        /// </summary>
        public void Untrack(EditorLine line)
        {
            int flags = line.Flags5;
            for (int i = 0; i < 5; i++)
            {
                if ((flags & 1 << i) != 0)
                    _Counts[i]--;
            }
            line.Flags5 = 0;
        }

        /// <summary>
        /// Reports the first four counters; the last-line counter is not included.
        /// </summary>
        public Margins GetStatistics()
        {
            return new Margins(_Counts[0], _Counts[1], _Counts[2], _Counts[3]);
        }

        private int[] _Counts = new int[5];
    }
}
