/*
 * Declares the contracts that the program's debugger, editor, outline, settings and archive code
 * implement against each other. No member here has a body, so each interface fixes only the shape
 * of calls, properties and events. Several interfaces build on others: IOutlineSession,
 * IOutlineBuilder2 and IProjectContext2 extend IOutlineSource, IEnabledSession extends
 * IDebugSession2, IRowSourceEx extends IRowSource, IOutlineViewer extends IOutlineCursor, and
 * IAdapter extends IObserverSource. Work that finishes later comes back as IResultTask<T>, which
 * pairs a Result with IsCompleted and a Completed event. Many debugger calls take an
 * IRequestContext as their last argument.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using MeldeTia.Components;
using MeldeTia.Settings;
using MeldeTia.Tasks;
using MeldeTia.Text;
using MeldeTia.Tools;
using Dravidor.ObjectSystem;
using ZalmeZa.Debugging;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;
using ZalmeZa.FileFormats;
using ZalmeZa.Parsing.SemanticOutline;

/// <summary>
/// HoldRowUpdating hands the caller an IDisposable, and the caller owns it and must dispose it. A
/// using block around a batch of node changes still disposes it when an exception escapes the
/// batch.
/// </summary>
public interface INodeChangeHost
{
    void OnNodesChanged();
    IDisposable HoldRowUpdating();
}

/// <summary>
/// A scope is itself IDisposable, so whoever creates it also disposes it. TryEnter reports through
/// its bool whether entry happened, so callers branch on the result rather than expecting an
/// exception.
/// </summary>
public interface ISessionScope : IDisposable
{
    bool TryEnter();
    void SelectItem(string item);
    void Reset();
    bool IsEmpty { get; }
}

/// <summary>
/// DataOffset and DataLength are both uint, so neither can be negative. Adding them in an unchecked
/// context wraps around, for example 0xFFFFFFF0 + 0x20 gives 0x10, so a caller that computes an end
/// position has to allow for that.
/// </summary>
public interface IMemoryHeader
{
    uint DataOffset { get; }
    uint DataLength { get; }
    byte[] RawBytes { get; }
    ulong Timestamp { get; }
}

/// <summary>
/// TryMoveToNext takes the position by ref: it updates the caller's variable in place and returns a
/// bool. MoveBy takes the position by value and returns the new one. Both default allowOutsideRange
/// to true and mode to ChangeMode.Default, and strict on MoveBy defaults to false.
/// </summary>
public interface ILineMatcher
{
    RangeMapping[] Segments { get; }
    bool ContainsRange(SourceRange range);
    bool TryMoveToNext(ref SourceCoordinates position, bool allowOutsideRange = true, ITextMoveListener.ChangeMode mode = ITextMoveListener.ChangeMode.Default);
    SourceCoordinates MoveBy(SourceCoordinates position, ITextMoveListener.ChangeMode mode, bool allowOutsideRange = true, bool strict = false);
    bool IntersectsRange(SourceRange range);
}

public interface IFocusableEditor : IEditRequestor
{
    bool IsFocused { get; }
}

public interface IOutlineSnapshot : IReconstructedSemanticOutline
{
    int NodeCount { get; }
}

/// <summary>
/// Through IEditorSource, every remote session also offers GetParameters and a settable Editor.
/// Because it is IDisposable, the holder of a session disposes it.
/// </summary>
public interface IRemoteSession : ISessionBase, ISystematicHolder, IDisposable, IEditorSource
{
    int SessionId { get; }
    void SendPacket(byte[] packet);
    ToggleKind OpenChannel(string name);
}

/// <summary>
/// Most members take the IRequestContext as their last parameter, but ResolveValue takes it first,
/// and Refresh and GetChildren take none. GetUnsignedLength and GetSignedLength return nullable
/// numbers, so callers must handle null as well as a value. ResolveAs&lt;T&gt; picks its result
/// type from the IProvider&lt;T&gt; passed in.
/// </summary>
public interface IDebugValueResolver
{
    ResolvedValue ResolveValue(IRequestContext context, IPathSpec path, string expression, LookupFlags flags);
    void Refresh(ValueHandle value);
    IRecordQuery GetChildren(ValueHandle value);
    void SetValue(ValueHandle value, string newValue, IRequestContext context);
    MemoryRange EvaluateSignature(MemoryLocationRequest request, ReportFlags flags, IRequestContext context);
    T ResolveAs<T>(IProvider<T> provider, IRequestContext context);
    ResolvedValue[] ResolveAll(IPathSpec path, WatchBatch batch, IRequestContext context);
    string GetDisplayText(ValueHandle value, IRequestContext context);
    ulong? GetUnsignedLength(ValueHandle value, IRequestContext context);
    long? GetSignedLength(ValueHandle value, IRequestContext context);
    DebuggerSourceLocation GetSourceLocation(ValueHandle value, IRequestContext context);
    ExpressionGroupCollection ResolveSymbols(IPathSpec path, string[] symbols, IRequestContext context);
    bool TryMatch(ILabelSource source, string text, IRequestContext context);
}

public interface IBuildListener
{
    void OnProjectBuilt(bool succeeded);
    void IncreaseLineCount();
    void OnBuildStarted();
}

/// <summary>
/// Both start methods return an IResultTask at once. A caller can check IsCompleted or subscribe to
/// Completed before relying on Result. IsCancelable is exposed separately from the tasks
/// themselves.
/// </summary>
public interface IAsyncTaskSource : IQueryableSource
{
    bool IsCancelable { get; }
    IResultTask<DisassemblyResult> StartTask(FetchRange range);
    IResultTask<ICommandResult[]> StartTaskWithOptions(ICommandSpec[] commands, LoadOptions options);
}

/// <summary>
/// CompareTo returns int?, so callers handle a null result as well as a number. EnumerateRange
/// walks lines from a start line with first, count and a direction, and EnumerateNodes walks the
/// children of a parent on one line.
/// </summary>
public interface IOutlineCursor : ICoordinateConverter
{
    IScrollState Position { get; }
    IEnumerable<IEditorLine> EnumerateRange(IEditorLine start, int first, int count, bool forward);
    IEnumerable<IModelHolder> EnumerateNodes(IEditorLine line, IModelHolder parent, int first, int count);
    int? CompareTo(TextPosition left, TextPosition right);
    IOptionalLookup Locate(TextPosition position);
    IDocumentLoader Anchor { get; }
}

public interface ILineEditObserver : IEditRequestor
{
    OptionalBounds OnLinesEdited(TranslatedEdit edit);
}

/// <summary>
/// The ValueChanged event passes the observable itself as the typed sender. A handler subscribed to
/// several values can therefore tell which one changed without casting.
/// </summary>
public interface IObservableValue<T>
{
    T Value { get; }
    int Generation { get; }
    event TypedEventHandler<IObservableValue<T>, ValueChangedEventArgs<T>> ValueChanged;
}

public interface IStyleApplier
{
    void ApplyStyle(PrimitiveWriter writer, IStringTableWriter lookup);
}

public interface IPointerSelector : IPresentableItem
{
    bool IsSelected(Visibility2 visibility);
    void SetScale(double scale);
}

public interface IViewModelItem : INotifyPropertyChanged
{
    bool IsChecked { get; set; }
    IRunningTask Task { get; }
}

public interface ITextExtractor
{
    /// <summary>
    /// trim defaults to true, as in ICaretLocation.GetCaretText, so callers that want the text left
    /// untrimmed must pass false.
    /// </summary>
    string ExtractText(SourceRange range, bool trim = true);
}

public interface INamed3
{
    string DisplayName { get; }
}

/// <summary>
/// The address is returned as a ulong whatever addressSize the caller passes, and addressSize is a
/// byte.
/// </summary>
public interface IAddressTableReader
{
    ulong ReadAddress(ulong index, byte addressSize);
}

public interface IEventSink2
{
    void Publish(PresentationBuilder builder);
}

/// <summary>
/// OnCompletionKeyIntercepted returns a bool for each KeyAction it is given. CloseRequested carries
/// no arguments, so a subscriber cannot tell from the event why closing was asked for. The handler
/// is IDisposable and its owner disposes it.
/// </summary>
public interface ICompletionHandler : IDisposable
{
    object Control { get; }
    event Action CloseRequested;
    bool OnCompletionKeyIntercepted(KeyAction action);
    LineBreakChar OnCharacterIntercepted(char character);
    void OnCaretMoved(SourceCoordinates position);
    void RefilterCollection();
}

public interface ICaretLocation
{
    string GetCaretText(bool trim = true);
    SourceCoordinates Location { get; }
}

public interface IRangeResolver2
{
    IDocumentView ResolveRange(DocumentLocation location, bool create = false);
    IFileEntry2 GetRangeInfo(DocumentLocation location);
}

/// <summary>
/// Caret is set-only, so code that holds only an ICaretSetter can move the caret but cannot read it
/// back. ICaretHolder.Anchor follows the same pattern.
/// </summary>
public interface ICaretSetter
{
    SourceCoordinates Caret { set; }
}

public interface ISemanticOutlineMerger : ISemanticOutlineParser
{
    IOutlineProvider MergeOutline(IPersistableNode root, DocumentAnalysisJob[] jobs, Action<Exception> errorHandler, TrimmingRequest trimming, CodeMergingStrategy strategy);
}

public interface ISettingsProvider : IEnumerableSetting, IBoundSettingNode
{
    IBoundSettingNode ProvideNode(string name);
}

public interface IDocumentLoader2 : IAddressResolver
{
    void Load(PrimitiveWriter writer);
}

/// <summary>
/// InsertLines takes an InsertMode, whose only values are Before and After. InsertLines and GetSpan
/// both return an IKeyCollection. Version is a plain int, and Properties is a mutable
/// Dictionary&lt;object, object&gt; that callers read and write directly.
/// </summary>
public interface IDocumentView
{
    CanonicalDocumentPath DocumentPath { get; }
    string[] Lines { get; }
    bool ContainsRange(SourceRange range);
    IKeyCollection GetSpan(SourceRange range);
    Dictionary<object, object> Properties { get; }
    bool IsReadOnly { get; }
    int Version { get; }
    void SetLines(string[] lines);
    IKeyCollection InsertLines(SourceCoordinates position, string[] lines, InsertMode mode);
}

public interface IRowSource
{
    int RowCount { get; }
    double GetHeight(int row);
    double GetOffset(int row);
    DoubleRangeBounds GetRow();
    event EventHandler<ChangeEventArgs> RowChanged;
}

public interface IFileTimeProvider
{
    DateTime GetLastWriteTime(DocumentPath path);
}

public interface IOutputSource
{
    FileRecord[] Outputs { get; }
}

public interface IValueSource : IDebugNode
{
    FilterOutcome? GetNumber(SearchTerm term);
    bool? GetFlag(SearchTerm term);
}

public interface IWatchSource
{
    WatchExpressionRequest[] WatchExpressions { get; }
    event EventHandler Refreshed;
}

public interface IHasObject
{
    object Object { get; }
}

/// <summary>
/// CreateBreakpoint returns an IDebugTarget, which is the type that RemoveBreakpoint, SetEnabled
/// and UpdateBreakpoint take back. Callers therefore keep that returned object to act on the
/// breakpoint later. The manager is IDisposable.
/// </summary>
public interface IBreakpointManager : IDisposable
{
    IDebugTarget CreateBreakpoint(PortableBreakpointRequest request, BasicBreakpointConfiguration configuration, BreakpointOptions options);
    void RemoveBreakpoint(IDebugTarget breakpoint);
    void SetEnabled(IDebugTarget breakpoint, INamedReference reference, bool enabled);
    void UpdateBreakpoint(IDebugTarget breakpoint, BasicBreakpointConfiguration configuration);
}

public interface IStackFrameView
{
    IFileStamp Function { get; }
    SourceCoordinates Location { get; }
    IIconProvider Module { get; }
    ColoredTextBlockCollection GetText();
    Enum Kind { get; }
}

public interface IErrorListener
{
    void OnItems(ByteSegment[] items);
    void OnError(Exception error);
}

/// <summary>
/// Offset and CanScroll are read-only, while Zoom and Label can be set. ScrollTo takes a line and a
/// column, and ApplyScroll takes a StepCounter.
/// </summary>
public interface IScrollState
{
    double Offset { get; }
    double Zoom { get; set; }
    bool CanScroll { get; }
    void ScrollTo(IEditorLine line, int column);
    void ApplyScroll(StepCounter counter);
    IEditorLine Anchor { get; }
    string Label { get; set; }
}

public interface ISymbolResolver
{
    SourceFileInfo ResolveSymbol(IEditorContext context);
}

/// <summary>
/// errors is an out parameter, so every implementation must assign the list before it returns, and
/// the caller receives it even if it is empty. Progress text goes through the log callback.
/// </summary>
public interface IFilterBuilder : IFileStore
{
    void BuildFilter(List<ArchiveEntry> entries, out List<string> errors, string root, Action<string> log);
}

public interface INameProvider
{
    string Name { get; }
}

/// <summary>
/// ReadNumber reads little-endian unless bigEndian is true, and it returns ulong?, so callers check
/// for null. Clone returns the base INode2 type, so a caller that needs IStreamReader on the copy
/// must cast it.
/// </summary>
public interface IStreamReader : INode2
{
    ulong? ReadNumber(int size, bool bigEndian = false);
    int ReadBlock(Stream stream, int offset, int count);
    INode2 Clone();
}

public interface IPacketWriter
{
    void WritePacket(ref IInfoPanel panel, IRecordInfo info, Flags2 flags);
}

public interface IEditorCommands
{
    void Cut(SyncRecord record);
    void Focus(ExtendedPath path);
    IEnumerable<FileMetadata> GetMatches(ExtendedPath path, bool recursive);
    ExtendedPath Duplicate(ExtendedPath path);
    FileStamp GetState(ExtendedPath path);
    void Select(ExtendedPath path, bool extend, bool scroll = false);
    void Deselect(ExtendedPath path);
    IByteSink GetRange(ExtendedPath path);
    void Replace2(ExtendedPath path, string text, bool overwrite, CacheFlags flags, Action<LabeledItem> callback);
    IReadableFile GetInfo(ExtendedPath path);
}

public interface IOffsetConverter
{
    int GetOffset(SourceCoordinates position);
}

public interface IComponentFactory<TInput, TOutput>
{
    TOutput Convert(TInput input);
    ComponentRegistrySnapshot.Component Component { get; }
    string Label { get; }
}

/// <summary>
/// The same operation comes in three forms: on BigNumber values, on uint arrays with explicit
/// lengths, and on raw pointers. The pointer form needs an unsafe context, and a caller that passes
/// pointers into managed arrays must pin them, for example with fixed, for the length of the call.
/// </summary>
internal interface IArithmetic
{
    BigNumber Combine(BigNumber left, BigNumber right);
    uint CombineArrays(uint[] left, uint leftLength, uint[] right, uint rightLength, uint[] result);
    unsafe uint CombinePointers(uint* left, uint leftLength, uint* right, uint rightLength, uint* result);
}

public interface IParsedDocument
{
    string Text { get; }
    DocumentTarget Outline { get; }
    ISemanticOutlineParser Parser { get; }
    WrappedSemanticOutline WrapOutline(ICancellationFlag source);
}

public interface IRateCalculator
{
    double CalculateRate(double value, ConnectionState state);
    double CalculateYield(double value, ConnectionState state);
}

/// <summary>
/// State is typed as the Permissions flags enum, so it can hold a combination of bits. AddWatch
/// defaults its flags to PermissionFlags.None. GetWatches and TryEvaluate return IResultTask, so
/// their answers arrive later rather than on return.
/// </summary>
public interface IDebugSession2
{
    Permissions State { get; set; }
    ITaskHolder Threads { get; }
    ISymbolSource2[] Modules { get; }
    IItemSource Registers { get; }
    IQueryProvider Location { get; }
    event EventHandler<LogEventArgs> StateChanged;
    event EventHandler<ToggleArgs> OutputReceived;
    IDebugNode AddWatch(WatchExpressionRequest request, PermissionFlags flags = PermissionFlags.None);
    IResultTask<IDebugNode[]> GetWatches(WatchBatch batch);
    IResultTask<bool> TryEvaluate(ILabelSource source, string expression);
    IDebugSession3 Breakpoints { get; }
    string Expand(string expression);
    void NavigateTo(DebuggerSourceLocation location, IActivatable target);
    bool IsRunning { get; }
    CallStack Stack { get; }
    ITraceReader Memory { get; }
}

public interface IValidator
{
    bool Validate();
}

public interface ISession3 : IDisposable
{
    bool IsOpen { get; }
    IFileIndex Open();
    void Close();
}

public interface IRegisterReader
{
    int Size { get; }
    ICommandParser ReadRegister(string name, ref ItemLabel label);
}

public interface IAssociated
{
    IModelNode AssociatedNode { get; }
}

public interface IAssociatedTarget : IModelNode
{
    bool IsResolved { get; }
    IAssociated GetAssociated();
}

public interface IProcessor : IDisposable
{
    IStringStore Process(ExtendedPath path);
    void SetPriority(int priority, FileStamp stamp);
    void Annotate(ExtendedPath path, string note);
}

public interface IClipboard
{
    string Text { get; set; }
}

public interface IProjectContext2 : IOutlineSource, ILanguageService, IDisposable
{
    TokenSnapshot.SnapshotWrapper Resolve(LocatedReference reference, ICancellationFlag source);
    ICaretLocation Evaluate(IRangeDescriber range, SourceCoordinates position, IEditingContext context);
}

public interface IStreamOpener
{
    IByteReader Open(Stream stream);
}

public interface IDocumentLocator2
{
    OptionChoice Locate(DocumentPath path);
}

public interface IScopeFactory2
{
    IDisposable BeginScope(string name = null);
}

/// <summary>
/// The Enum constraint limits T to enum types, or System.Enum itself, so HandleValue receives a
/// typed enum value together with its text.
/// </summary>
public interface IEnumValueHandler<T> where T : Enum
{
    void HandleValue(T value, string text);
}

public interface ICommandHost
{
    IEntryFilter Commands { get; }
    CommandInvocation Invoke(ILogContext context, ISystematicCommandTarget target, ItemOptions options = ItemOptions.None);
    IFilter CreateCommand(object parameter = null);
    IEntryCriteria Lookup(object key);
    IEnumerable<T> GetAll<T>();
}

public interface IFieldSet : IDebugNode
{
    ILabeledItem[] Fields { get; }
    string Name2 { get; set; }
}

public interface IMenuItem
{
    Enum Icon { get; }
    string Text { get; }
    void Execute();
}

internal interface IBinaryReader
{
    object ReadValue(byte[] buffer, int offset);
    int Position { get; }
}

public interface IAlertSink
{
    void Alert(string message);
}

public interface IRecordSet<T>
{
    IToolCallHolder<T> Query(FunctionToolCall call);
    JSONObject.Dictionary[] Dictionaries { get; }
}

public interface IGenericFactory
{
    IHandler<TInput, TOutput> Create<TInput, TOutput>(IConverter<TInput, TOutput> converter);
}

public interface IResettable : ISymbolSource2
{
    void Reset();
    void Restart();
}

public interface IDebugState
{
    ISessionContext Kind { get; }
    TriggerFilterSet Frame { get; }
    int? ThreadId { get; }
    event EventHandler<SessionArgs> Changed;
    ExpressionGroupCollection Location { get; }
}

public interface ISummarized
{
    string Summary { get; }
    INameSource[] GetItems();
}

/// <summary>
/// Build takes the same ParsedDocument type that Parse returns, so the output of one call can be
/// fed to the next. The source is both an ILanguageService and IDisposable.
/// </summary>
public interface IOutlineSource : ILanguageService, IDisposable
{
    ParsedDocument Parse(IPathTagged source, IFactory factory);
    IEditingContext Build(IParseRequest request, ParsedDocument document);
    ISemanticOutlineParser Parser { get; }
    IHashProvider Tree { get; }
    Type ElementType { get; }
    string Path { get; }
    string Label { get; }
}

public interface INodeWithLabel : IModelHolder
{
    string Label { get; }
    object Tag { get; }
    void Activate();
}

public interface IDocumentTracker
{
    IFrameInfo[] Items { get; }
    event Action Changed;
    ITaskHolder Document { get; }
    void SetTracking(bool enabled);
    IItemAttacher GetState(DocumentPath path);
}

public interface IEncodedItem : IPresentable
{
    string Encoding { get; }
    byte[] GetBytes();
}

public interface ISymbolSource
{
    TraceCodec.ThreadsReport Symbol { get; }
    int Index { get; }
    IDocumentLocator Location { get; }
    string GetName(ExpressionSnapshotID id);
}

public interface IFlagHolder
{
    IWatchEvaluator Flags { get; }
}

public interface INameFormatter
{
    string Format(IValueFormatter formatter);
}

public interface IQueueWriter
{
    void Enqueue(PrimitiveWriter writer, ProviderAdapters.ByteSourceAdapter adapter);
}

public interface IAdapter : IObserverSource
{
    IDisposable Subscribe(IRangeHolder[] holders);
}

/// <summary>
/// Attach takes any object and a weak flag and returns an IDisposable. Disposing that returned
/// object is left to the caller. Notify takes no arguments.
/// </summary>
public interface IObserverSource
{
    IEditorEvents Observers { get; }
    void Notify();
    IDisposable Attach(object observer, bool weak);
}

public interface IEditorView2 : ISession4, ISessionBase, ISystematicHolder, IDisposable, IEditorSource
{
    void Render(IAttachableMessage message);
    LineRecord GetLine(int index);
    bool HandleKey(NavigationDirection direction);
    IAttachableMessage Selection { get; set; }
    IFocusable Scroll { get; set; }
    ScrollBarTags<ScrollBarTagType> ScrollBar { get; }
    bool IsFocused { get; set; }
    ITagSource Decorations { get; }
}

public interface IVisitor : IVisitorBase
{
    void Visit(ITextAnchor session);
}

public interface IDebugPanel
{
    IIconSummary Icon { get; }
    IBreakpoint Source { get; }
    INamedReference Position { get; }
    IObservableCollection Frame { get; }
    IAssetSource Toolbar { get; }
    void Select(IDebugNode node);
    void Expand(int level);
    event EventHandler Refreshed;
    IRunningTask Task { get; }
    IQueryProvider Location { get; }
    ulong? Value { get; }
    int Depth { get; }
}

/// <summary>
/// An IResultTask is also an IRunningTask and raises PropertyChanged, so it can be bound to a view
/// as well as awaited through Completed.
/// </summary>
public interface IResultTask<T> : IRunningTask, INotifyPropertyChanged
{
    T Result { get; }
    bool IsCompleted { get; }
    event EventHandler Completed;
}

public interface IEquatableNode
{
    bool Equals(IEquatableNode other);
}

/// <summary>
/// Apply, Insert, TypeChar and Edit all take an IRangeDescriber first. The context is IDisposable.
/// </summary>
public interface IEditingContext : IDisposable
{
    ITokenizer Lines { get; }
    IHasPosition Document { get; }
    IServiceFactory Parser { get; }
    void Apply(IRangeDescriber range, ExtendedEditEventArgs args);
    void Insert(IRangeDescriber range, IEditRequestor requestor, RangeMapping mapping);
    void TypeChar(IRangeDescriber range, char character);
    StringOrValue<EditingHandler2> Edit(IRangeDescriber range, SourceCoordinates position, string text, EditingParameters parameters);
}

/// <summary>
/// carry is passed by ref, so the caller's variable is read and updated in place. remainder is an
/// out parameter, so Compute must assign it on every path that returns normally.
/// </summary>
internal interface IArithmeticEx
{
    BigNumber Compute(BigNumber left, BigNumber right, out BigNumber remainder, LayoutFlags flags);
    uint ComputeArrays(uint[] left, uint[] right, ref uint carry, uint[] first, uint[] second, uint length, uint[] result, LayoutFlags flags, int shift);
    unsafe uint ComputePointers(uint* left, uint* right, ref uint carry, uint* first, uint* second, uint length, uint* result, LayoutFlags flags, int shift);
}

public interface INamedValue
{
    string Name { get; set; }
}

public interface IEnabledSession : IDebugSession2
{
    bool IsEnabled { get; }
}

public interface ICommandExecutor
{
    void Execute(ILogContext context, string command, object[] arguments);
}

public interface IFilterPassListener
{
    void OnFilteringStarted();
    void OnFilteringFinished();
}

public interface IInputHandler : IDisposable
{
    void Start();
    void HandleInput(SymbolPath path, InputModes modes);
}

public interface INamedTarget
{
    string Name { get; }
    void Attach(ShellChannel channel, string name);
}

public interface IOutlineSession : IOutlineSource, ILanguageService, IDisposable
{
    IApplier OpenOutline();
}

public interface IParseRequest
{
    IEditorDocument Options { get; }
    IHasPosition Scope { get; }
    DocumentPath Path { get; }
    void Prepare(PermissionSet permissions = PermissionSet.None);
    SearchOptions Settings { get; set; }
    SimpleIndentationSettings Indentation { get; }
    string GetText();
}

public interface INotifier
{
    event EventHandler Notified;
    IValueProvider Target { get; }
    void Publish(string message, IStackFrameView[] frames);
}

public interface IChangeListener : IObjectHolder
{
    void OnChange(ChangeNotification notification);
}

public interface IChainLink
{
    ExpressionSnapshotID Key { get; }
    IDebugNode Result { get; }
    IChainLink Next(IDebugNode node);
}

public interface IUniqueItem
{
    string UniqueID { get; }
}

public interface IPlanner : IMatchableNode
{
    LexToken CreatePlan();
}

public interface IPipelineStage : IPipelineStageBase, IStreamSource3
{
    void Process(int index, ByteSegment segment);
}

/// <summary>
/// The class constraint limits T to reference types.
/// </summary>
public interface IReflectableFactory<T> where T : class
{
    IEditableValue<T> CreateReflectableChunk(SettingsChunkSerializationContext context);
}

public interface IFrameInfo : INotifyPropertyChanged
{
    string Caption { get; }
    string Module { get; }
    string Path { get; }
    DateTime Timestamp { get; }
    DebuggerSourceLocation Location { get; }
    string Name { get; }
    ITracepointGroup AttachedTracepoint { get; }
    ITreeNodeProvider GetArguments();
}

public interface IEditorSource
{
    EditingParameters GetParameters();
    ILanguageService2 Editor { get; set; }
}

public interface IScalarValue : IValueFormatter
{
    ScalarValue GetScalarValue(out string error);
}

/// <summary>
/// RequestValueChange reports through an optional Action&lt;Exception&gt; callback that defaults to
/// null, so callers may omit it. RequestedFields can be set by callers. Detail loading and
/// definition lookup return IResultTask rather than values.
/// </summary>
public interface IDebugNode
{
    string Name { get; }
    string Type { get; }
    string FullName { get; }
    IValueFormatter Value { get; }
    FeatureFlags RequestedFields { get; set; }
    void Shutdown();
    void RequestValueChange(string newValue, Action<Exception> callback = null);
    IResultTask<T> BeginLoadingDetail<T>(IProvider<T> provider);
    IResultTask<DebuggerSourceLocation> BeginLocatingDefinition();
    IItemSelection Children { get; }
    event EventHandler<DebugStopEventArgs> Changed;
}

public interface ILabeledItem
{
    string Label { get; }
    string Description { get; }
}

public interface ISourceMapping : IViewSession, INotifyPropertyChanged
{
    string FileNameOnly { get; }
    string RawPath { get; }
    string ExpectedMappedPath { get; }
    SuggestedMatch[] SuggestedMatches { get; }
    LocationSummary DebugLocationSummary { get; }
    bool ShowFileList { get; }
    IRunningTask LoadingTask { get; }
    string FallbackText { get; }
    void Apply(ModeSetting setting);
    void SelectMatch(SuggestedMatch match);
}

public interface IHasFlag
{
    bool IsSet { get; }
}

public interface IRowSourceEx : IRowSource
{
    ScalarValue GetRowValue(int row);
}

public interface IOutlineNodeWithId : ISemanticOutlineNode
{
    DriverSpecificSymbolID SymbolID { get; }
}

public interface IService
{
    void Start();
    void Stop();
}

public interface IIconSummary
{
    Enum Icon { get; }
    string Summary { get; }
}

public interface ILocatedNode : IModelHolder
{
    SourceCoordinates GetCoordinates(int index);
}

internal interface IMarkerSink : IContentHost
{
    void AddMarker(SyncPlan plan);
    void RemoveMarker(IPlanBuilder builder, RemoteFileSet files);
    void ClearMarkers();
}

public interface IMemorySummary : IViewSession, INotifyPropertyChanged
{
    LocationSummary Summary { get; }
    string AddressText { get; }
    string ContainingMemoryRegion { get; }
    string CallerName { get; }
    bool ShowDisassemblyAutomatically { get; set; }
}

public interface IStreamFactory
{
    IStreamOpener CreateStream(ArchiveFormat.DecompressorKind kind);
}

public interface ISelectableItem : INotifyPropertyChanged
{
    string LanguageID { get; }
    DebuggerSourceLocation Location { get; }
    ObservableLineExecutionState SelectionState { get; }
    string Name { get; }
    void Select(CaretStyle style = CaretStyle.None);
    OutputFlags Style { get; set; }
    string SizeText { get; }
    string RangeText { get; }
    string AccumulatedSizeText { get; }
    ExpressionGroupCollection Node { get; }
    event EventHandler SelectionChanged;
    bool IsSameAs(ISelectableItem other);
    ISessionContext Clone();
}

public interface IProgressReporter
{
    /// <summary>
    /// progress defaults to null, so a report can carry text alone. Nothing here raises an event on
    /// abort, so a worker has to read AbortRequested itself to notice it.
    /// </summary>
    void ReportProgress(string text, double? progress = null);
    bool AbortRequested { get; }
}

public interface ICompressor
{
    ArchiveFormat.DecompressorKind Kind { get; }
    ICompressionWriter CreateWriter(Stream stream);
}

/// <summary>
/// MoveNext and Reset sit beside Skip and TryRead(count), which returns a bool. The scanner is
/// IDisposable, so its owner disposes it.
/// </summary>
public interface IScanner : IDisposable
{
    bool MoveNext();
    void Reset();
    void Skip();
    bool TryRead(int count);
    int Count { get; }
}

public interface ISelectionModel
{
    SourceCoordinates Caret { get; set; }
    void Extend(SourceCoordinates position, ContextFlags flags);
    SourceRange Selection { get; set; }
    event EventHandler<ChangedEventArgs> SelectionChanged;
    bool HasSelection();
    SourceRange GetSelection();
}

public interface IOutlineViewer : IOutlineCursor, ICoordinateConverter
{
    void SetExpanded(bool expanded);
}

public interface IOutlineBuilder2 : IOutlineSource, ILanguageService, IDisposable
{
    IEmbeddedHighlighter Build(LookupRequestWrapper request);
}

/// <summary>
/// T must be a reference type with a public parameterless constructor.
/// </summary>
public interface IObservableInstance<T> where T : class, new()
{
    T Current { get; }
    event TypedEventHandler<IObservableInstance<T>, ValueEventArgs<T>> Changed;
}

public interface IFormattedValue
{
    string Text { get; }
    uint Length { get; }
    char Separator { get; }
    Enum Kind { get; }
}

/// <summary>
/// Caret can only be read and Anchor can only be written through this interface.
/// </summary>
public interface ICaretHolder
{
    SourceCoordinates Caret { get; }
    HighlightRange Anchor { set; }
}
