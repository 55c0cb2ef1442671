/// <summary>
/// Declares contracts only: interfaces, enums, delegates, one string constant and field-only
/// structs. No line here runs logic, so every behavior belongs to implementers. The types refer to
/// one another. ISemanticOutlineHost.CreateHandler returns the IKeyboardHandler declared first.
/// IServiceFactory hands out IConverter3 instances, and ITracepointResolver takes an
/// IBindingResolver. IBuildReporter creates the IBuildScope and IPendingMessage values that its own
/// AppendLine accepts back. Many interfaces extend System.IDisposable, which leaves cleanup to
/// whoever holds the instance. Enum members carry explicit numbers, some shared by two names, and
/// the [Flags] enums use powers of two so their members combine with bitwise OR.
/// </summary>
public interface IKeyboardHandler : System.IDisposable
{
    /// <summary>
    /// Context is the only member with a setter, so it can be assigned or replaced after the
    /// handler exists, while Target, IsActive and IsEnabled are read-only.
    /// </summary>
    IPairHandler Context { get; set; }
    void HandleKey(ConversionMode mode, Dravidor.ObjectSystem.Keyboard.PortableKeyModifiers modifiers);
    MemorySize Target { get; }
    event ItemHandler<IKeyboardHandler, MemorySize> StateChanged;
    bool IsActive { get; }
    bool IsEnabled { get; }
}

/// <summary>
/// The Guid attribute fixes the identity that COM interop sees for this enum; changing it gives the
/// type a different identity to interop consumers.
/// </summary>
[System.Runtime.InteropServices.Guid("F3D9443B-7093-44FD-8D18-9B4864493DCF")]
public enum ColorIndex
{
    /// <summary>
    /// Sixteen members are numbered 0 through 15, so each name equals its index and every named
    /// value fits in four bits; an int outside that range still casts to an unnamed ColorIndex.
    /// </summary>
    Color0 = 0,
    Color1 = 1,
    Color2 = 2,
    Color3 = 3,
    Color4 = 4,
    Color5 = 5,
    Color6 = 6,
    Color7 = 7,
    Color8 = 8,
    Color9 = 9,
    Color10 = 10,
    Color11 = 11,
    Color12 = 12,
    Color13 = 13,
    Color14 = 14,
    Color15 = 15,
}

public interface IExpansionObserver
{
    void Load(DiscoveredSymbolNode node, bool activate, bool force);
}

public interface IContentMatcher : ICharMatcher
{
    bool Matches(KeyInputContext context);
}

public interface IOpenableDocument : IDebuggerLocated, IOffsetHolder
{
    string DisplayName { get; }
    void Open(ZalmeZa.Documents.DocumentPath path);
}

public interface ITerminalInputSink
{
    /// <summary>
    /// The bool result reports acceptance per call. Arrays are reference types, so an implementer
    /// that keeps data sees any later changes the caller makes to that array.
    /// </summary>
    bool SendTerminalInput(byte[] data, RunMode mode);
}

public interface IResolver
{
    SerializedState Resolve(IDocumentReference reference);
}

public interface IWorkspaceServices : System.IDisposable
{
    BandCollection Store { get; }
    ISession Session { get; }
    GraphOverlaySettings Options { get; }
}

/// <summary>
/// Buffered is 1 and Cached is 2, so Buffered | Cached is 3 and None (0) means neither. Test bits
/// with HasFlag or a mask, because an equality check against Cached fails when both bits are set.
/// </summary>
[System.Flags]
public enum ReadOptions3
{
    None = 0,
    Buffered = 1,
    Cached = 2,
}

public interface IProjectSources
{
    ZalmeZa.Documents.CanonicalDocumentPath[] Paths { get; }
}

public interface IRestoredOutline : ZalmeZa.Parsing.SemanticOutline.IReconstructedSemanticOutline
{
    IValueConverter2 Outline { get; }
}

/// <summary>
/// Only 0 and 1 have names, but the underlying type is int, so any other int cast to ToggleState4
/// is representable and matches neither name.
/// </summary>
public enum ToggleState4
{
    Off = 0,
    On = 1,
}

public interface ITextBuffer
{
    int LineCount { get; }
    void ReplaceLineSubstring(ZalmeZa.Editor.Coordinates.SourceCoordinates start, int length, string text);
    void RemoveLines(int firstLine, int count);
    void InsertText(ZalmeZa.Editor.Coordinates.SourceCoordinates position, string text);
    void ResetContent();
    string GetLine(int line);
    void AppendLine(string text);
    void Activate();
}

/// <summary>
/// Each style is its own bit: Bold | Underline is 1 + 4 = 5, and all three together are 7.
/// </summary>
[System.Flags]
public enum TextStyle
{
    None = 0,
    Bold = 1,
    Italic = 2,
    Underline = 4,
}

public static class ProtocolInfo
{
    /// <summary>
    /// Because this is a const, the string is embedded into each referencing caller when that
    /// caller is built. Other assemblies therefore see a new value only after they are rebuilt.
    /// </summary>
    public const string Version = "1.2";
}

/// <summary>
/// The first type parameter is the return type and the remaining three are the arguments in order,
/// the reverse of System.Func, where the result comes last.
/// </summary>
public delegate T1 TransformHandler<T1, T2, T3, T4>(T2 first, T3 second, T4 third);

/// <summary>
/// One bit is defined: None is 0 and Enabled is 1.
/// </summary>
[System.Flags]
public enum SearchOptions
{
    None = 0,
    Enabled = 1,
}

public interface IProvider<T1> : ILabeledItem2
{
    T1 Provide(IRequestContext context);
}

public interface ICommandDispatcher
{
    void Dispatch(ILogContext context, Dravidor.ObjectSystem.ISystematicCommandTarget target);
}

public interface IRecordWriter : IIndexSource
{
    void WriteRecord(INode2 node, int index, string text, bool flush);
    void WriteBytes(byte[] data);
}

public interface IConverter3<T1>
{
    T1 Convert(IPersistableNode node);
}

public interface IDiffer
{
    ExpressionSnapshotID Diff(IDebugNode oldNode, IDebugNode newNode);
}

public interface IDocumentSession2 : IEditingParamsProvider
{
    ZalmeZa.Documents.DocumentPath Document { get; }
    string Key { get; }
    bool IsReadOnly { get; }
    InitialEditPosition Status { get; }
    /// <summary>
    /// The scope parameter defaults to SearchScope2.Document. A default declared on an interface
    /// applies to calls made through an interface reference, whatever default an implementation
    /// declares.
    /// </summary>
    IStructurallyEditableDocument Open(ZalmeZa.Documents.DocumentPath path, IEditFilterHost host, SearchScope2 scope = SearchScope2.Document);
    /// <summary>
    /// Both parameters are optional: name defaults to null and basePath to default(DocumentPath),
    /// so ResolvePath() passes exactly those two values.
    /// </summary>
    ZalmeZa.Documents.DocumentPath ResolvePath(string name = null, ZalmeZa.Documents.DocumentPath basePath = default(ZalmeZa.Documents.DocumentPath));
    event System.EventHandler<NotifyArgs> SelectionChanged;
    ItemBase Layout { get; }
}

public interface IEditorHintState : System.ComponentModel.INotifyPropertyChanged
{
    event System.EventHandler Refreshed;
    void Refresh();
    MeldeTia.Text.ColoredTextBlockCollection[] CurrentHint { get; }
    ZalmeZa.Editor.Coordinates.SourceCoordinates Position { get; }
    bool TryMove(int delta);
}

public interface IPendingMessage
{
    void Cancel();
    void Complete(BuildMessage2 message, int count);
}

public interface IScopedResource2 : System.IDisposable
{
    string Label { get; }
}

public interface IBuildReporter
{
    /// <summary>
    /// The IBuildScope returned here is the type that CreatePendingMessage and AppendLine take
    /// back. The IPendingMessage from CreatePendingMessage is what AppendLine accepts, so a caller
    /// threads both values through its later calls.
    /// </summary>
    IBuildScope CreateBuildScope(CompilerDiagnostic diagnostic);
    IPendingMessage CreatePendingMessage(IBuildScope scope, IProjectScope item);
    /// <summary>
    /// Every parameter after line defaults to null, so a bare AppendLine(line) passes no project
    /// scope, pending message, build scope or action.
    /// </summary>
    void AppendLine(MessageSpan line, IProjectScope item = null, IPendingMessage pendingMessage = null, IBuildScope scope = null, ZalmeZa.Commands.CommandLineAction action = null);
    void Complete(CompletionStatus status, IItemsHolder items);
    void OnAllProjectsSkipped();
    BuildCounters MessageCounts { get; }
}

/// <summary>
/// Errors, Warnings, Notes and Verbose use the low four bits, and All is 65535, all of the low
/// sixteen bits. So (ReportFlags)15, every named bit, gives HasFlag(ReportFlags.All) == false,
/// while All.HasFlag(Errors) is true.
/// </summary>
[System.Flags]
public enum ReportFlags
{
    None = 0,
    Errors = 1,
    Warnings = 2,
    Notes = 4,
    Verbose = 8,
    All = 65535,
}

public interface IDelayPolicy
{
    string Name { get; }
    bool IsEnabled { get; }
    /// <summary>
    /// The result is a nullable TimeSpan, so callers must treat null as its own outcome, distinct
    /// from every duration including TimeSpan.Zero.
    /// </summary>
    System.Nullable<System.TimeSpan> GetDelay(double value);
}

public enum SelectionMode
{
    None = 0,
    Single = 1,
    Multiple = 2,
}

internal interface IPageReader : System.IDisposable
{
    /// <summary>
    /// The returned IBufferReader is itself IDisposable, so each reader handed out is an object to
    /// dispose in addition to the page reader.
    /// </summary>
    IBufferReader ReadPage(int page);
}

public interface IErrorFactory
{
    System.Exception CreateError(string message);
}

public interface ICommandRunner : IScanner, System.IDisposable
{
    ZalmeZa.Commands.CommandLineAction CurrentAction { get; }
    void Execute(string command);
    event MeldeTia.Tools.TypedEventHandler<ICommandRunner, CommandEventArgs> Finished;
}

/// <summary>
/// Enabled (1) and Secure (2) combine to 3; None (0) sets neither bit.
/// </summary>
[System.Flags]
public enum ConnectionFlags
{
    None = 0,
    Enabled = 1,
    Secure = 2,
}

public interface IBindingResolver
{
    ExpressionSnapshotInfo CreateBinding(ExpressionSnapshotID id);
    LoadedExpressionInfo GetItem(int index);
}

public interface IQuoteFormatter
{
    IModeSource Format(ZalmeZa.Parsing.SemanticOutline.ReferencedNodeQuotingMode mode, bool quoteAll);
}

/// <summary>
/// The constraint limits T1 to VirtualDocumentRequest or a derived type, so Open can rely on that
/// base type's members for any request.
/// </summary>
public interface IDocumentLoader4<T1> where T1 : ZalmeZa.Abstractions.VirtualDocumentRequest
{
    IDocumentTab Open(T1 request);
}

public interface ILogger2
{
    bool IsVerbose { get; }
    /// <summary>
    /// Through an ILogger2 reference, Write without flags passes PrintFlags.None, ReportError
    /// without flags passes LineFlags.Default, and BeginScope without extras passes total -1 and
    /// SymbolFlags.None.
    /// </summary>
    void Write(string message, PrintFlags flags = PrintFlags.None);
    void ReportError(System.Exception exception, string message, LineFlags flags = LineFlags.Default);
    ProgressLogger BeginScope(string title, int total = -1, SymbolFlags flags = SymbolFlags.None);
}

public interface ILineLocator
{
    ZalmeZa.Editor.Coordinates.SourceCoordinates GetCoordinates(int offset);
}

/// <summary>
/// As with TransformHandler, the result type comes first, followed by the five argument types in
/// call order.
/// </summary>
public delegate T1 Projector<T1, T2, T3, T4, T5, T6>(T2 first, T3 second, T4 third, T5 fourth, T6 fifth);

public interface IEmitter
{
    void Emit(string text);
}

public interface ILocationProvider : IEditingContext, System.IDisposable
{
    ICaretLocation GetLocation(IRangeDescriber document, ZalmeZa.Editor.Coordinates.SourceCoordinates position);
}

/// <summary>
/// Verbose 1, Timing 2 and Detailed 4 are separate bits, so Verbose | Detailed is 5 and all three
/// together are 7.
/// </summary>
[System.Flags]
public enum TraceOptions
{
    None = 0,
    Verbose = 1,
    Timing = 2,
    Detailed = 4,
}

public interface IStringCollection : System.IDisposable
{
    int Capacity { get; }
    bool Contains(int index);
    /// <summary>
    /// Items exposes a List&lt;string&gt; object, so a holder of that reference can change its
    /// contents without calling Append.
    /// </summary>
    System.Collections.Generic.List<string> Items { get; }
    string Label { get; }
    void Append(string text);
}

public interface IStateHolder : IUndoGroupRequestor
{
    SavedPosition RestoredState { get; }
}

public interface ISubscriptionScope<T1> : System.IDisposable
{
    /// <summary>
    /// Subscribe returns its own IDisposable for each subscriber, and the scope is IDisposable as
    /// well, which gives two separate disposal points.
    /// </summary>
    System.IDisposable Subscribe(T1 subscriber);
}

public interface INodeView : IPersistentNode, ITreeRow
{
    bool IsDefaultExpanded { get; }
    event MeldeTia.Tools.TypedEventHandler<INodeView, System.EventArgs> NodeExpandedChangedByUser;
}

public interface IXmlSource : GraphStyle
{
    System.Xml.XmlNode GetXmlNode(string path);
    object GetValue();
    event System.EventHandler ValueChanged;
}

public interface IStatusUpdater
{
    void Update(string status, System.Nullable<double> progress = default(double?));
    bool IsActive { get; }
}

/// <summary>
/// SyncRecord is a struct of public mutable fields. Assigning it copies every field, but the two
/// SyncFilterRule arrays are reference types, so copies share the same array objects.
/// </summary>
public struct SyncRecord
{
    public SyncKind State;
    public string Title;
    public string Path;
    public SyncFilterRule[] Items;
    public SyncFilterRule[] Children;
    public ExpressionOptions Options;
    public ManagedLibSSH2.QuickSync.QuickSyncOverwriteTrigger OverwriteTrigger;
    /// <summary>
    /// SourcePosition is a struct, so its Offset and IsHighlighted are copied whenever the record
    /// is copied.
    /// </summary>
    public SourcePosition Position;
}

/// <summary>
/// Local is 0, so a zero-initialized SyncRecord has State Local.
/// </summary>
public enum SyncKind
{
    Local = 0,
    Remote = 1,
}

public interface IItemList<T1> : System.Collections.Generic.IEnumerable<T1>, System.Collections.IEnumerable
{
    int Count { get; }
    T1 this[int index] { get; }
    void InsertRange(int index, System.Collections.Generic.IEnumerable<T1> items);
    void RemoveRange(int index, int count);
    /// <summary>
    /// The constraint T0 : T1 lets a caller pass a HashSet whose element type is T1 or a type
    /// derived from it, without first building a HashSet&lt;T1&gt;.
    /// </summary>
    void RemoveAll<T0>(System.Collections.Generic.HashSet<T0> items) where T0 : T1;
}

public interface ISelectionManager : ISession4, ISessionBase, ISystematicHolder, System.IDisposable, IEditorSource
{
    void Clear();
    /// <summary>
    /// annotation defaults to null, so Select(position, mode) passes no annotation.
    /// </summary>
    ITextAnchor Select(ZalmeZa.Editor.Coordinates.SourceCoordinates position, SelectionMode mode, IAnchorAnnotation annotation = null);
    void Collapse();
    ISessionManager Snapshot();
    ZalmeZa.Editor.Coordinates.SourceCoordinates ConvertPosition(TextPosition position);
}

/// <summary>
/// None is 0 and also the default value, so an unassigned JobStatus field reads as None, not
/// Pending.
/// </summary>
public enum JobStatus
{
    None = 0,
    Pending = 1,
    Running = 2,
    Done = 3,
    Failed = 4,
}

/// <summary>
/// These are not flags, so OR-ing them gives misleading values: Down | Left is 1 | 2 = 3, which
/// equals Right.
/// </summary>
public enum NavigationDirection
{
    Up = 0,
    Down = 1,
    Left = 2,
    Right = 3,
}

public interface ITracepointResolver : IStyleApplier
{
    /// <summary>
    /// reader is passed by ref, so any change the resolver makes to the ByteReader, such as its
    /// read position, is visible to the caller afterwards. The caller must pass a writable
    /// variable.
    /// </summary>
    DebugEventWithVariables ResolveTracepoint(ZalmeZa.FileFormats.TraceFiles.IStoredPhysicalTracepoint tracepoint, ref ByteReader reader, IBindingResolver resolver);
}

public interface INode2
{
    string Label { get; }
    GridCell Kind { get; }
    double Size { get; }
    HexDumpLine[] GetChildren();
    INode2 GetChildAt(int index);
    /// <summary>
    /// IndexOf returns a nullable int, so null stands apart from every index, including 0.
    /// </summary>
    System.Nullable<int> IndexOf(INode2 child);
}

public interface IErrorPresenter : System.IDisposable
{
    object VisualElement { get; }
    void UpdateErrorPresenceFromBackgroundThread(bool hasErrors);
}

public interface INodeArrayWriter
{
    void ApplyNodes(INode2[] nodes);
}

/// <summary>
/// Success is 0, the default value of the enum.
/// </summary>
public enum CompletionStatus
{
    Success = 0,
    Warning = 1,
    Failure = 2,
}

public interface IWatchEvaluator
{
    bool IsEnabled { get; }
    /// <summary>
    /// options defaults to ParseOptions.None when the caller omits it.
    /// </summary>
    IDebugNode EvaluateExpression(ZalmeZa.Debugging.WatchExpressionRequest request, ParseOptions options = ParseOptions.None);
    IDebugNode EvaluateInScope(PreResolvedLiveExpressionRequest request);
}

public interface IDocumentCollection2 : System.IDisposable
{
    ZalmeZa.Documents.DocumentPath[] Documents { get; }
    IInputHandler Find(FileRecord record);
    bool Contains(FileRecord record);
    /// <summary>
    /// Refresh() with no argument passes default(ByteSegment).
    /// </summary>
    void Refresh(ByteSegment segment = default(ByteSegment));
}

public interface IPositionMapper
{
    IToggleSetting MapPosition(int line, int column, IHasFlag flag = null);
}

/// <summary>
/// Force (1) and Recursive (2) combine to 3.
/// </summary>
[System.Flags]
public enum RefreshOptions
{
    None = 0,
    Force = 1,
    Recursive = 2,
}

public interface ISampleSource
{
    bool HasData { get; }
    System.Collections.Generic.IEnumerable<BoundsSegment> GetSamples(double position);
    /// <summary>
    /// TryGetValue returns a nullable Range1D, so an absent value is a null result rather than a
    /// special range.
    /// </summary>
    System.Nullable<Range1D> TryGetValue(double start, double end);
}

public interface IDocumentOpener
{
    IDocumentTab OpenDocument(ICommandSource source, string title);
}

public interface ICoordinateConverter
{
    ZalmeZa.Editor.Coordinates.SourceCoordinates ToSource(TextPosition position);
    TextPosition ToPosition(ZalmeZa.Editor.Coordinates.SourceCoordinates coordinates);
}

/// <summary>
/// Default is the only member and equals 0, so default(HighlightStyle) is Default.
/// </summary>
public enum HighlightStyle
{
    Default = 0,
}

public interface IDelimitedToken : IEditRequestor
{
    /// <summary>
    /// Separator is a nullable char, so null differs from every character, including '\0'.
    /// </summary>
    System.Nullable<char> Separator { get; }
}

public interface ILocationResolver
{
    ZalmeZa.Debugging.DebuggerSourceLocation ResolveLocation(GigatraceLocation location);
}

[System.Flags]
public enum CaptureFlags
{
    None = 0,
    Enabled = 1,
}

public interface IAddressRangeMapper
{
    TextRange Process(AddressRange3 range);
}

public interface IIconInfo
{
    string Name { get; }
    string Description { get; }
    /// <summary>
    /// Typing Kind as System.Enum lets any enum type be returned, boxed; callers must check its
    /// runtime type before casting.
    /// </summary>
    System.Enum Kind { get; }
}

public interface ISemanticPatcher
{
    void Apply(ZalmeZa.Parsing.SemanticOutline.Patcher.CoarseTextEdit edit);
    void Restore(ZalmeZa.Parsing.SemanticOutline.PersistentScope scope);
    void Replace(Snippet snippet, string text);
}

public interface ITraceCursor
{
    ZalmeZa.FileFormats.TraceFiles.ITraceEvent Current { get; }
    ZalmeZa.FileFormats.TraceFiles.ITraceEvent Find(PowerState state);
}

public interface IFileSystem
{
    bool Exists(string path);
    void Watch(string path, StatusCallback callback = null);
    void Delete(string path);
    void CreateDirectory(string path);
    void SetLastWrite(string path, System.DateTime time);
    FileSystemTypes.FileStamp GetInfo(string path);
    bool CanWrite(string path);
    /// <summary>
    /// The flags default names FileSystemTypes.FileFlags.None, the nested type, not the top-level
    /// FileFlags enum declared further down.
    /// </summary>
    FileSystemTypes.FileEntry[] ListEntries(string path, FileSystemTypes.FileFlags flags = FileSystemTypes.FileFlags.None);
}

public interface ISessionHandle : IDocumentTab, ISystematicHolder, System.IDisposable
{
    void Attach(IViewSession session);
}

/// <summary>
/// Ten single bits run from 1 to 512. For example, Visible | Focused | Modified is 1 + 4 + 128 =
/// 133. Visible and Hidden are separate bits, so both can be set at once.
/// </summary>
[System.Flags]
public enum ViewFlags
{
    None = 0,
    Visible = 1,
    Enabled = 2,
    Focused = 4,
    Selected = 8,
    Expanded = 16,
    Hidden = 32,
    ReadOnly = 64,
    Modified = 128,
    Pinned = 256,
    Dirty = 512,
}

public interface IIconProvider
{
    System.Enum Icon { get; }
    string GetName(ThemeIcon icon);
}

public interface IRootedNode : IBreakpoint
{
    RootScope Root { get; }
}

/// <summary>
/// In default(SourcePosition), Offset is 0 and IsHighlighted is false.
/// </summary>
public struct SourcePosition
{
    public int Offset;
    public bool IsHighlighted;
}

public interface IVisibilityControl
{
    /// <summary>
    /// force defaults to false, so Toggle() passes false.
    /// </summary>
    void Toggle(bool force = false);
    int Index { get; set; }
}

public interface IOwnedCommandSource : ICommandExecutor
{
    Dravidor.ObjectSystem.ISystematicCommandTarget CommandTarget { get; }
}

public interface ISubscriber<T1, T2>
{
    System.IDisposable Subscribe(IPairHandler2<T1, T2> handler);
}

public interface IStyledElement : IIndexedNode, IModelHolder
{
    string Name { get; }
    IPresentable Appearance { get; }
}

public interface IStringStore
{
    bool TryLoad(string name, FileStamp stamp);
    bool CompareKeys(string first, string second);
    string[] GetNames();
    void SetName(int index, string name);
}

/// <summary>
/// Each Create method maps one request type to an object for a different result. Five of the six
/// return IConverter3&lt;T&gt;, whose single Convert member takes an IPersistableNode; CreateSource
/// returns an IResultWithFlag instead.
/// </summary>
public interface IServiceFactory
{
    IConverter3<EditorContracts.INodeHost> CreateMatcher(EditorContracts.IAnnotatedNode request);
    DocumentPositions.IResultWithFlag CreateSource(DocumentPositions.IGoToRequest request);
    IConverter3<SymbolItem> CreateRenderer(NavigationTypes.NavigationRequest request);
    IConverter3<ILocationFinder> CreateResolver(Wrappers.IPermissionSet request);
    IConverter3<IPackageIndex> CreateWriter(MethodTipTypes.MethodTipRequest request);
    IConverter3<HandleContracts.IHasHandle> CreateReader(HandleContracts.IDescribedLocation request);
}

public interface IBindableViewModel : IFrameInfo, System.ComponentModel.INotifyPropertyChanged
{
    void Bind(ITracepointGroup group);
}

[System.Flags]
public enum ExpansionFlags
{
    None = 0,
    Expanded = 1,
}

public delegate void StatusCallback(string message, OutputStreamKind kind);

public interface IActionableItem
{
    string Caption { get; }
    ZalmeZa.Parsing.SemanticOutline.ActionableReference[] References { get; }
    bool IsEnabled { get; }
}

/// <summary>
/// The struct, System.Enum constraint restricts T1 to enum types, so Mode is always an enum value.
/// </summary>
public interface IEnumSelector<T1> : ITwoValueStatusViewNode where T1 : struct, System.Enum
{
    T1 Mode { get; }
}

/// <summary>
/// Values follow declaration order, 0 to 5, so a numeric comparison places Preparing (5) after
/// DeletingPreviousContents (4).
/// </summary>
public enum SyncStage
{
    Initializing = 0,
    BuildingFileList = 1,
    TransferringFiles = 2,
    UpdatingSymlinks = 3,
    DeletingPreviousContents = 4,
    Preparing = 5,
}

public interface ITracepointGroup : System.ComponentModel.INotifyPropertyChanged
{
    string Name { get; }
    int EventCount { get; }
    int MaxSerial { get; }
    long DataCollected { get; }
    /// <summary>
    /// Tag and ShouldHideEvents are the only settable members; every other property here is
    /// read-only.
    /// </summary>
    object Tag { get; set; }
    IStreamSession Origin { get; }
    IQueueWriter Details { get; }
    ZalmeZa.FileFormats.TraceFiles.TracepointTypeIcon Icon2 { get; }
    ZalmeZa.FileFormats.TraceFiles.PersistentTracepointLocation Location { get; }
    System.Collections.Generic.IEnumerable<ZalmeZa.FileFormats.TraceFiles.IStoredPhysicalTracepoint> Tracepoints { get; }
    IFrameInfo Owner { get; }
    ZalmeZa.FileFormats.TraceFiles.ILiveTracepoint LiveTracepoint { get; }
    bool ShouldHideEvents { get; set; }
}

public interface ISemanticDocument : ILocationProvider, IEditingContext, System.IDisposable, IRequestResolver
{
    /// <summary>
    /// matchedRange is an out parameter, so it must be assigned, possibly to null, before every
    /// normal return. Iterator methods cannot have out parameters, so an implementation cannot
    /// produce its sequence with yield return directly.
    /// </summary>
    System.Collections.Generic.IEnumerable<TextEdit> FindMatches(IRangeDescriber document, ZalmeZa.Editor.Coordinates.SourceRange range, SortOrder3 order, out System.Nullable<ZalmeZa.Editor.Coordinates.SourceRange> matchedRange);
    string[] GetLineText(IRangeDescriber document, ZalmeZa.Editor.Coordinates.SourceCoordinates position);
    string ReplaceText(IRangeDescriber document, ZalmeZa.Editor.Coordinates.SourceCoordinates position, string text);
}

/// <summary>
/// None (0) is the only value, so no named bits exist.
/// </summary>
[System.Flags]
public enum Options
{
    None = 0,
}

public interface IDisplayable
{
    string Title { get; }
}

public interface IDocumentHolder
{
    IDocumentTab Document { get; }
}

public interface IBufferWriter
{
    /// <summary>
    /// data defaults to default(TraceEventData) when omitted.
    /// </summary>
    int Write(ByteReader[] readers, TraceEventData data = default(TraceEventData));
}

/// <summary>
/// The values are the ELF symbol type codes stored in the low four bits of a symbol's st_info byte,
/// so all fall within 0–15. LoOs and GnuIndirectFunction are both 10, so they are one value and
/// ToString on 10 may yield either name. 10–12 and 13–15 are bounded by the Lo/Hi members.
/// </summary>
public enum ElfSymbolType
{
    NoType = 0,
    Object = 1,
    Function = 2,
    Section = 3,
    File = 4,
    Common = 5,
    Tls = 6,
    LoOs = 10,
    GnuIndirectFunction = 10,
    HiOs = 12,
    LoProc = 13,
    HiProc = 15,
}

public enum ToggleMode2
{
    Off = 0,
    On = 1,
}

public interface IHandler<T1, T2>
{
    void Handle(ItemBatch batch);
    void Accept(T2 item);
}

public interface IListModel : System.ComponentModel.INotifyPropertyChanged
{
    StatusMessage Model { get; }
    IMenuItem[] Items { get; }
}

public enum ExportFormat2
{
    Plain = 0,
    Html = 1,
    Rtf = 2,
    Json = 3,
}

/// <summary>
/// The sender comes first and the new value second.
/// </summary>
public delegate void ValueChangedHandler<T1, T2>(T1 sender, T2 value);

[System.Flags]
public enum FileFlags
{
    None = 0,
    Hidden = 1,
}

/// <summary>
/// No [Flags] attribute is applied, though each non-zero member is a distinct power of two. So Read
/// | Write equals 3, but its ToString prints "3" rather than a combined name. Declaration order is
/// not numeric order: Modify 16, Delete 32, Admin 64.
/// </summary>
public enum Permission
{
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    Admin = 64,
    Delete = 32,
    Modify = 16,
    ParsingHintBit = 128,
}

public interface IReadableFile : System.IDisposable
{
    long GetLength();
    long GetPosition();
    int ReadInto(byte[] buffer, int count);
}

public interface ITextSource : IDebugNode
{
    string ReadText();
    System.IDisposable Watch(IMatcher matcher);
}

internal interface IReadyState : IEditRequestor
{
    bool IsReady { get; }
}

public interface IViewBinding : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Target has only a setter, so the interface offers no way to read back what was assigned.
    /// </summary>
    ProcessSignals.IProcessContext Target { set; }
    MeldeTia.Tasks.IRunningTask Task { get; }
    IDebugNode[] Items { get; }
    string Key { get; }
    IListModel Model { get; }
    event System.EventHandler Updated;
}

[System.Flags]
public enum ProcessFlags2
{
    None = 0,
    Enabled = 1,
    Hidden = 2,
}

public interface IOptionalIndex
{
    System.Nullable<int> Index { get; }
}

public interface ILogWriter
{
    void WriteMessage(string message, TimeoutSettingValue timeout = null);
}

/// <summary>
/// Copying a PackageInfo copies the Entries array reference, so copies share the same Entry
/// elements. Copying an Entry on its own copies its three strings.
/// </summary>
public struct PackageInfo
{
    public string Id;
    public string Title;
    public string Description;
    public PackageInfo.Entry[] Entries;
    public struct Entry
    {
        public string Name;
        public string Value;
        public string Kind;
    }
}

public interface IItemProvider : IEditorLine
{
    System.Collections.Generic.IEnumerable<ITextAnchor> GetItems();
}

public enum Alignment2
{
    None = 0,
    Stretch = 1,
}

public interface IProjectScope
{
    string Label { get; }
}

public interface IFlushable<T1>
{
    void Flush();
}

public interface ITreeSelection
{
    TreeNode SelectedNode { get; set; }
}

public interface IStatusHost
{
    int Revision { get; }
    IFileContext[] Messages { get; }
    MeldeTia.OperationStatusReporter StatusReporter { get; }
}

public interface IPrompt
{
    TaskDispatcher Options { get; }
    /// <summary>
    /// The nullable bool allows three outcomes: true, false and null.
    /// </summary>
    System.Nullable<bool> TryAnswer(string question);
    /// <summary>
    /// answer is passed by ref, so ShowPrompt can read the caller's current YesNoAsk and also write
    /// a new one, in addition to its bool result.
    /// </summary>
    bool ShowPrompt(ref MeldeTia.Settings.YesNoAsk answer, string question);
}

public interface IDebugSession3
{
    void AddWatch(ZalmeZa.Debugging.WatchExpressionRequest request, string expression, ICaretLocation location = null);
    void RemoveWatch(ProgressStage stage);
    void SetWatchEnabled(MemoryLocationRequest request, bool enabled);
    /// <summary>
    /// owner defaults to null and temporary to false.
    /// </summary>
    ITextOperationTarget SetBreakpoint(ZalmeZa.Debugging.DebuggerSourceLocation location, IDebuggerLocated owner = null, bool temporary = false);
    void WriteMemory(ulong address, long value, string text);
    void ReadMemory(ulong address, int size);
    void ExecuteStep(CompletedArgs args);
    void EvaluateWatch(ZalmeZa.Debugging.WatchExpressionRequest request, string expression);
    void ProcessEvent(IDebugPanel panel);
    System.IDisposable Suspend();
}

public interface IBlockReader
{
    string Description { get; }
    long Length { get; }
    int Read(long offset, byte[] buffer, bool[] valid, int start, int count);
    int Capacity { get; }
}

public interface IFilterableNode : IFlatTreeNode, ITreeRow
{
    FilterOutcome ApplyTextFilter(string filter);
}

public interface IInfoPanel
{
    string Title { get; }
    string Subtitle { get; }
    string Details { get; }
    void Close();
}

public interface IPresentable
{
    ViewOptions Flags { get; }
    object RawValueForColorMapping { get; }
    object PresenterCache { get; set; }
}

public interface IDescribedItem
{
    string Name { get; }
    System.Enum Kind { get; }
    string Tooltip { get; }
}

public interface IObservableBuildOutput : IMessageSource
{
    MessageFilter Summary { get; }
    event System.EventHandler FirstLineAdded;
    ZalmeZa.Building.ObservableBuildStatus ObservableStatus { get; }
}

public interface ISemanticOutlineHost
{
    ZalmeZa.Documents.DocumentPath Document { get; }
    ZalmeZa.Parsing.SemanticOutline.RootedSemanticOutlineNode GetRootNode(ZalmeZa.Parsing.SemanticOutline.VisitableNodeReference reference);
    System.IDisposable Highlight(ZalmeZa.Editor.Coordinates.SourceRange range, ZalmeZa.Editor.Interfaces.AdvancedTextHighlightKind kind, HighlightStyle style);
    System.IDisposable Attach(ZalmeZa.Editor.Interfaces.INavigationBarAttachment attachment);
    void Invalidate();
    IKeyboardHandler CreateHandler(ZalmeZa.Parsing.SemanticOutline.RootedSemanticOutlineNode node, bool activate);
}

public interface IStreamSource3
{
    bool IsOpen { get; }
    bool IsSeekable { get; }
    void Load(System.IO.Stream stream);
}

public interface ILocationFinder
{
    EditContext GetLocation(IOutlineNode node, ZalmeZa.Editor.Coordinates.SourceCoordinates position);
}

/// <summary>
/// This enum is not [Flags] and its values skip 3, so Warning | Error is 3, an unnamed value.
/// Numeric comparison orders the members Info &lt; Warning &lt; Error &lt; Critical &lt; Fatal.
/// </summary>
public enum Severity2
{
    Info = 0,
    Warning = 1,
    Error = 2,
    Critical = 4,
    Fatal = 8,
}

public interface IDocumentSource
{
    IFilterPredicate Document { get; }
}

internal interface IBufferReader : System.IDisposable
{
    /// <summary>
    /// buffer is passed by ref, so an implementation may assign a different array. The caller must
    /// read its own variable after the call, not an earlier copy of the reference.
    /// </summary>
    int ReadInto(ref byte[] buffer);
    int Count { get; }
    long Offset { get; }
}

/// <summary>
/// The result type comes first and the input second, the opposite of Func&lt;T, TResult&gt;.
/// </summary>
public delegate T1 Selector<T1, T2>(T2 item);

/// <summary>
/// Read 1, Write 2 and Append 4; Read | Write is 3 and all three together are 7.
/// </summary>
[System.Flags]
public enum BufferOptions
{
    None = 0,
    Read = 1,
    Write = 2,
    Append = 4,
}

public interface IItemSelection
{
    IDebugNode[] Items { get; }
    /// <summary>
    /// IsChecked is a nullable bool, giving three states: true, false and null.
    /// </summary>
    System.Nullable<bool> IsChecked { get; }
    event System.EventHandler<ProcessItems> SelectionChanged;
}

public interface ITracingSession : System.IDisposable
{
    /// <summary>
    /// resume defaults to false, so Start() passes false.
    /// </summary>
    void Start(bool resume = false);
    void AddListener(BaseHandler handler);
    DefaultContext CreateReport();
    ZalmeZa.Debugging.Tracing.ITracingGUIHost Host { get; set; }
    void Stop();
    event System.EventHandler Started;
}

public interface IDocumentReference
{
    IRangeDescriber Document { get; }
}

public interface IDocumentInfo
{
    IRangeDescriber Source { get; }
    ParseLocation Details { get; }
}

public interface ISerialTransport : ITempWorkspace, System.IDisposable
{
    string Path { get; }
    void Write(string text);
}

/// <summary>
/// This enum is internal, so only code in the same assembly can name it.
/// </summary>
internal enum Phase
{
    Idle = 0,
    Running = 1,
    Paused = 2,
    Stopped = 3,
}

public interface ITutorialListener
{
    string ID { get; }
    void OnTutorialOpened(TutorialStateUpdate update, ZalmeZa.Abstractions.TutorialSummary summary);
}

public interface ITemporaryStreamProvider
{
    System.IO.Stream OpenStream();
}

[TypePair(typeof(ElfHeader32), typeof(Elf64Header))]
public interface IPacketHeader
{
    ushort Identifier { get; set; }
    ushort Flags { get; set; }
    uint Sequence { get; set; }
    ulong Timestamp { get; set; }
    ulong Offset { get; set; }
    ulong Length { get; set; }
    uint Checksum { get; set; }
    ushort Port { get; set; }
    ushort Window { get; set; }
    ushort Priority { get; set; }
    ushort Reserved { get; set; }
    ushort Urgent { get; set; }
    ushort Padding { get; set; }
    /// <summary>
    /// IsValid and IsFinal are read-only, while the other thirteen properties all have setters.
    /// </summary>
    bool IsValid { get; }
    bool IsFinal { get; }
}

public interface IParser2
{
    /// <summary>
    /// Supports has no parameters; the type argument alone carries the query, as in
    /// Supports&lt;SomeType&gt;().
    /// </summary>
    bool Supports<T1>();
    void Parse(ZalmeZa.Parsing.SourceParseRequest request);
}

public interface IThemedPresentable : IPresentable
{
    MessageKind2 Theme { get; }
}

public interface IEnumCoordinateConverter : IOutlineCursor, ICoordinateConverter
{
    ScrollBarTags<T1> ConvertEnum<T1>(IHighlightSource<T1> source) where T1 : struct, System.Enum;
}

public interface ISourceLookup
{
    /// <summary>
    /// The result is a KeyValuePair, a struct, so FindRange cannot return null.
    /// </summary>
    System.Collections.Generic.KeyValuePair<string, ZalmeZa.Editor.Coordinates.SourceRange> FindRange(SourceLookupKey key);
}

[TypePair(typeof(Elf32SectionHeader), typeof(Elf64SectionHeader))]
public interface IExtendedHeader
{
    uint Version { get; set; }
    uint Flags { get; set; }
    ulong Size { get; set; }
    ulong Capacity { get; set; }
    ulong Reserved { get; set; }
    ulong Mask { get; set; }
    uint Priority { get; set; }
    uint Order { get; set; }
    ulong Cookie { get; set; }
    ulong Nonce { get; set; }
    bool IsOpen { get; }
    bool IsClosed { get; }
    /// <summary>
    /// Ten properties above have setters and IsOpen and IsClosed are read-only. Copy returns the
    /// header as IExtendedHeader.
    /// </summary>
    IExtendedHeader Copy();
}

public interface ITextRenderer
{
    void Render(TraceCodec.ThreadsReport report, IDocumentPathResolver resolver);
    string FormatLine(int line);
}

public enum TextAlignment3
{
    Left = 0,
    Center = 1,
    Right = 2,
}

public interface IRecordSource
{
    /// <summary>
    /// position is passed by ref, so the same variable passed to repeated calls reflects whatever
    /// value each call leaves in it.
    /// </summary>
    IStackFrameView[] ReadRecords(ref int position);
    string Label { get; }
    bool IsComplete { get; }
    event System.EventHandler Refreshed;
    StatusMessage Model { get; }
    TextStyleFlags Schema { get; }
}

public interface IConnectionOptions : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Gets or sets a value indicating whether must delete all data when reconnecting.
    /// </summary>
    bool ClearContentsWhenReconnecting { get; set; }
    /// <summary>
    /// Gets or sets a value indicating whether must automatically reconnect.
    /// </summary>
    bool ReconnectAutomatically { get; set; }
    /// <summary>
    /// Gets or sets a value indicating whether must echo typed characters.
    /// </summary>
    bool EchoTypedCharacters { get; set; }
    /// <summary>
    /// ConnectionSpecific is read-only, unlike the three bool options above it, which have setters.
    /// </summary>
    IEditable ConnectionSpecific { get; }
}

public interface IRowCollection
{
    IRecordInfo[] Rows { get; }
    bool IsReadOnly { get; }
    bool IsComplete { get; }
    int Capacity { get; }
    IFormattedValue[] Children { get; }
    IFormattedValue First { get; }
}

public interface ICommandContext
{
    ICommandExecutor CreateCommand(CodeSymbol symbol);
    ICommandDispatcher Dispatcher { get; }
    ILogger Settings { get; }
    IInitializable BeginSession();
}

public enum SortOrder4
{
    /// <summary>
    /// Ascending is 0, the default value.
    /// </summary>
    Ascending = 0,
    Descending = 1,
}

public interface ITraceFilter
{
    bool Accepts(ZalmeZa.FileFormats.TraceFiles.ITraceEvent traceEvent);
}

public interface INavigator<T1> where T1 : ISystematicHolder
{
    T1 Current { get; }
    /// <summary>
    /// reporter defaults to null, so Move(target) passes no reporter.
    /// </summary>
    void Move(T1 target, IExtendedPropertyChangeReporter reporter = null);
    event System.EventHandler<SingleListenerPropertyEventArgs<T1>> Navigated;
}

public enum Anchor
{
    Start = 0,
    End = 1,
}

public interface ILabelFormatter
{
    string Label { get; }
    string FormatName(SymbolPath path, ExpansionFlags flags);
}

public interface IRecordQuery : System.IDisposable
{
    IBatchProvider Open(IRequestContext context);
    Tracepoint[] Enumerate(IRequestContext context);
}

/// <summary>
/// Disconnected is 0, so an unassigned field of this type reads as Disconnected.
/// </summary>
public enum ConnectionState3
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Closing = 3,
    Faulted = 4,
}

public interface IAddressResolver
{
    AddressRange Find(ulong address, int size);
}

public interface IPersistentNode : ITreeRow
{
    string PersistentID { get; }
    IPersistentNode ParentExpandableNode { get; }
}

[System.Flags]
public enum LoadOptions2
{
    None = 0,
    Shared = 1,
    Cached = 2,
}

/// <summary>
/// Being internal, this list is visible only inside its assembly; it offers Count, an indexer and
/// enumeration over the same SourceLine element type.
/// </summary>
internal interface IResultList : System.Collections.Generic.IEnumerable<PageCache.SourceLine>, System.Collections.IEnumerable
{
    int Count { get; }
    PageCache.SourceLine this[int index] { get; }
}

public interface IExpressionResolver
{
    ResolvedExpression Resolve(IParseRequest request);
}

/// <summary>
/// The factory returns an IStringCollection, which is IDisposable, so each call hands the caller an
/// object to dispose.
/// </summary>
public delegate IStringCollection CollectionFactory(string name, string label);

/// <summary>
/// Replace is 0, the default value.
/// </summary>
public enum ChildUpdateMode
{
    Replace = 0,
    Append = 1,
}

public interface INamedReference
{
    string Name { get; }
    IOffsetHolder Parent { get; }
    string Key { get; }
    bool IsEnabled { get; }
}

public interface IBinarySerializer : System.IDisposable
{
    void Initialize(ByteSegment segment);
    void Save(System.IO.BinaryWriter writer);
}

/// <summary>
/// Both fields are unsigned and start at zero in default(Measurement); unchecked arithmetic wraps
/// past each type's maximum.
/// </summary>
public struct Measurement
{
    public uint Count;
    public ulong Total;
}

/// <summary>
/// Active uses bit value 2 and no member uses 1, so (Flags2)1 is a valid but unnamed value.
/// </summary>
[System.Flags]
public enum Flags2
{
    None = 0,
    Active = 2,
}

/// <summary>
/// Stdout equals Normal (0) and Stderr equals Error (1), so each pair is one value. A switch cannot
/// list both names of a pair as separate cases, and ToString may print either name.
/// </summary>
public enum OutputStreamKind
{
    Normal = 0,
    Error = 1,
    Stdout = 0,
    Stderr = 1,
}

/// <summary>
/// The four styles occupy bits 1, 2, 4 and 8, summing to 15, and All (65535) sets all sixteen low
/// bits, so Bold | Italic | Underline | Strikethrough does not equal All.
/// </summary>
[System.Flags]
public enum Features
{
    None = 0,
    Bold = 1,
    Italic = 2,
    Underline = 4,
    Strikethrough = 8,
    All = 65535,
}

public interface IHeaderInfo
{
    string Header { get; }
    System.Enum Kind { get; }
}

public interface ISourceProvider
{
    IReportSink Source { get; }
}

public interface IStateModel
{
    PresentableThreadInfo Config { get; }
    NameHolder Session { get; }
    /// <summary>
    /// Flags is the only settable member of this model; everything else is read-only or an event.
    /// </summary>
    FileFlags Flags { get; set; }
    ISelectableItem[] Items { get; }
    ISelectableItem Current { get; }
    StatusMessage Model { get; }
    event System.EventHandler Changed;
    event System.EventHandler<ResultArgs> Updated;
    void Refresh();
}

public struct ItemLabel
{
    public string Text;
}

public interface ICollectionStore<T1>
{
    string Key { get; }
    string Label { get; }
    void Add2(T1 item);
    T1 Current { get; }
    T1 Find(LoadStrictness state);
    void Clear();
}

public interface IPreLoadHook : ICommitScopeFactory
{
    void BeforeLoad();
}

public interface IStateDecoder
{
    IHashSource CreateState();
    /// <summary>
    /// state is an out parameter, so every normal return assigns it, alongside the decoded string;
    /// CreateState provides a state object without decoding.
    /// </summary>
    string Decode(byte[] data, out IHashSource state);
}

public interface IPackageIndex
{
    PackageInfo[] Packages { get; }
    SourceMarker Catalog { get; }
    int Count { get; }
    bool ContainsRange(int start, int end, string name);
}

public interface ILocatedItem
{
    ITracepointInfo Location { get; }
    string Name { get; }
}

public delegate void Callback<T1, T2, T3>(T1 first, T2 second, T3 third);

[System.Flags]
public enum ReadFlags
{
    /// <summary>
    /// No flags
    /// </summary>
    None = 0,
    /// <summary>
    /// Shared (1) and Exclusive (2) are separate bits, so with [Flags] their combination 3 is
    /// representable.
    /// </summary>
    Shared = 1,
    Exclusive = 2,
}

public interface IKeyCollection
{
    string[] GetKeys();
    void Assign(string[] keys);
    void SetFlag(bool value);
    int Count { get; }
    IDocumentView Options { get; }
}
