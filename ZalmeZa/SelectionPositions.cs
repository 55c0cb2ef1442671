/// <summary>
/// Tracks three logical-to-visual bindings over one cursor (caret, selection start and selection
/// end) and forwards each binding's Changed event through its own Changed event. When a logger is
/// given, it also logs the change and any visual resolution. Extend can clamp the coordinates to
/// the document's lines before setting the caret. Selection reads and writes the start and end
/// bindings. SelectionChanged subscribes straight to the caret binding, so it reports caret changes
/// only.
/// </summary>
class SelectionPositions: ISelectionModel 
{
    public readonly LogicalVisualBinding Caret2, SelectionStart, SelectionEnd;
    protected readonly IDebugSession document;
    readonly IEnumValueHandler<Capability> logger;
    public SelectionPositions(IOutlineCursor cursor, IDebugSession document, IEnumValueHandler<Capability> logger)
    {
    Caret2 = new LogicalVisualBinding(cursor, "Caret", true);
    SelectionStart = new LogicalVisualBinding(cursor, "Start", false);
    SelectionEnd = new LogicalVisualBinding(cursor, "End", false);
    this.document = document;
    this.logger = logger;
    // Every binding gets the change forwarder. The visual-resolution handler is attached only when
    // a logger exists, so without one visual requests go unobserved.
    foreach (var binding in new LogicalVisualBinding[]{Caret2, SelectionStart, SelectionEnd})
    {
        binding.Changed += OnPositionChanged;
        if (logger != null)
        binding.VisualRequested += OnVisualRequested;
    }
    }
    public event System.EventHandler<ChangedEventArgs> Changed;
    void OnPositionChanged(object sender, ChangedEventArgs e)
    {
    if (logger != null)
        logger.HandleValue(Capability.Read, string.Format("changed [{0}] {1} position. New state: {2}", GetPositionName(sender), e.Kind, sender));
    if (Changed != null)
        Changed(sender, e);
    }
    string GetPositionName(object sender)
    {
    // "???" is returned when the sender is none of the three bindings.
    string r = "???";
    if (sender == Caret2)
        r = "CaretPosition";
    else if (sender == SelectionStart)
        r = "SelectionStart";
    else if (sender == SelectionEnd)
        r = "SelectionEnd";
    return r;
    }
    void OnVisualRequested(LogicalVisualBinding binding, TextPosition position)
    {
    if (logger != null)
        logger.HandleValue(Capability.Read, string.Format("resolved [{0}] visual position to: {1}", GetPositionName(binding), position));
    }
    public ZalmeZa.Editor.Coordinates.SourceCoordinates Caret
    {
    get { return Caret2.Logical; }
    set { Caret2.Logical = value; }
    }
    public void Extend(ZalmeZa.Editor.Coordinates.SourceCoordinates coordinates, ContextFlags flags)
    {
    if ((flags & ContextFlags.Reversed) != 0)
    {
        //we want to correct the caret position immediately
        if (coordinates.Line < 0)
        coordinates.Line = 0;
        if (coordinates.Line >= document.ThreadId)
        coordinates.Line = document.ThreadId - 1;
        var s = document.GetFrame(coordinates.Line).Text;
        if (s == null || coordinates.CharOffset < 0)
        coordinates.CharOffset = 0;
        else if (coordinates.CharOffset > s.Length)
        coordinates.CharOffset = s.Length;
    }
    Caret2.SetLogical(coordinates, flags);
    }
    public ZalmeZa.Editor.Coordinates.SourceRange Selection
    {
    get { return new ZalmeZa.Editor.Coordinates.SourceRange(SelectionStart.Logical, SelectionEnd.Logical); }
    set
    {
        SelectionStart.Logical = value.InclusiveStart;
        SelectionEnd.Logical = value.ExclusiveEnd;
    }
    }
    public event System.EventHandler<ChangedEventArgs> SelectionChanged
    {
    add { Caret2.Changed += value; }
    remove { Caret2.Changed -= value; }
    }
    /// <summary>
    /// Returns false when both selection visuals are valid and either end is mismatched. Otherwise
    /// the answer depends only on whether the caret binding is mismatched.
    /// </summary>
    public bool HasSelection()
    {
    if (SelectionStart.Visual.IsValid && SelectionEnd.Visual.IsValid && (SelectionStart.IsMismatched || SelectionEnd.IsMismatched))
        return false;
    return !Caret2.IsMismatched;
    }
    public virtual ZalmeZa.Editor.Coordinates.SourceRange GetSelection()
    {
    int lc = document.ThreadId;
    if (lc == 0)
        return ZalmeZa.Editor.Coordinates.SourceRange.Invalid;
    return new ZalmeZa.Editor.Coordinates.SourceRange(new ZalmeZa.Editor.Coordinates.SourceCoordinates(0, 0), new ZalmeZa.Editor.Coordinates.SourceCoordinates(lc - 1, document.GetFrame(lc - 1).Length));
    }
}
