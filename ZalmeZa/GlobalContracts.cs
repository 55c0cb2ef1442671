/*
 * Declares top-level contracts, outside any namespace, for editor documents, settings panels and
 * sessions, remote file systems, text cursors and selections, symbol indexes, event binding and
 * task results. It also declares a few enums, delegates and plain structs. None of them holds
 * code. The interfaces describe members that implementations supply, often with events for saves,
 * renames, arriving data or changed settings. The structs are value bags whose default instance
 * has every field zero, false or null.
 */
using System;
using System.ComponentModel;
using MeldeTia.Settings;
using MeldeTia.Tasks;
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;
using ZalmeZa.Tools.CallableTools;

public interface IConfigurableNamed : ITerminalEndpoint
{
	string Name3 { get; }
}

public interface IEditorDocument
{
	DocumentPath FullPath { get; }
	ILanguageService AttachedLanguageService { get; }
	IParseRequest AttachedSourceContext { get; }
	bool IsUnsaved { get; }
	ReadOptions3 StateFlags { get; }
	/// <summary>
	/// Saved and Closed pass the document as the event argument, while Renamed uses
	/// TypedEventHandler with the document as sender and DocumentPathChangedEventArgs as the
	/// arguments.
	/// </summary>
	event EventHandlerWithArgs<IEditorDocument> Saved;
	event EventHandlerWithArgs<IEditorDocument> Closed;
	event TypedEventHandler<IEditorDocument, DocumentPathChangedEventArgs> Renamed;
	IQueryHost GetTextEditor();
}

public interface IResettableSettingNode : IEnumerableSetting, IBoundSettingNode
{
	void Reset();
}

public interface IBufferProcessor : ISystematicHolder, IDisposable
{
	/// <summary>
	/// Because buffers is passed by ref, an implementation may replace the whole array. Callers
	/// must read their variable again after the call rather than keep the old reference.
	/// </summary>
	void ProcessBuffers(ref IModelNode[] buffers);
}

public interface ISettingsPanel
{
	object CreateControl();
	event EventHandler SettingsChanged;
	IApplicable Validate();
}

public interface IRunningTaskWithResult<T> : IRunnableTask, IRunningTask, INotifyPropertyChanged
{
	/// <summary>
	/// The return type is nullable, so callers have to handle an absent result.
	/// </summary>
	TaskOutcome<T>? Result2();
}

public interface IStreamChannel : IScanner, IDisposable
{
	void Write(byte[] data);
	event TypedEventHandler<IStreamChannel, ProcessEventArgs> DataReceived;
}

public enum ConnectionMode
{
	Default = 0,
	Shared = 1,
	Exclusive = 2,
}

public interface ILabeledItem2
{
	string Title { get; }
}

public interface ITreeItem
{
	string Label { get; }
	object Tag { get; }
	ITreeItem[] Children { get; }
	void Refresh();
}

public enum ScanMode
{
	Off = 0,
	Quick = 1,
	Full = 2,
}

/// <summary>
/// ReadWrite is 3, the Read (1) and Write (2) bits together, so testing either single flag on it
/// succeeds.
/// </summary>
[Flags]
public enum FileAccessFlags2
{
	None = 0,
	Read = 1,
	Write = 2,
	ReadWrite = 3,
}

public enum RetryMode
{
	Never = 0,
	Once = 1,
	Twice = 2,
	Always = 3,
}

/// <summary>
/// Values begin at 16, leaving bits 1, 2, 4 and 8 unused; a combination such as Hidden with
/// ReadOnly is 48.
/// </summary>
[Flags]
public enum NodeFlags
{
	None = 0,
	Hidden = 16,
	ReadOnly = 32,
	SystemFile = 64,
	Archived = 128,
}

public delegate void ValueChangedHandler2(object value);

public interface ITimestampedFile : IBlockWriter, IDisposable
{
	string FileName { get; }
	void SetLastModified(DateTime time);
}

public interface IPriorityResolver
{
	int Priority { get; }
	IParser Resolve(string text, ICommandParser parser);
}

public interface ITextCursor : IDisposable
{
	SourceCoordinates Location { get; }
	FilterQuery Clone();
	/// <summary>
	/// Besides its return value, InsertText reports a boolean through the out parameter, which the
	/// implementation must assign before returning.
	/// </summary>
	LineBreakChar InsertText(string text, char character, int count, bool flag, out bool result);
}

public interface IRemoteFileSystem
{
	int EntryCount { get; }
	ISessionContext Session { get; }
	ContextHolder Options { get; }
	IEquatableNode CurrentDirectory { get; }
	IPageReader2 CreateFile(IRequestContext context, IEquatableNode node, StepRequest request);
	TriggerFilterSet OpenStream(IRequestContext context, IPathSpec path, OutputFlags flags);
	IEquatableNode[] ListEntries(IRequestContext context);
	void MoveEntry(LogLevel2 level, IEquatableNode node);
	void CopyEntry(IEquatableNode node, MemoryLocationRequest request, IRequestContext context);
	PresentableThreadInfo GetEntryInfo(IEquatableNode node, IRequestContext context);
	NameHolder GetEntryStatus(IEquatableNode node, IRequestContext context);
	DisassemblyResult ResolveSymlink(FetchRange range);
	IOffsetHolder OpenDirectory(MemoryLocationRequest request, bool flag);
	ICommandResult[] ExecuteCommands(ICommandSpec[] commands, LoadOptions options);
	MemoryReadResult ReadBlock(MemoryLocationRequest request, int size, CompressionLevel compression, IRequestContext context);
	/// <summary>
	/// WriteBlock returns an int and also hands back an IOffsetHolder through offset.
	/// </summary>
	int WriteBlock(MemoryLocationRequest request, byte[] data, CompressionLevel compression, out IOffsetHolder offset, IRequestContext context);
	IDebugValueResolver Capabilities { get; }
	/// <summary>
	/// SizeLimit is a nullable ulong, so it may be null as well as a number.
	/// </summary>
	ulong? SizeLimit { get; }
}

public interface ISymbolIndex : ISymbolSource2
{
	INameInfo[] GetSymbols();
	ISummarized Lookup(ExpressionGroupCollection expressions);
}

public interface IDocumentCollection3
{
	DocumentFlag[] GetItems();
	int Count { get; }
	bool TryOpen(DocumentPath path, out bool result);
}

public interface IDescribedItem2 : ISymbolSource2
{
	string Description { get; }
}

public interface IEntryFilter
{
	ICommandHost FindEntry(string name);
	bool Matches(IEntryCriteria criteria);
}

public interface ITextEditor : ITextExtractor
{
	void ReplaceText(SourceRange range, string text);
	SourceCoordinates CaretPosition { get; set; }
}

public interface IEventBinder<T>
{
	/// <summary>
	/// Only the two Bind methods carry ExposedMethod; CreateBinding does not. THandler must be a
	/// reference type implementing IHandlerBase&lt;T&gt;, and the factory turns a FunctionToolCall
	/// into arguments derived from ReflectedToolCallArgs&lt;T&gt;.
	/// </summary>
	[ExposedMethod]
	void BindHandler<THandler>(THandler handler) where THandler : class, IHandlerBase<T>;
	[ExposedMethod]
	void BindCallable<TArgs>(Func<FunctionToolCall, TArgs> factory) where TArgs : ReflectedToolCallArgs<T>;
	IRecordSet<T> CreateBinding();
}

public interface ISelectionEditor : ILineMatcher
{
	void SetSelection(SourceCoordinates start, SourceCoordinates end, SourceCoordinates caret);
}

public interface IFilterable
{
	bool IsEnabled { get; }
	bool Accepts(IProjectScope item);
}

public struct ViewOptions2
{
	public bool IsVisible;
	/// <summary>
	/// A default instance has Scale 0, IsVisible and IsEditable false, and a null Label.
	/// </summary>
	public double Scale;
	public string Label;
	public bool IsEditable;
}

public delegate void ErrorHandler(string message, Exception exception);

public interface IBinaryBuffer : IDisposable
{
	ulong Position { get; }
	int Capacity { get; }
	void Append(byte[] data);
}

public delegate void EditingHandler2(IRangeDescriber range, int index, EditingParameters parameters);

public interface ISettingsSession : IEndpointSelector, INotifyPropertyChanged
{
	event Action<ITerminalEndpoint> ItemChanged;
	event EventHandler Refreshed;
	TerminalSettings Settings { get; }
	IConnectionOptions EditableSettings { get; }
	void Apply();
}

public interface IReportSummary
{
	string Summary { get; }
	LineRange2[] Hyperlinks { get; }
	RangedBuildMessage[] Messages { get; }
}

public interface ISelectionState
{
	SourceRange SelectionStart { get; }
	SourceRange SelectionEnd { get; }
	IDocumentController Anchor { get; set; }
	TextAlignment3 Focus { get; set; }
	TextEdit Snapshot();
}

public interface IEventSubscription : IDisposable
{
	void Attach(ScalarValue value);
	void Detach();
}

/// <summary>
/// Internal, so only code in the same assembly can see or implement it.
/// </summary>
internal interface ILockable
{
	bool IsLocked { get; }
}

public interface ITreeNodeProvider : ISelectable, INotifyPropertyChanged
{
	IFrameInfo RootNode { get; }
}

public enum ProgressStage
{
	Idle = 0,
	Queued = 1,
	Running = 2,
	Paused = 3,
	Finished = 4,
}

public struct TextMarker
{
	public string Label;
	public SourceCoordinates Position;
	public string Value;
}
