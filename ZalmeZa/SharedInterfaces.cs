/*
 * Declares the contracts that parts of the program implement and call. None of them has a body, so
 * all behaviour lives in the implementers. Some connect only through their signatures: file
 * contexts, scope contexts and the marshal service; the build coordinator and its scopes; and link
 * sources and popup sinks. Read-only cancellation, optional parameters with defaults and nullable
 * values recur across them as shared conventions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

/// <summary>
/// Extends IValueProvider, so implementers also supply Status and IsValid. Changed is a plain
/// EventHandler, so handlers receive only the sender and a bare EventArgs.
/// </summary>
public interface IDocumentItem : IValueProvider
{
    bool IsLoaded { get; }
    event EventHandler Changed;
    CacheInvalidation Invalidation { get; }
}

public interface ITypedFormatter
{
    /// <summary>
    /// T : Enum admits any enum type and, because struct is not also required, System.Enum itself.
    /// flags defaults to ProcessFlags2.Enabled when omitted.
    /// </summary>
    void RegisterEnum<T>(string name, ProcessFlags2 flags = ProcessFlags2.Enabled) where T : Enum;
}

public interface IGuiDispatchJob : IDisposable
{
    /// <summary>
    /// Run takes an IRunnable, which is also an ICancellationFlag, so the job can read whether that
    /// work has been cancelled.
    /// </summary>
    bool NeedsGUIThreadCompletion { get; }
    void CompleteFromGUIThread();
    void Run(IRunnable runnable);
}

public interface IByteSource
{
    /// <summary>
    /// offset is a long while count is an int, so a read can start far into a large source but asks
    /// for at most int.MaxValue bytes at once.
    /// </summary>
    byte[] ReadBytes(long offset, int count);
}

public interface IResultHandler : IProjectContext
{
    void HandleReference(TutorialReference reference);
}

public interface ITempWorkspace : IDisposable
{
    string Path { get; }
    void Create();
    void Clear();
    System.IO.Stream OpenStream();
    string GetPath(bool create);
}

public interface ICommandParser
{
    /// <summary>
    /// Parse returns a ProfileKind and hands the parsed action back through the out parameter,
    /// which the implementer must assign before any normal return.
    /// </summary>
    ProfileKind Parse(string commandLine, out ZalmeZa.Commands.CommandLineAction action);
    CompilerDiagnostic LastDiagnostic { get; }
}

public interface IProcessLauncher
{
    /// <summary>
    /// PrepareStartInfo receives only the start info, so it can affect a process only when called
    /// before that process is started from it. Register then takes the Process object itself.
    /// </summary>
    void PrepareStartInfo(System.Diagnostics.ProcessStartInfo startInfo);
    bool Register(System.Diagnostics.Process process);
    bool IsAvailable { get; }
}

public interface IAttachable : ICommandSource, ILogContext
{
    void Attach(ISystematicHolder holder);
    void Detach(ISystematicHolder holder);
}

public interface IFilter : IDisposable
{
    bool Matches(IEntryCriteria criteria);
}

public interface IOffsetSource
{
    /// <summary>
    /// Nullable, so having no address (null) is distinct from address 0; IOffsetHolder declares the
    /// same property.
    /// </summary>
    ulong? Address { get; }
}

public interface ITaggable
{
    void SetTag(string tag);
    int GetTagCount();
    int GetTraceEventIndex();
}

public interface IKeyNamer
{
    /// <summary>
    /// The modifier keys arrive as three separate booleans next to the key code.
    /// </summary>
    string GetKeyName(Dravidor.ObjectSystem.Keyboard.PortableKeyCode key, bool control, bool alt, bool shift);
}

public interface ILineTokenizationListener
{
    void OnLineTokenized(SequenceHandlerBase handler);
}

public interface ITaskSource<T> : IViewModelItem, INotifyPropertyChanged
{
    IResultTask<T> TypedTask { get; }
}

public interface IValueProvider
{
    /// <summary>
    /// IsValid is asked per index, while Status is a single StatusMessage for the whole provider.
    /// </summary>
    StatusMessage Status { get; }
    bool IsValid(int index);
}

public interface IOwnerSource
{
    OwnerInfo Owner { get; }
    event EventHandler OwnerChanged;
}

/// <summary>
/// Anchors are disposable; IDocumentGroup and IDocumentGroupBase each expose their bounds as two of
/// them.
/// </summary>
public interface ITextAnchor : IDisposable
{
    SelectionMode Options { get; }
    IItemProvider Line { get; }
    ZalmeZa.Editor.Coordinates.SourceCoordinates Position { get; }
    TextPosition GetSelection();
    IAnchorAnnotation Annotation { get; }
    int ChangeCount { get; }
}

internal interface ITarget
{
    IExtendedHeader Header { get; }
    /// <summary>
    /// Segment and RelocatedAddress are set-only, so a caller can hand values to a target but
    /// cannot read them back through this interface.
    /// </summary>
    IRegisterSet Segment { set; }
    ulong? RelocatedAddress { set; }
}

public interface IListeningChannel
{
    bool IsListening { get; set; }
    event DataReceivedHandler DataReceived;
    event ValueChangedHandler2 Closed;
}

public interface IMatchableNode
{
    bool Matches(IMatchableNode other);
}

public interface IBatchProvider
{
    int BatchCount { get; }
    BatchItem[] GetBatch(int start, int count, IRequestContext context);
}

public interface ICommandRunner2
{
    /// <summary>
    /// flags defaults to LayoutFlags2.None when omitted.
    /// </summary>
    ICommandRunner StartSession(ZalmeZa.Commands.CommandLineAction action, LayoutFlags2 flags = LayoutFlags2.None);
    IFileSystem FileSystem { get; }
    ZalmeZa.Commands.RemoteHostSettings HostSettings { get; }
}

public interface IChainable : IStyledElement, IIndexedNode, IModelHolder
{
    int Index2 { get; }
    IChainable TryReplaceCharacter(int index, string replacement);
}

public interface IScaler : IRowSource
{
    ISampleSource GetDownsampler(double factor);
}

/// <summary>
/// Extends ICancellationFlag, so the runnable reports its own IsCancelled alongside HadPredecessor
/// and OnFinished.
/// </summary>
public interface IRunnable : ICancellationFlag
{
    bool HadPredecessor { get; }
    void OnFinished();
}

public interface IDocumentGroup : IAnnotationGroup
{
    ITextAnchor StartToken { get; }
    ITextAnchor EndToken { get; }
    IPresentable Style { get; }
}

public interface ICounted : ICaretSetter
{
    int Position { get; }
}

/// <summary>
/// IFactoryRunner.CreateEntry returns one of these and takes an ItemSet, the same type that
/// Transition takes.
/// </summary>
public interface IResponseBuilder
{
    void Transition(ItemSet items);
    void Close();
}

public interface ILengthed : IIndexedNode, IModelHolder
{
    int Length { get; }
}

public interface IPathRules : IDocumentCollection3
{
    void SetExcluded(ZalmeZa.Documents.DocumentPath path, bool excluded);
    bool IsExcluded(ZalmeZa.Documents.DocumentPath path);
}

public interface ILinkPopupSink
{
    void OnLinksChanged(ILinkSource source);
    void ShowPopup(ZalmeZa.Editor.Interfaces.IClickableCodeAnnotationLink link, SourceChangeEventArgs args);
}

public interface INameTransform
{
    string Transform(string name);
}

public interface IMatcher
{
    bool OnValueUpdated(ITextSource source, PlottableValueRecord record);
}

public interface IBuildScope : IDisposable
{
    IDisposable Resource { get; set; }
}

public interface IWorkspaceProvider
{
    ITempWorkspace CreateWorkspace();
}

/// <summary>
/// The first Parse returns a BigNumber. The second takes a start and length within text plus a
/// caller-supplied result array, and returns a uint. Both take the radix and a map from digit
/// characters to their values.
/// </summary>
internal interface IFormatter
{
    BigNumber Parse(string text, uint radix, IDictionary<char, uint> digits, bool strict);
    uint Parse(string text, int start, int length, uint radix, IDictionary<char, uint> digits, uint[] result);
}

public interface IDocumentTab : ISystematicHolder, IDisposable
{
    bool IsUnsaved { get; }
    string Title { get; }
    event EventHandlerWithArgs<IDocumentTab> IsUnsavedChanged;
    void Save();
    void OnFocusStateChanged(ReviewStatus status);
    object EmbeddedPresenter { get; }
}

/// <summary>
/// Only a getter is declared, so holders of this interface can read cancellation but cannot request
/// it. Outline building, IApplier.Apply and IRunnable all take or extend it.
/// </summary>
public interface ICancellationFlag
{
    bool IsCancelled { get; }
}

public interface ILayerSet : ILayer
{
    IPositionMapper[] Layers { get; }
}

public interface IEmbeddedHighlighter
{
    ITokenizer Tokenizer { get; }
    ZalmeZa.Parsing.SemanticOutline.IReconstructedSemanticOutline BuildOutline(SourceAnchor anchor, ICancellationFlag cancellation);
}

/// <summary>
/// Mirrors IFormatter. One ToString turns a BigNumber into a string using a digit array. The other
/// works on a uint array and takes resultLength by ref, so the implementer can change the caller's
/// variable.
/// </summary>
internal interface IEncoder
{
    string ToString(BigNumber value, uint radix, char[] digits);
    uint[] ToString(uint[] value, uint radix, uint length, ref uint resultLength);
}

public interface IFileStore3 : IRepositoryService
{
    void Copy(string source, string target);
    void Move(string source, string target);
    bool Exists(string path);
    string[] GetFiles(string directory);
    string ReadAllText(string path);
    void Delete(string path);
    void WriteAllText(string path, string text);
}

public interface ISession4 : ISessionBase, ISystematicHolder, IDisposable, IEditorSource
{
    ISelectionModel Editor2 { get; }
    IDebugSession Document { get; }
}

/// <summary>
/// T : Attribute restricts the lookup to attribute types.
/// </summary>
public interface IAttributeLookup
{
    T TryGetAttribute<T>() where T : Attribute;
}

public interface IBuildCoordinator
{
    void StoreLogLine(OutputLineData line);
    /// <summary>
    /// CreatePendingMessage needs an IBuildScope, so a caller first gets one from CreateBuildScope;
    /// that scope is disposable and exposes a settable Resource.
    /// </summary>
    IBuildScope CreateBuildScope(CompilerDiagnostic diagnostic);
    IPendingMessage CreatePendingMessage(IBuildScope scope);
    void OnBuildCompleted(ZalmeZa.Building.VirtualProjectBuildType buildType, bool succeeded);
}

public interface IProjectInfo
{
    string Name { get; }
    IEditorView2 View { get; }
    bool IsLoaded { get; }
    ZalmeZa.Building.ObservableBuildStatus BuildStatus { get; }
    void Reload(bool force);
}

public interface IRestorable : IUndoGroupRequestor
{
    bool IsRestoringSavedState { get; }
}

/// <summary>
/// Also lists the non-generic IEnumerable, which IEnumerable&lt;PageCache.SourceLine&gt; already
/// implies, so implementers supply both GetEnumerator methods either way.
/// </summary>
internal interface IEventSource : IResultList, IEnumerable<PageCache.SourceLine>, System.Collections.IEnumerable
{
    event EventHandler<ItemsChangedEventArgs> LineInserted;
    event EventHandler<TextChangeEventArgs> LineRemoved;
}

public interface IMarshalService
{
    /// <summary>
    /// GetBufferOptions yields the BufferOptions type that IFileContext.Acquire accepts, and
    /// Release takes the IScopeContext kind that Acquire returns, each with a CacheEntryChange
    /// kind.
    /// </summary>
    BufferOptions GetBufferOptions(IFileContext context, CacheEntryChange kind);
    void Release(IScopeContext scope, CacheEntryChange kind);
}

public interface IFileStamp
{
    ZalmeZa.Documents.DocumentPath Path { get; }
    DateTime Timestamp { get; }
}

public interface IBackgroundRunner
{
    IReportSummary RunFromBackgroundThread(IPersistableNode node);
}

public interface IReportSink
{
    void Report(SourceSnapshot snapshot, ISemanticPatcher patcher, ActionStore actions);
}

internal interface IBufferWriter2
{
    void Write(byte[] data, int length);
}

public interface ITraceReader
{
    IAnnotationSummary GetSnapshot(int index);
    ZalmeZa.Debugging.Tracing.Annotations.RecordedEventAnnotationCollection.EvaluatedMemoryRangeRecord GetMemoryRange(int index);
    bool HasAnnotations(int index);
}

public interface IConnection : IDisposable
{
    void Send(string text);
    bool TryReconnect();
    bool IsConnected { get; }
    bool IsBusy { get; }
}

public interface IIndexer : IBindingResolver
{
    int GetOrAddString(string text);
    int GetOrAddFile(IDebugNode node, int index);
}

public interface IBlockWriter2
{
    /// <summary>
    /// offset and count are passed along with the array, so a slice can be fed without copying it
    /// into a new array.
    /// </summary>
    void Feed(int address, byte[] data, int offset, int count);
    void Reset();
}

public interface IStatusFlags : IDebugNode
{
    bool IsValid { get; }
    bool IsExpanded { get; }
    bool HasChildren { get; }
    bool IsReadOnly { get; }
    Direction Direction { get; }
    void SetExpanded(bool expanded);
    /// <summary>
    /// Refresh and TryRefresh both return bool. CanRefresh and CanPause are separate read-only
    /// checks that callers can consult before Refresh or SetPaused.
    /// </summary>
    bool Refresh();
    bool IsLive { get; }
    bool IsFresh { get; }
    bool CanRefresh { get; }
    bool CanPause { get; }
    void SetPaused(bool paused);
    bool TryRefresh();
}

public interface IEntryProvider
{
    IEnumerable<IConnectionPair> GetGroups();
}

public interface ISessionBase : ISystematicHolder, IDisposable, IEditorSource
{
    event EventHandler<OptionsEventArgs> ViewChanged;
    /// <summary>
    /// Caret and SelectionRange are settable. ToScreenPoint's mode defaults to ExpandMode.None,
    /// which equals ExpandMode.Default.
    /// </summary>
    TextPosition Caret { get; set; }
    TextRange SelectionRange { get; set; }
    IOutlineCursor Presenter { get; }
    int LineOffset { get; }
    IEnumValueHandler<Capability> UndoHistory { get; }
    void ApplyViewUpdate(EditorLayoutPassSummary summary);
    LexToken ToScreenPoint(ZalmeZa.Editor.Coordinates.SourceCoordinates coordinates, ExpandMode mode = ExpandMode.None);
    Margins GetStyle();
    void OnLayoutChanged(Severity severity, int line);
}

public interface IDocumentEvents
{
    IDocumentState State { get; }
    event MeldeTia.Tools.TypedEventHandler<IDocumentEvents, DocumentEventArgs> DocumentChanged;
}

internal interface IDocumentReader : ILockable
{
    IHasFlag Attributes { get; }
    IEnumerable<IIndexedNode> GetItems();
}

public interface IVersioned
{
    TaskDispatcher Dispatcher { get; }
    Version Version { get; }
}

public interface ITextField
{
    string Text { get; }
    void SetReadOnly(bool readOnly);
}

public interface IMessageSink2
{
    void Post(string message);
}

public interface IDocumentGroupBase : IAnnotationGroup
{
    ITextAnchor Start { get; }
    ITextAnchor End { get; }
}

public interface IFileIndex : IDisposable
{
    IDocumentCollection2 GetDocuments();
    ZalmeZa.Documents.DocumentPath[] FindFiles(SymbolPath path);
    /// <summary>
    /// Each search takes a maxCount that defaults to int.MaxValue, so omitting it places no
    /// practical cap on the results.
    /// </summary>
    IDocumentGroupItem[] FindItems(string name, int maxCount = int.MaxValue);
    IFilterHolder[] FindRelated(IFilterHolder item, int maxCount = int.MaxValue);
    IFilterHolder[] FindByName(string name, int maxCount = int.MaxValue);
    ValidationSummary[] Validate();
}

public interface IRecordInfo
{
    string InsertionText { get; }
    string DisplayText { get; }
    EnumValue Kind { get; }
    MatchFlags Flags { get; }
    IInfoPanel CreateDescription(ParserHost host);
    int Rank { get; }
    uint CategoryMask { get; }
}

public interface ISemanticOutlineProvider : ZalmeZa.Parsing.SemanticOutline.ISemanticOutlineParser
{
    ByteSegment Buffer { get; }
    ILabelFormatter LabelFormatter { get; }
}

public interface IApplier : IDisposable
{
    void Apply(SymbolRequest[] requests, ICancellationFlag cancellation);
}

/// <summary>
/// The struct, Enum constraint limits T to concrete enum types and excludes System.Enum itself.
/// </summary>
public interface IHighlightSource<T> where T : struct, Enum
{
    int Generation { get; }
    IEnumerable<EnumRange<T>> GetHighlightBlocks();
}

public interface IToggleState
{
    bool IsEnabled { get; set; }
    void Reset();
    void Apply(IMemoryHeader header, IErrorListener errors);
}

public interface IRemoteHostFactory
{
    IScopedResource Connect(ZalmeZa.Commands.RemoteHostSettings settings);
}

public interface IIndexSource
{
    int DisplayWidth { get; }
    INode2 GetPosition(ScrollTarget target);
    /// <summary>
    /// GetRowCount returns a double rather than an int, so a count can be fractional.
    /// </summary>
    double GetRowCount(GridCell cell);
    event EventHandler<StateChangedEventArgs> DataChanged;
}

public interface IRangeDescriber : ITextEditor, ITextExtractor, IOutlineNode, IOffsetConverter, ILineLocator, IScopeFactory2, ISourceDocument
{
    string GetLineText(int line);
    ZalmeZa.Editor.Coordinates.SourceRange Range { get; set; }
}

public interface IPathResolver
{
    ZalmeZa.Documents.DocumentPath ToDocumentPath(string path);
}

public interface IStringTableWriter
{
    int GetIdentifier(string name);
}

public interface IStringTableReader
{
    string ReadString(int index);
}

public interface IHasFrame
{
    ToggleState4 Kind { get; }
}

public interface IConnectionPair
{
    IIndexedNode Source { get; }
    /// <summary>
    /// Target is settable while Source and Flags are read-only, so a pair can be redirected but not
    /// re-sourced through this interface.
    /// </summary>
    IIndexedNode Target { get; set; }
    IHasFlag Flags { get; }
}

public interface IDebugTarget
{
    ZalmeZa.Debugging.PortableBreakpointRequest Request { get; }
    BreakpointState State { get; }
    INamedReference[] References { get; }
    int HitCount { get; set; }
}

public interface IRange
{
    IViewBinding Start { get; }
    IViewBinding End { get; }
}

public interface IModeSource : INotifyPropertyChanged
{
    ZalmeZa.Parsing.SemanticOutline.ReferencedNodeQuotingMode GetQuotingMode();
}

public interface IMatchResult
{
    bool Success { get; }
    MeldeTia.BasicRegexGroup[] Groups { get; }
}

public interface IHasPosition
{
    IParseRequest Request { get; }
}

public interface IQualifiedName
{
    string Namespace { get; }
    string Name { get; }
    string FullName { get; }
}

public interface IFileEntry2
{
    ZalmeZa.Documents.DocumentPath Path { get; }
    string[] Lines { get; }
    SearchScope State { get; }
}

public interface IOutlineNode : ITextExtractor, IOffsetConverter, ILineLocator
{
    int LineCount { get; }
    int GetLineStart(int line);
    int GetVisibleLengthOfLine(int line);
    ScanState GetScanState(ZalmeZa.Editor.Coordinates.SourceCoordinates coordinates);
}

public interface INullableCounter : IRecordInfo
{
    /// <summary>
    /// Value and both bounds are nullable, so a missing value or bound is null rather than 0.
    /// </summary>
    int? Value { get; }
    int? GetMinimum();
    int? GetMaximum();
}

public interface IPageReader2 : IDisposable
{
    bool IsComplete { get; }
    ISessionContext[] ReadPage(int index);
}

public interface IStateSink
{
    void InvalidateState(RenderFlags flags);
}

internal interface IEqualityComparer2
{
    /// <summary>
    /// Both arguments are ref, so callers must pass variables, not properties or other expressions.
    /// </summary>
    bool AreEqual(ref TypeReference first, ref TypeReference second);
}

public interface IHighlightInfo
{
    ZalmeZa.Editor.Interfaces.AdvancedTextHighlightKind Kind { get; }
}

public interface ILinkSource
{
    ZalmeZa.Editor.Interfaces.IClickableCodeAnnotationLink[] Links { get; }
    /// <summary>
    /// PopupSink is settable, and ILinkPopupSink.OnLinksChanged takes an ILinkSource, so a source
    /// and its sink can refer to each other.
    /// </summary>
    ILinkPopupSink PopupSink { get; set; }
}

public interface IStateProbe
{
    bool IsActive { get; }
    void Populate(FastCompletionFilter filter, ICompletionHost host);
}

public interface IAssetSource
{
    IObservableCollection[] Collections { get; }
    event EventHandler CollectionsChanged;
}

public interface ISettingsChunkProvider
{
    /// <summary>
    /// T must be a reference type with a public parameterless constructor.
    /// </summary>
    IEditableValue<T> ProvideChunk<T>() where T : class, new();
}

public interface IItemSource
{
    IStateModel Current { get; }
    IStateModel[] All { get; }
    event EventHandler<PairedArrayEventArgs<IStateModel>> ItemsChanged;
}

public interface IItemHolder : ICommandExecutor
{
    IModelNode Model { get; }
}

public interface IAdvancer : IDiffer
{
    void SetRangeEnd(int end);
}

public interface IFactoryRunner
{
    /// <summary>
    /// state is optional and defaults to null.
    /// </summary>
    IResponseBuilder CreateEntry(IStorageProvider provider, ItemSet items, ShareFlags flags, object state = null);
}

public interface IEvaluationRegistry : ITracepointGroup, INotifyPropertyChanged
{
    ZalmeZa.FileFormats.TraceFiles.IStoredPhysicalTracepoint CreatePhysicalTracepoint(SourceLocation3 location, IQueueWriter writer, IStyleApplier styleApplier, Postprocessor[] postprocessors);
    void BindLiveTracepoint(ZalmeZa.FileFormats.TraceFiles.ILiveTracepoint tracepoint);
}

public interface IPageSettings
{
    MeldeTia.Text.ObservableSettingsPageAttribute PageAttribute { get; }
}

public interface ILabelSource
{
    string Label { get; }
}

public interface IPairHandler2<TFirst, TSecond>
{
    void HandleFirst(TFirst value);
    void HandleSecond(TSecond value);
}

public interface IItemAttacher : IMessageSink, IDisposable
{
    void Apply(SemanticOutlinePresenter presenter);
    IFrameInfo GetTracepoint(int index);
}

public interface IEditable : INotifyPropertyChanged
{
    bool IsEditing { get; set; }
}

public interface IPackageInfo
{
    string Algorithm { get; }
    string ContainerName { get; }
    byte[] GetPublicBlob();
    void Export(System.IO.FileStream stream);
    /// <summary>
    /// Export and Import take a FileStream rather than a Stream, so a MemoryStream or network
    /// stream cannot be passed in.
    /// </summary>
    void Import(System.IO.FileStream stream);
    void ResetKey();
    ISigner[] Signers { get; }
}

public interface IKeyMatcher
{
    bool IsMatch(ExtendedPath path, string key);
    bool IsExcluded(ExtendedPath path, string key);
    INamedTarget FindTarget(string name);
    IEditorCommands Commands { get; }
}

/// <summary>
/// Declared in the global namespace, so code there binds the name to this interface ahead of
/// System.ICloneable from using System. Clone returns this interface, not object.
/// </summary>
public interface ICloneable : ILineMatcher, IDisposable
{
    ICloneable Clone();
}

public interface IIdProvider : IIconSummary
{
    TraceEventData? TryGetEvent();
}

/// <summary>
/// Like ISession4, extends ISessionBase, which already includes ISystematicHolder, IDisposable and
/// IEditorSource.
/// </summary>
public interface IStoreSession : ISessionBase, ISystematicHolder, IDisposable, IEditorSource
{
    IAsyncTaskSource Host { get; }
    StatusMessage ActiveTaskStatus { get; }
    void CopyToClipboard(IClipboard item);
}

public interface IQueryHost
{
    IEditorDocument Document { get; }
    bool IsReadOnly { get; }
    /// <summary>
    /// RangeChanged is an Action&lt;RangeMapping&gt;, so handlers get the mapping but no sender.
    /// </summary>
    event Action<RangeMapping> RangeChanged;
    /// <summary>
    /// True once the editor has reported its first state, so a buffer cached from it matches it.
    /// </summary>
    bool InitialNotificationsSent { get; }
    int LineCount { get; }
    int GetLineLength(int line);
    string GetText(ZalmeZa.Editor.Coordinates.SourceRange range);
    void ApplyEdit(TextEdit edit);
}

public interface IEventBus
{
    void Publish(string message);
    event DataReceivedHandler2 DataReceived;
    event EventHandler Closed;
    IBusState State { get; }
}

public interface ILockedGroup : IDocumentGroupBase, IAnnotationGroup
{
    bool IsLocked { get; }
    void SetLocked(bool locked, LockContext context);
    IIndexedNode Owner { get; }
}

public interface IRecorder : IDisposable
{
    void Activate();
    void Update(ZalmeZa.Editor.Coordinates.SourceCoordinates coordinates, ContextFlags flags);
}

public interface IChunkReader
{
    MemoryChunk[] ReadChunks(long offset, ulong size, bool cached);
}

public interface IReserver : IStreamSource3
{
    ByteSegment Reserve(int size, IByteSource source);
}

public interface ITraceProcessor
{
    string LoaderID { get; }
    int OutputSize { get; }
    byte[] PostprocessTraceData(ByteSegment[] segments, int count);
}

public interface IClosableTab : IDocumentTab, ISystematicHolder, IDisposable
{
    /// <summary>
    /// CloseRequested is a parameterless Action, so handlers receive nothing about the tab that
    /// raised it; IClosableTab also brings in every member of IDocumentTab.
    /// </summary>
    event Action CloseRequested;
    bool TryClose();
    string ToolTip { get; }
}

public interface IClockSource : INotifyPropertyChanged
{
    string FormatTime(GridLabelFormattingRequest request);
    bool IsTimeBased { get; }
    IDelayPolicy GrapherInfo { get; }
}

public interface IApplyHandle : IDocumentSession, IDisposable
{
    bool IsReadOnly { get; }
    bool Matches(IDebugNode node, IValueFormatter formatter);
    void Refresh();
}

/// <summary>
/// Extends IFilterHolder with Paths; IFileIndex.FindItems returns arrays of these.
/// </summary>
public interface IDocumentGroupItem : IFilterHolder
{
    ZalmeZa.Documents.DocumentPath[] Paths { get; }
}

public interface IFileContext
{
    string Name { get; }
    string SourcePath { get; }
    object Tag { get; }
    /// <summary>
    /// options defaults to BufferOptions.None. The returned IScopeContext is disposable, and its
    /// Entry leads back to an IFileContext.
    /// </summary>
    IScopeContext Acquire(BufferOptions options = BufferOptions.None);
    ShareFlags Flags { get; }
    DateTime GetTimestamp();
}

public interface IChangeSource : IDebugPanel
{
    event MeldeTia.Tools.TypedEventHandler<IChangeSource, DebugEventArgs> Changed;
}

public interface IOpenRecord : INamed3
{
    bool IsOpen { get; }
    StatusMessage Status { get; }
    event EventHandler StatusChanged;
    void Close();
    RecordEntry[] Entries { get; }
    ErrorPath[] Errors { get; }
}

public interface ISelectable2<T> : ITreeNode3
{
    T SelectedNode { get; set; }
}

public interface IAgentUploader
{
    void UploadAndBuild(Action<string> log);
    string HostName { get; }
}

public interface IProcessOutputListener
{
    void LineReceived(ISessionScope scope, OutputStreamKind kind, string line);
    /// <summary>
    /// exitCode is nullable, so null is distinct from an exit code of 0.
    /// </summary>
    void OnExited(ISessionScope scope, int? exitCode);
}

public interface IEvaluator
{
    /// <summary>
    /// flags is a PermissionFlags bit set, so permissions such as AllowSideEffects and AllowCalls
    /// can be combined for one evaluation.
    /// </summary>
    IDebugNode Evaluate(ZalmeZa.Debugging.WatchExpressionRequest request, PermissionFlags flags);
    IResultTask<IDebugNode[]> GetLocals(WatchBatch batch);
    TraceCodec.ExpressionSnapshot[] GetVariables();
}

public interface IGrapherFactory
{
    ISession CreateSession(ZalmeZa.Debugging.WatchExpressionRequest request, string expression, System.Xml.XmlNode settings, GraphStyle[] styles);
    ISession CreateChildSession(IDebugNode node, string expression);
}

public interface IImportAware
{
    void OnImportCompleted();
}

public interface ITreeSource : IDisposable
{
    FileRecord[] GetFiles();
    IOutputSource GetOutput();
}

/// <summary>
/// Bundles an entry with symbol, DWARF and timestamp data under one disposable handle, which
/// IMarshalService.Release also accepts.
/// </summary>
public interface IScopeContext : IDisposable
{
    IFileContext Entry { get; }
    ElfSymbolTable Cache { get; }
    DwarfElfFile Compiled { get; }
    DateTime Timestamp { get; }
}

public interface IOffsetHolder
{
    ulong? Address { get; }
}

public interface IPathTagged
{
    ZalmeZa.Documents.DocumentPath Path { get; }
    string Tag { get; }
    string[] GetTags();
    PathApi.PathKind Kind { get; }
}

public interface ITagSource
{
    event EventHandler SearchCompleted;
    /// <summary>
    /// TryGetMatches returns the matches for a line through an out array, which must be assigned
    /// before the method returns normally.
    /// </summary>
    bool TryGetMatches(int line, out SearchResults.Match[] matches);
    /// <summary>
    /// forward defaults to true when omitted.
    /// </summary>
    bool FindMatch(string text, bool matchCase, bool forward = true);
    ITaggerSource<ZalmeZa.Editor.Interfaces.ScrollBarTagType> Tagger { get; }
}
