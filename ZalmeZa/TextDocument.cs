/*
 * Stores text as a lock-guarded list of TextLine2 lines and applies batches of text edits to it.
 * ResolveRange opens an edit group through Attach, normalizes each range and may sort the batch
 * from last to first. For each edit it builds a TranslatedEdit and raises StateChanged before and
 * after. Between those events it splices the new lines in with ApplyLines, records the edit in the
 * group, and then raises the breakpoints dispatcher. Attach allows only one open group, and
 * disposing its result clears the group. Reads of the text, the line count and single lines take
 * the same lock.
 */
using System;
using System.Linq;

public class TextDocument: IDebugSession, IRangeResolver 
{
    /// <summary>
    /// Concrete group that collects TranslatedEdits in the order they are applied; currentGroup
    /// points at the one open group.
    /// </summary>
    class EditGroup: EditGroupBase 
{
    System.Collections.Generic.List<TranslatedEdit> edits = new System.Collections.Generic.List<TranslatedEdit>();
    public EditGroup(IUndoGroupRequestor requestor, string description): base(requestor, description)
    {
    }
    public override System.Collections.Generic.IEnumerable<TranslatedEdit> EditedItems
    {
    get { return edits; }
    }
    public void Record(TranslatedEdit edit)
    {
    edits.Add(edit);
    }
}
    /// <summary>
    /// The document's lines; both readers and ResolveRange lock on this list while using it.
    /// </summary>
    System.Collections.Generic.List<TextLine2> lines;
    bool isRunning;
    EditGroup currentGroup;
    public event ItemHandler<IDebugSession, bool> Stopped;
    public bool IsRunning
    {
    get { return isRunning; }
    set
    {
        // Stopped is raised only on an actual change, and it carries the new value.
        if (value == isRunning)
        return;
        isRunning = value;
        if (Stopped != null)
        Stopped(this, value);
    }
    }
    readonly EventDispatcher<IDebugSession, EditEventArgs, ErrorCode> breakpoints = new EventDispatcher<IDebugSession, EditEventArgs, ErrorCode>();
    public TextDocument(string text = null)
    {
    // A null text is treated as an empty string.
    lines = TextLine2.Split(text ?? "").ToList();
    }
    public event System.EventHandler<DocumentEventArgs> StateChanged;
    public IEventDispatcher<IDebugSession, EditEventArgs, ErrorCode> Breakpoints
    {
    get { return breakpoints; }
    }
    /// <summary>
    /// Incremented once per ResolveRange batch, however many edits the batch holds.
    /// </summary>
    int editCount;
    public int EditCount
    {
    get { return editCount; }
    private set { editCount = value; }
    }
    TextLine2 CreateLine(TranslatedEdit.EditPart part)
    {
    return TextLine2.Create(part.Text, part.StartsLine);
    }
    public ZalmeZa.Editor.Coordinates.SourceCoordinates ResolveRange(IEditRequestor requestor, params TextEdit[] edits)
    {
    ZalmeZa.Editor.Coordinates.SourceCoordinates r = ZalmeZa.Editor.Coordinates.SourceCoordinates.Invalid;
    // When a group is already open, Attach returns null and the using block disposes nothing, so
    // the edits join the outer group and leave it open. Otherwise the new group closes when this
    // block ends.
    using (Attach(null))
    {
        // currentGroup was set either by this Attach or by an enclosing one.
        EditGroup group = currentGroup ?? throw new System.Exception("Failed to create edit group");
        lock (lines)
        {
        // Range is a field of the caller's TextEdit objects, so the normalized ranges are written
        // back onto them.
        for (int i = 0; i < edits.Length; i++)
            NormalizeRange(ref edits[i].Range);
        var rs = edits;
        // Sorting applies when there is more than one edit and the requestor is not an IReadyState
        // reporting IsReady true. Edits are ordered by descending start, with non-empty ranges
        // before empty ones at the same start, so applying an edit never shifts the coordinates of
        // the edits still to come. For example, an edit at (5,0) is applied before one at (2,3).
        if (rs.Length > 1 && (requestor as IReadyState)?.IsReady != true)
        {
            //reorder edits for proper batching
            rs = rs.OrderByDescending(e => e.Range.InclusiveStart, new CoordinatesComparer()).ThenBy(e => e.Range.IsEmpty ? 1 : 0).ToArray();
            // Each edit lies earlier in the document than the one before it, so its end must not
            // pass that edit's start. For example, a range ending at (5,2) that follows one
            // starting at (5,0) throws.
            for (int i = 1; i < rs.Length; i++)
            if (rs[i].Range.ExclusiveEnd > rs[i - 1].Range.InclusiveStart)
                throw new System.ArgumentException("Found overlapping edits in a single batch");
        }
        foreach (var edit in rs)
        {
            var op = Translate(edit);
            var beforeArgs = new ExtendedEditEventArgs(requestor, op, group);
            if (StateChanged != null)
            StateChanged(this, beforeArgs);
            // A StateChanged handler can set IsNew on the before-args to skip this edit: it is
            // then not applied, not recorded and not announced.
            if (beforeArgs.IsNew)
            continue;
            ApplyLines(op.StartLine, op.OldLineCount, op.ToParts());
            group.Record(op);
            var doneArgs = new EditEventArgs(requestor, op, group);
            if (StateChanged != null)
            StateChanged(this, doneArgs);
            breakpoints.Raise(this, doneArgs);
            // The result is the new end of the last applied edit, or Invalid if no edit was
            // applied.
            r = op.NewEnd;
        }
        EditCount += 1;
        }
    }
    return r;
    }
    void NormalizeRange(ref ZalmeZa.Editor.Coordinates.SourceRange range)
    {
    if (range.InclusiveStart.Line == int.MaxValue)
        range = new ZalmeZa.Editor.Coordinates.SourceRange(new ZalmeZa.Editor.Coordinates.SourceCoordinates(lines.Count - 1, range.InclusiveStart.CharOffset), range.ExclusiveEnd);
    if (range.ExclusiveEnd.Line == int.MaxValue)
        range = new ZalmeZa.Editor.Coordinates.SourceRange(range.InclusiveStart, new ZalmeZa.Editor.Coordinates.SourceCoordinates(lines.Count - 1, range.ExclusiveEnd.CharOffset));
    if (range.InclusiveStart.IsEndOfLine)
        range = new ZalmeZa.Editor.Coordinates.SourceRange(range.InclusiveStart.WithCharOffset(lines[range.InclusiveStart.Line].Text.Length), range.ExclusiveEnd);
    if (range.ExclusiveEnd.IsEndOfLine)
        range = new ZalmeZa.Editor.Coordinates.SourceRange(range.InclusiveStart, range.ExclusiveEnd.WithCharOffset(lines[range.ExclusiveEnd.Line].Text.Length));
    }
    /// <summary>
    /// Checks the range against the current lines and turns int.MaxValue offsets into line lengths.
    /// It then builds the replacement lines and keeps the start line's text before the range as
    /// prefix and the end line's text after it as suffix.
    /// </summary>
    TranslatedEdit Translate(TextEdit edit)
    {
    var ms = edit.Range.InclusiveStart;
    var me = edit.Range.ExclusiveEnd;
    if (ms.Line < 0 || ms.Line >= lines.Count || me.Line < 0 || me.Line >= lines.Count)
        throw new System.ArgumentOutOfRangeException(string.Format("Line index is out of range. Value: {0}, Maximum: {1}", ms.Line, lines.Count - 1));
    string sl = lines[ms.Line].Text;
    string el = lines[me.Line].Text;
    if (ms.CharOffset == int.MaxValue)
        ms.CharOffset = sl.Length;
    if (me.CharOffset == int.MaxValue)
        me.CharOffset = el.Length;
    if (ms.CharOffset < 0 || ms.CharOffset > sl.Length)
        throw new System.ArgumentOutOfRangeException(string.Format("Character offset is out of range for the start line. Value: {0}, Maximum: {1}", ms.CharOffset, sl.Length));
    if (me.CharOffset < 0 || me.CharOffset > el.Length)
        throw new System.ArgumentOutOfRangeException(string.Format("Character offset is out of range for the end line. Value: {0}, Maximum: {1}", me.CharOffset, el.Length));
    TranslatedEdit.TranslatedLine[] mm;
    bool sf = lines[ms.Line].EndsWithCr;
    bool ef = lines[me.Line].EndsWithCr;
    // Text with no "\n", including null, becomes one line that takes the end line's CR flag.
    if (edit.Text?.Contains("\n") != true)
        mm = new TranslatedEdit.TranslatedLine[]
        {new TranslatedEdit.TranslatedLine(edit.Text, ef)};
    else
    {
        // Each split line keeps the CR flag reported by TextLine2.Split unless the mode below
        // overrides it.
        mm = TextLine2.Split(edit.Text).Select(line => new TranslatedEdit.TranslatedLine(line.Text, line.EndsWithCr)).ToArray();
        // With MatchStartLine every new line takes the start line's break flag; with KeepTextBreaks only the last
        // line takes the end line's flag.
        if (edit.Mode == LineBreakHandling.MatchStartLine)
        for (int i = 0; i < mm.Length; i++)
            mm[i].HasLineBreak = sf;
        else if (edit.Mode == LineBreakHandling.KeepTextBreaks)
            mm[mm.Length - 1].HasLineBreak = ef;
    }
    // The old line count spans start to end inclusive, so a range from (2,4) to (4,1) replaces 3
    // lines. The prefix is the start line up to offset 4, and the suffix is the end line from
    // offset 1 onward.
    return new TranslatedEdit(edit, EditorTextExtensions.GetTextInRange(this, edit.Range), ms.Line, me.Line - ms.Line + 1, mm, new TranslatedEdit.Segment.DocumentSegment(sl, ms.Line, 0, ms.CharOffset), new TranslatedEdit.Segment.DocumentSegment(el, me.Line, me.CharOffset));
    }
    /// <summary>
    /// Overwrites the first min(old, new) lines, then inserts or removes the difference. With 3 old
    /// lines and 1 part, one line is replaced and 2 are removed after it. With 1 old line and 3
    /// parts, one is replaced and 2 are inserted.
    /// </summary>
    void ApplyLines(int startLine, int oldLineCount, TranslatedEdit.EditPart[] parts)
    {
    int lg = Math.Min(oldLineCount, parts.Length);
    //Updating common part
    for (int i = 0; i < lg; i++)
        lines[startLine + i] = CreateLine(parts[i]);
    if (parts.Length > oldLineCount) //adding new lines
    {
        // The inserted array holds only default entries, which reserve the slots that the loop
        // then fills.
        lines.InsertRange(startLine + lg, new TextLine2[parts.Length - oldLineCount]);
        for (int i = 0; i < parts.Length - lg; i++)
        lines[startLine + lg + i] = CreateLine(parts[lg + i]);
    }
    else if (oldLineCount > parts.Length) //Removing extra lines
    lines.RemoveRange(startLine + parts.Length, oldLineCount - parts.Length);
    // When the edit reached the end of a multi-line document, the last line takes the CR flag of
    // the line before it.
    if (startLine + parts.Length == lines.Count && lines.Count > 1 && lines[lines.Count - 1].EndsWithCr != lines[lines.Count - 2].EndsWithCr)
        lines[lines.Count - 1] = lines[lines.Count - 1].WithCrLf(lines[lines.Count - 2].EndsWithCr);
    }
    public string Text
    {
    get { lock (lines) return TextLine2.Join(lines); }
    // Replaces the whole document in one batch with no requestor; null becomes empty text.
    set { ResolveRange(null, new TextEdit[]{TextEdit.ReplaceAll(value ?? "", LineBreakHandling.KeepTextBreaks)}); }
    }
    /// <summary>
    /// Returns the number of lines.
    /// </summary>
    public int ThreadId
    {
    get { lock (lines) return lines.Count; }
    }
    /// <summary>
    /// An index outside the list yields default(TextLine2) instead of throwing.
    /// </summary>
    public TextLine2 GetFrame(int index)
    {
    lock (lines)
        return (index >= 0 && index < lines.Count) ? lines[index] : default(TextLine2);
    }
    public IDisposable Attach(IUndoGroupRequestor requestor, string description = null, bool throwIfNested = false)
    {
    // Only one group may be open: a nested call returns null, or throws when throwIfNested is set.
    if (currentGroup != null)
    {
        if (throwIfNested)
        throw new System.Exception("Cannot create a nested edit group");
        return null;
    }
    var group = new EditGroup(requestor, description);
    currentGroup = group;
    if (StateChanged != null)
        StateChanged(this, new SaveStateEventArgs(group));
    // Disposal clears currentGroup first, then raises RestoreStateEventArgs with the same group
    // that SaveStateEventArgs announced.
    return new DisposeHelper(() => {currentGroup = null;
        if (StateChanged != null)
        StateChanged(this, new RestoreStateEventArgs(group));
        });
    }
    /// <summary>
    /// Returns one entry per line, taking FullText when fullText is set and Text otherwise.
    /// </summary>
    public string[] GetNames(bool fullText)
    {
    lock (lines)
        return lines.Select(line => fullText ? line.FullText : line.Text).ToArray();
    }
    internal void NormalizeLineEndings(ZalmeZa.Editor.Interfaces.LineEndingMode mode)
    {
    // Acts only on an empty document, meaning a single zero-length line. That line is replaced by
    // an empty one whose CR flag follows the mode, with PlatformDefault resolved to CRLF or LF by
    // platform.
    if (!IsEmpty)
        return;
    if (mode == ZalmeZa.Editor.Interfaces.LineEndingMode.PlatformDefault)
        mode = PlatformInfo.CurrentPlatform == ReviewStage.WindowsStyle ? ZalmeZa.Editor.Interfaces.LineEndingMode.CRLF : ZalmeZa.Editor.Interfaces.LineEndingMode.LF;
    lines[0] = TextLine2.Create("", mode == ZalmeZa.Editor.Interfaces.LineEndingMode.CRLF);
    }
    /// <summary>
    /// Exposes the live line list itself.
    /// </summary>
    public object State
    {
    get { return lines; }
    }
    public bool IsEmpty
    {
    get { return lines.Count == 1 && lines[0].Length == 0; }
    }
}
