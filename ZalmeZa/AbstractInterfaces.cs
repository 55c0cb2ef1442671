/*
 * Declares the contracts used across the program for settings, logging, messages, debugging,
 * tracing, storage, trees and remote queries, along with several delegates. No members have
 * bodies, so each interface fixes only member shapes: nullable results, ref and out parameters,
 * default arguments and generic constraints. Some interfaces list base interfaces that an earlier
 * base already brings in, which adds no members. Two internal interfaces and one nested in the
 * static class Wrappers narrow where the contracts can be named.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

public interface IDebuggerLocated : IOffsetHolder
{
    ZalmeZa.Debugging.DebuggerSourceLocation DebuggerLocation { get; }
}

public interface IEntityVisitor
{
    void Visit(IPersistableNode node);
}

public interface IModelHolder
{
    ModelData Model { get; set; }
}

public interface IErrorReport : IViewSession, INotifyPropertyChanged
{
    string ErrorTitle { get; }
    string ErrorDetails { get; }
}

public interface IToolCallHolder<T>
{
    ZalmeZa.Tools.CallableTools.ToolCallBase CallObject { get; }
}

public interface IEntityFactory : IDocumentEvents
{
    /// <summary>
    /// The constraints class and new() let an implementation create T with new T(); the
    /// ExposedMethod attribute is metadata read through reflection by whatever code looks for it.
    /// </summary>
    [ExposedMethod]
    IObservableInstance<T> CreateEntity<T>() where T : class, new();
}

public interface ISourceIndex
{
    string IndexName { get; }
    /// <summary>
    /// The lookups here return TextEdit arrays, so a name, id or path can match several entries,
    /// and an empty array is a valid answer.
    /// </summary>
    TextEdit[] FindByName(string name);
    TextEdit[] GetAll();
    AddExpressionsResult Lookup(SourceLink[] links);
    TextEdit[] FindById(int[] ids);
    TextEdit[] FindByPath(string path);
    /// <summary>
    /// Returns a HashSet, so the keys carry no duplicates and membership tests are cheap.
    /// </summary>
    HashSet<string> GetKeys();
    /// <summary>
    /// Try pattern: the bool reports whether the key was found and index is valid only when it
    /// returns true.
    /// </summary>
    bool TryGetIndex(string key, out int index);
}

public interface IRangedSetting : IIndexedNode, IModelHolder
{
    /// <summary>
    /// A nullable int, so an implementation can report that no limit is set with null rather than a
    /// chosen number.
    /// </summary>
    int? Limit { get; }
}

public interface IToggleable
{
    bool IsEnabled { get; set; }
    event EventHandler Toggled;
}

public interface ISettingValue : ISettingBase, MeldeTia.Settings.IBoundSettingNode
{
    Type EnumType { get; }
    object Value { get; set; }
}

public interface IRefreshable : IRefreshTarget
{
    void Refresh();
}

/// <summary>
/// Extends ISubscribable, which itself extends ICancellationFlag, so naming ICancellationFlag again
/// adds no members.
/// </summary>
public interface IPersistableNode : ISubscribable, ICancellationFlag
{
    TaskDispatcher Owner { get; }
    void Attach(StatusMessage message);
}

public interface IByteReader : IDisposable
{
    /// <summary>
    /// Shaped like Stream.Read: data is written into buffer starting at offset, count caps how much
    /// is written, and the int result is the count the implementation reports.
    /// </summary>
    int Read(byte[] buffer, int offset, int count);
}

public interface IPairHandler
{
    void Handle(ConversionMode mode, SourceChangeEventArgs args);
}

public interface IMessageSource
{
    IMessageRecord[] AllMessages { get; }
    event MeldeTia.Tools.TypedEventHandler<IMessageSource, OutlineEventArgs> MessagesChanged;
    ProjectScopeSet ProjectFilters { get; }
}

public interface IEnumerableSetting : MeldeTia.Settings.IBoundSettingNode
{
    IEnumerable<MeldeTia.Settings.IBoundSettingNode> EnumerateItems();
}

public interface ITextSetting : ILocatedItem
{
    void SetText(string text);
    void SetFlag(bool flag);
}

public interface ISubscriptionSource
{
    IDisposable Subscribe(SubscriptionRequest request);
}

public interface ILogger
{
    bool IsEnabled { get; }
    /// <summary>
    /// The T : Enum constraint limits value to enum types; mode defaults to AssertMode.Default, so
    /// callers can omit it.
    /// </summary>
    void LogEvent<T>(ILogContext context, T value, string message, AssertMode mode = AssertMode.Default) where T : Enum;
    /// <summary>
    /// flags defaults to LineFlags.None, so a plain error log needs only context, message and
    /// exception.
    /// </summary>
    void LogError(ILogContext context, string message, Exception exception, LineFlags flags = LineFlags.None);
    /// <summary>
    /// value defaults to default(T), which for an enum is the member whose value is zero, or just
    /// zero if there is none.
    /// </summary>
    IEnumValueHandler<T> CreateLogScope<T>(ILogContext context, T value = default) where T : Enum;
    ILogger2 CreateLogger<T>(ILogContext context, T value) where T : Enum;
    void LogException(Exception exception);
}

public interface IItemsHolder
{
    IEnumerable<BuildMessage2> Items { get; }
}

public interface IMessageSink
{
    void Post(string message);
}

public interface IValueHolder<T>
{
    T Value { get; }
}

public interface IObjectHolder
{
    object Item { get; set; }
}

public interface IHashProvider
{
    string Algorithm { get; }
    IPresentable ComputeHash(byte[] data);
}

/// <summary>
/// internal limits this interface to its own assembly, so outside code cannot implement or
/// reference it.
/// </summary>
internal interface IResultProvider
{
    IPositionMapper GetResult();
}

public interface IProjectNode : IStackFrameView
{
    IIconInfo Project { get; }
}

public interface INameInfo
{
    string DisplayName { get; }
    string FullName { get; }
}

public interface IReaderState
{
    int Position { get; }
    void Read(ref string text, ref ViewOptions2 options);
}

public interface IWritable : IDisposable
{
    /// <summary>
    /// Set-only: callers switch the mode but cannot query it through this interface.
    /// </summary>
    bool IsWriteMode { set; }
}

/// <summary>
/// The static class only scopes the nested interface, which outside code names as
/// Wrappers.IPermissionSet.
/// </summary>
public static class Wrappers
{
    public interface IPermissionSet : IDocumentInfo
    {
        bool CanRead { get; }
        bool CanWrite { get; }
    }
}

public interface IBreakpoint
{
    bool IsEnabled { get; set; }
    void Update(INamedReference owner, bool notify);
    /// <summary>
    /// Condition, Location and IsEnabled are settable, while state, hit status and owner are
    /// read-only, so callers change only configuration directly.
    /// </summary>
    ZalmeZa.Debugging.BasicBreakpointConfiguration.BreakpointCondition Condition { get; set; }
    IStateSink Location { get; set; }
    ZalmeZa.Debugging.ObservableBreakpointState State { get; }
    ZalmeZa.Debugging.DebuggerSourceLocation SourceLocation { get; }
    ZalmeZa.Debugging.BasicBreakpointConfiguration.RecordingJob RecordingJob { get; }
    string Label { get; }
    bool IsHit { get; }
    INamedReference Owner { get; }
    BreakpointBinding[] Actions { get; }
    string Group { get; }
    void Reset();
}

public interface IFilterHolder
{
    SymbolPath Filter { get; }
    bool IsActive { get; }
}

public interface ITracepointSink : IStreamSession, IDisposable
{
    /// <summary>
    /// viewModel defaults to null, so a tracepoint can be added without one.
    /// </summary>
    IEvaluationRegistry AddTracepoint(ZalmeZa.FileFormats.TraceFiles.PersistentTracepointLocation location, string expression, ZalmeZa.FileFormats.TraceFiles.TracepointTypeIcon icon, IBindableViewModel viewModel = null);
}

public interface IDocumentSession : IDisposable
{
    IRowSource Document { get; }
    StatusMessage Context { get; }
    event EventHandler<GrapherChangedEventArgs> StateChanged;
    void Apply(GrapherSettings settings);
    IDelayPolicy Status2 { get; }
}

internal interface IProbingSource
{
    MeldeTia.Components.ComponentRegistrySnapshot.ProbingRule Rule { get; }
}

public interface IFilterPredicate
{
    bool Matches(IPrompt prompt);
}

public interface IToggleSetting : IOptionNode
{
    bool Enabled { get; set; }
}

public interface ISequenceProvider
{
    IEnumerable<RangeTuple> GetSequence(SymbolTable.UnitHeader header, long offset);
}

public interface ITreeNode3
{
    IEnumerable<IFlatTreeNode> LinearNodeCollection { get; }
    IFlatTreeNode GetParent();
    void SetChildren(object[] children);
}

public interface IModelNode
{
    int Index { get; set; }
    bool IsRoot { get; }
    bool IsLeaf { get; }
    string Name { get; }
    IEntryCriteria Kind { get; }
    string Key { get; }
    IEnumerable<IModelNode> Children { get; }
    void Collapse();
    event Action Changed;
}

internal interface IPlanBuilder : IDisposable
{
    /// <summary>
    /// Takes the actions as a lazy IEnumerable, so an implementation may enumerate it only once or
    /// not at all.
    /// </summary>
    IPageReader BuildPlan(IEnumerable<SyncPlan.SyncAction> actions);
    RemoteFileSet Finish();
    /// <summary>
    /// statistics is passed by ref, so the method can update or replace the caller's variable, and
    /// the two lists can be filled in place.
    /// </summary>
    void Populate(List<SyncPlan.SyncAction> actions, List<ExtendedPath> paths, ref SyncStatistics statistics, IEditorCommands commands);
}

public interface IQueryableSource
{
    /// <summary>
    /// A null Count lets an implementation say the size is not known.
    /// </summary>
    int? Count { get; }
    /// <summary>
    /// refresh defaults to false, so a plain Query(request) asks without the refresh option.
    /// </summary>
    IResultTask<IOffsetHolder> Query(MemoryLocationRequest request, bool refresh = false);
}

public interface ISubscribable : ICancellationFlag
{
    /// <summary>
    /// invokeNow defaults to false; disposing the returned IDisposable is the way to drop the
    /// subscription.
    /// </summary>
    IDisposable Subscribe(Action handler, bool invokeNow = false);
}

public interface IConnector
{
    IEmbeddedHighlighter Connect(string address, LookupRequestWrapper request);
}

public interface IContentHost
{
    IIndexLookup Content { get; }
    void Show(RemoteOperation operation);
    void Hide(SyncProgress progress);
    void Update(SyncError error);
}

/// <summary>
/// T must be a reference type implementing IFlatTreeNode, matching the constraint on
/// IObservableList and IFilterableTree.
/// </summary>
public interface IChildCollection<T> where T : class, IFlatTreeNode
{
    object Parent { get; }
    object Owner { get; }
    void Clear();
    void Add(IFlushable<T> item);
}

public interface IRequestHandler
{
    ZalmeZa.ELFParser.TypeDescriptor Handle(TypeReference reference);
}

public interface IEnableable
{
    bool IsEnabled { get; }
}

public interface IRequestParser
{
    /// <summary>
    /// cursor is passed by ref, so changes the parser makes to it, such as moving its position, are
    /// visible to the caller after the call.
    /// </summary>
    IQueueWriter Parse(ref BinaryCursor cursor, ProviderAdapters.EncodedTextReader reader);
    IStyleApplier ParseAhead(ref BinaryCursor cursor, ProviderAdapters.EncodedTextReader reader);
}

public interface IRangeHolder
{
    IHeaderInfo[] Ranges { get; }
    int Position { get; set; }
    string Label { get; }
    event EventHandler PositionChanged;
}

/// <summary>
/// T2 must be IDisposable, so the created scope and the resources the factory makes can both be
/// released by disposal.
/// </summary>
public interface IScopeFactory<T1, T2> where T2 : IDisposable
{
    IDisposable CreateScope(IResourceFactory<T1, T2> factory);
}

public interface ICommandHandler : ILogger2
{
    void Execute(ZalmeZa.Commands.CommandLineAction action);
}

public interface IPartitionSource
{
    IEntityVisitor CreatePartition(MultipleSymbolLookupContext context, NodeBatch[] batches);
}

public interface INameSource
{
    string FirstName { get; }
    string LastName { get; }
}

public interface ITaskHolder : INotifyPropertyChanged
{
    MeldeTia.Tasks.IRunningTask Task { get; }
}

public interface IPathPair
{
    string SourcePath { get; }
    string TargetPath { get; }
}

public interface IAction
{
    void Execute(IValidator validator);
}

/// <summary>
/// ICollection&lt;T&gt;, IEnumerable&lt;T&gt; and the non-generic IEnumerable already come with
/// IList&lt;T&gt;, so listing them adds no members.
/// </summary>
public interface IObservableList<T> : IList<T>, ICollection<T>, IEnumerable<T>, System.Collections.IEnumerable where T : class, IFlatTreeNode
{
    /// <summary>
    /// The TItem : T parameter lets callers insert a sequence typed as any subtype of T without
    /// converting it first.
    /// </summary>
    void InsertRange<TItem>(int index, IEnumerable<TItem> items) where TItem : T;
    void AddRange<TItem>(IEnumerable<TItem> items) where TItem : T;
    event MeldeTia.Tools.TypedEventHandler<IObservableList<T>, TreeChangedEventArgs> ListChanged;
    void Sort(Comparison<T> comparison);
}

public interface IInitializable
{
    void Initialize();
}

public interface IFileStore
{
    void SetModified(string path, DateTime time);
    Stream OpenRead(string path, int bufferSize);
    /// <summary>
    /// Takes a path and a long offset and length, so ranges beyond 2 GB can be described.
    /// </summary>
    void Truncate(string path, long offset, long length);
    void SetCreated(string path, DateTime time);
}

public interface IMessageRecord
{
    BuildMessage2 Record { get; }
    string TargetName { get; }
    string TranslationUnitHint { get; }
    IProjectScope ProjectScope { get; }
    IAttachableMessage AttachableMessage { get; }
}

public interface IFileEntry : IPathItem, IUniqueItem
{
    string FullPath { get; }
}

public interface IPersistableEntry : IPersistableNode, ISubscribable, ICancellationFlag
{
    TaskProgressModel Kind { get; }
}

public interface IParser
{
    /// <summary>
    /// Mixes ref and out: message and slot can be read and replaced, while span and length must be
    /// set by the implementation before it returns.
    /// </summary>
    StyleFlags Parse(string text, ref BuildMessageBase message, IPathResolver resolver, ref BuildMessageSlot slot, out MessageSpan span, out int length);
    BuildMessage2 Create(bool complete);
}

public interface ITraceSink
{
    /// <summary>
    /// getEvent supplies events by int index on demand instead of as a ready collection, and the
    /// result is written to the given stream.
    /// </summary>
    void WriteTrace(IStreamSession session, Func<int, ZalmeZa.FileFormats.TraceFiles.ITraceEvent> getEvent, ZalmeZa.Debugging.Tracing.TraceDataView[] views, ZalmeZa.Debugging.Tracing.TraceIndexCollection indices, ZalmeZa.Debugging.Tracing.IndexedTraceField[] fields, Stream stream);
    bool IsOpen { get; }
    bool IsReadOnly { get; }
    /// <summary>
    /// position, views, indices and fields are ref, so the read can advance the caller's position
    /// and replace the caller's arrays.
    /// </summary>
    void ReadTrace(Stream stream, ref long position, ref ZalmeZa.Debugging.Tracing.TraceDataView[] views, ref ZalmeZa.Debugging.Tracing.TraceIndexCollection indices, ref ZalmeZa.Debugging.Tracing.IndexedTraceField[] fields);
}

public interface IPageLoader
{
    IBinaryBuffer LoadPage(int index);
}

public interface IQueryHandler
{
    IBinarySerializer Query(QueryDescriptor query);
}

public interface IResultSource
{
    OptionalStringPair GetResult();
}

public interface IEventSink
{
    void Notify(string message);
    void Dispatch(DecodedRecord[] records, ILocationResolver resolver);
}

/// <summary>
/// IDocumentSession already extends IDisposable, so listing it again adds nothing; Finish is a
/// separate call from Dispose.
/// </summary>
public interface ISession : IDocumentSession, IDisposable
{
    IXmlSource Context2 { get; }
    void Finish();
}

public interface IOutputSink
{
    void Write(IConnection connection);
    void WriteLine(string text, OutputStreamKind kind);
    /// <summary>
    /// A null indent is a distinct value from any number, so implementations can tell no indent
    /// apart from an indent of zero.
    /// </summary>
    void SetIndent(int? indent);
}

public interface IContextHolder : IObjectHolder
{
    void Bind(TreeChangedEventArgs args);
    /// <summary>
    /// exclusive defaults to false; the scope ends when the returned IDisposable is disposed.
    /// </summary>
    IDisposable BeginScope(bool exclusive = false);
    NodeSlot GetItem(int index);
    string Id { get; }
}

public interface IStorageProvider
{
    string Path { get; }
    string Name { get; }
    string Extension { get; }
    Stream OpenStream(IProgressReporter reporter);
    DateTime GetTimestamp();
}

public interface IRangeSetting : ICounted, ICaretSetter
{
    bool IsEnabled { get; }
}

public interface IProjectContext
{
    IDocumentEvents Project { get; }
    string Name { get; }
    string Path { get; }
    TaskDispatcher Owner { get; }
    IDocumentCollection Documents { get; }
    object Data { get; }
    IDebugSession2 Settings { get; }
    ISettingsChunkProvider Config { get; }
    ProjectMode Mode { get; }
}

public interface IHasName : IRowSource
{
    string Name { get; }
}

public interface IPipeline
{
    TextDiffer Stage { get; }
    void Push(PipelineItem item);
    void Flush();
    event ChangeHandler Completed;
    void Reset();
}

public interface IRunnableTask : MeldeTia.Tasks.IRunningTask, INotifyPropertyChanged
{
    TaskProgressModel Kind { get; }
    event EventHandler Started;
    bool Cancel2();
}

public interface IBatchProcessor
{
    void Process(RangeList[] ranges);
}

public interface IErrorHandler
{
    IScopedSession Handle(CompilationUnit unit, int offset, int length, ref bool handled);
    bool ShouldRetry(CompilationUnit unit, Exception exception);
    void Log(string message);
}

public interface IFactoryDescriptor : IDocumentOpener
{
    string FactoryID { get; }
}

public interface ISizedItem : ITraceCursor
{
    int Size { get; }
}

public interface INamedItem : CheckedNode
{
    string Name { get; }
}

public interface ISettingValueNode<T> : ISettingBase, MeldeTia.Settings.IBoundSettingNode
{
    T Value { get; set; }
}

public interface IBoundSetting : IEnumerableSetting, MeldeTia.Settings.IBoundSettingNode
{
    bool IsValid();
}

public interface IDisposableCommand : IActivatable, IIconSummary
{
    void Execute();
}

public interface IObservableChunkHolder
{
    MeldeTia.Settings.IObservableSettingsChunk ObservableChunk { get; }
}

public interface IActivatable : IIconSummary
{
    bool IsActive { get; }
}

public interface IEntryInfoProvider
{
    IEnumerable<EntryInfo> Entries { get; }
}

public interface INamed2
{
    string Name { get; }
}

/// <summary>
/// data, offset and count describe a slice of the buffer, and channel tells the handler which
/// source the bytes came from.
/// </summary>
public delegate void DataReceivedHandler(object sender, byte[] data, int offset, int count, int channel);

public interface ICounter
{
    int Count2 { get; }
}

public interface IApplicable
{
    void Apply();
}

public interface IHashSource
{
    byte[] ComputeBytes(string text);
}

/// <summary>
/// state carries caller data through to the handler, so one method can serve several writers
/// without a closure.
/// </summary>
public delegate void TextWriterAction<T>(T target, string text, object state);

public interface ISequenceSource
{
    IEnumerable<RangeTuple> GetSequence(SymbolTable table, ulong address);
}

public interface IEndpointSelector : INotifyPropertyChanged
{
    ITerminalEndpoint[] Endpoints { get; }
    ITerminalEndpoint SelectedEndpoint { get; set; }
    bool EndpointSelectorOpen { get; set; }
}

[TypePair(typeof(Elf32ProgramHeader), typeof(Elf64ProgramHeader))]
public interface IRegisterSet
{
    uint Control { get; set; }
    uint Status { get; set; }
    ulong Address0 { get; set; }
    ulong Address1 { get; set; }
    ulong Address2 { get; set; }
    ulong Address3 { get; set; }
    ulong Address4 { get; set; }
    ulong Address5 { get; set; }
    /// <summary>
    /// Clone returns IRegisterSet, so a copy is typed by the interface rather than by the
    /// implementing class.
    /// </summary>
    IRegisterSet Clone();
}

public interface IToolCallSink<T> : IToolCallHolder<T>
{
    void Handle(T call);
}

public interface IIndexedNode : IModelHolder
{
    int Index { get; }
    Severity2 Owner { get; }
}

public interface IScheduler : ICommandRunner2
{
    /// <summary>
    /// flags defaults to NodeFlags.None, so a plain Schedule(command) is allowed.
    /// </summary>
    IStreamChannel Schedule(ShellCommand command, NodeFlags flags = NodeFlags.None);
}

public interface IRepositoryService
{
    FieldInfoPair[] GetItems(string[] keys);
    SampleBlock GetItem(string key);
    event EventHandler<VersionChangedEventArgs> Updated;
    /// <summary>
    /// Subscribers get a ThreadStart delegate as the event argument, which they may invoke
    /// themselves.
    /// </summary>
    event Action<System.Threading.ThreadStart> Started;
    string Address { get; }
    /// <summary>
    /// version and the candidate list go in with the name, and several matching strings can come
    /// back as an array.
    /// </summary>
    string[] Resolve(string name, string version, IEnumerable<string> candidates);
}

/// <summary>
/// T is limited to reference types, so MarkUnsaved can return null.
/// </summary>
public interface IEditableValue<T> : IObservableValue<T> where T : class
{
    T MarkUnsaved();
    void NotifyValueChanged();
    void TrySaveIfDirty();
}

public interface IFactory
{
    /// <summary>
    /// The type parameters are on the method, so one factory can create subscribers for any pair of
    /// types.
    /// </summary>
    ISubscriber<T1, T2> Create<T1, T2>();
}

public interface IRangeLimits : IDebugNode
{
    /// <summary>
    /// Both limits are nullable, so a node can supply either, both or neither.
    /// </summary>
    ulong? MaxUnsigned { get; }
    long? MaxSigned { get; }
}

public interface IGeometry
{
    /// <summary>
    /// The nearest hit is returned and its distance comes back through the out parameter, so one
    /// call yields both.
    /// </summary>
    NearestHit Compute(double x, double y, IRateCalculator calculator, out double distance);
}

public interface ICommitScopeFactory
{
    IDisposable CreateCommitScope();
}

public interface IDebugLogger : IProgressReporter, IDisposable
{
    /// <summary>
    /// mode defaults to RetryMode.Never and message in AttachException defaults to null, so the
    /// short forms need only the line or the exception.
    /// </summary>
    void ReportDebugLine(string line, RetryMode mode = RetryMode.Never);
    void AttachException(Exception exception, string message = null);
}

public interface ILogContext
{
    ICommandContext Source { get; }
    /// <summary>
    /// Parent returns another ILogContext, so contexts can form a chain from child to parent.
    /// </summary>
    ILogContext Parent { get; }
    LogSeverity Level { get; }
    ICommandHost Properties { get; }
}

/// <summary>
/// Unlike EventHandler, the sender is typed as T, so handlers need no cast.
/// </summary>
public delegate void EventHandlerWithArgs<T>(T sender, EventArgs e);

public interface ISession2 : IDisposable
{
    ISymbolSource2 Begin();
    void SetActive(bool active);
    void Configure(ToggleMode2 mode);
    event MeldeTia.Tools.TypedEventHandler<ISession2, ProcessStateEventArgs> StateChanged;
    IBreakpointManager Create(FeatureFlags2 flags);
    IRemoteFileSystem Get(LineHolder holder);
    StatusReport Handle(Exception exception);
    void Complete();
    /// <summary>
    /// A nullable Timeout lets a session report that no timeout applies with null.
    /// </summary>
    int? Timeout { get; }
    void Reset();
}

public interface IFilterableTree<T> where T : class, IFlatTreeNode
{
    FilterOutcome ApplyFilterToNode(T node);
    bool ShowAllNodes { get; }
    event EventHandler FilterChanged;
}

public interface ISystematicHolder : IDisposable
{
    ICommandSource SystematicNode { get; }
}

public interface IStreamSource : ArchiveReader.IStreamInfo, IStreamSource3
{
    /// <summary>
    /// length defaults to -1L, which is what the stream is opened with when the caller leaves it
    /// out.
    /// </summary>
    Stream OpenStream(int index, long length = -1L);
}

public interface IWorkspace : IWorkspaceBase
{
    BoundTracepointModel GetItem(int index);
    void Save();
}

public interface IAttachableMessage
{
    bool IsCompleted { get; }
    ZalmeZa.Parsing.BuildLog.ParsedBuildMessageType Type { get; }
}

public interface IScopedLogContext : ILogContext
{
    /// <summary>
    /// properties defaults to null; the returned IAttachable is how the scope is handed back.
    /// </summary>
    IAttachable BeginScope(string name, ICommandHost properties = null);
}

public interface IRangeLimitsHolder : IUniqueItem
{
    RootedPath Limits { get; }
}

[TypePair(typeof(Elf32Symbol), typeof(Elf64Symbol))]
public interface IRegisterBlock
{
    uint Id { get; set; }
    byte Flags { get; set; }
    byte Mode { get; set; }
    ushort Length { get; set; }
    ulong Base { get; set; }
    ulong Limit { get; set; }
}

public interface IStringTransformer
{
    string Transform(string text);
}

public interface IQueryProvider : IQueryableSource
{
    /// <summary>
    /// The three queries share one request type but return different result tasks: a range, read
    /// data, or an int.
    /// </summary>
    IResultTask<MemoryRange> QueryA(MemoryLocationRequest request, ReportFlags flags);
    IResultTask<MemoryReadResult> QueryB(MemoryLocationRequest request, int size, CompressionLevel level);
    IResultTask<int> QueryC(MemoryLocationRequest request, byte[] data, CompressionLevel level);
}

internal interface IReaderHandler
{
    /// <summary>
    /// All three values are ref, so the handler can replace the buffer and set done and count for
    /// the caller, and it can add callbacks to the list.
    /// </summary>
    void Read2(ref byte[] buffer, ref bool done, ref int count, List<System.Threading.ThreadStart> callbacks);
}

public interface IScopedSession : IDisposable
{
    /// <summary>
    /// Attach takes a symbol table and an address attribute, while SetRange sets a start and end as
    /// 64-bit values.
    /// </summary>
    void Attach(SymbolTable table, CompilationUnit.DebugEntry.DebugAttribute.AddressAttributeBase attribute);
    void SetRange(ulong start, ulong end);
}

internal interface ITraceProvider
{
    /// <summary>
    /// Takes a System.Diagnostics.TraceSource, the standard .NET tracing source, along with the
    /// target.
    /// </summary>
    IChannelSession CreateTrace(TraceTarget target, System.Diagnostics.TraceSource source);
}

public delegate void ProgressHandler(TreeNode node);
