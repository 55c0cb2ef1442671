using System;
using System.Collections.Generic;
using MeldeTia.Tools;
using ZalmeZa.Debugging;
using ZalmeZa.Documents;
using VisualGDBExpressions;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// The debug controller of a project type, as the front end drives it: start, run control,
	/// breakpoints and the state of each stop.
	/// </summary>
	public interface GdbSessionControllerBase
	{
		event TypedEventHandler<GdbSessionControllerBase, SessionControllerEvent> StateChanged;
		int? ProcessId { get; }
		SessionActivationResult StartSession();
		void SetStepping(SteppingMode mode);
		void RequestInterrupt();
		void RefreshState();
		IBreakpointHandler CreateBreakpointHandler(BreakpointHandlerOptions options);
		void SetAsyncBreak(bool enabled);
		IStopState GetStopState(StopStateRequest request);
		IErrorInfo CreateErrorInfo(Exception exception);
	}

	public class SessionControllerEvent : EventArgs
	{
		public class BreakpointsBound : SessionControllerEvent
		{
			public readonly IDebuggerBreakpoint[] Breakpoints;

			public BreakpointsBound(IDebuggerBreakpoint[] breakpoints)
			{
				Breakpoints = breakpoints;
			}
		}

		public class SessionEnding : SessionControllerEvent
		{
		}

		public class ProcessExited : SessionControllerEvent
		{
		}

		public class Stopped : SessionControllerEvent
		{
		}

		public class Resumed : SessionControllerEvent
		{
		}

		public class Refresh : SessionControllerEvent
		{
		}
	}

	public enum SteppingMode
	{
		Source,
		Instruction,
	}

	public class BreakpointHandlerOptions
	{
	}

	public class StopStateRequest
	{
	}

	public class BreakpointContext
	{
	}

	/// <summary>
	/// Changes breakpoints; disposing it ends the update.
	/// </summary>
	public interface IBreakpointHandler : IDisposable
	{
		IDebuggerBreakpoint CreateBreakpoint(PortableBreakpointRequest request, BasicBreakpointConfiguration configuration, BreakpointContext context);
		void RemoveBreakpoint(IDebuggerBreakpoint breakpoint);
		void UpdateBreakpoint(IDebuggerBreakpoint breakpoint, BasicBreakpointConfiguration configuration);
		void SetBoundBreakpointState(IDebuggerBreakpoint breakpoint, IBoundBreakpoint boundBreakpoint, bool enabled);
	}

	public interface IDebuggerBreakpoint
	{
		PortableBreakpointRequest Request { get; }
		BreakpointContext Context { get; }
		int HitCount { get; set; }
		IBoundBreakpoint[] BoundLocations { get; }
	}

	public interface IBoundBreakpoint
	{
		IOffsetHolder Location { get; }
		string Description { get; }
		string Detail { get; }
		bool IsEnabled { get; set; }
		ulong Address { get; }
	}

	public interface IFileLocation
	{
		DebuggerSourceLocation Location { get; }
		string FilePath { get; }
		void RebindFile(DocumentPath newPath);
	}

	public interface ISourceCodeLocation
	{
		DebuggerSourceLocation Location { get; }
	}

	public abstract class LocationRequest
	{
		public class ByAddress : LocationRequest
		{
			public ulong Address;
		}

		public class ByLocation : LocationRequest
		{
			public IOffsetHolder Location;
		}

		public class ByExpression : LocationRequest
		{
			public string Expression;
		}

		public class BySourceLine : LocationRequest
		{
			public DocumentPath File;
			public int ZeroBasedLine;
		}
	}

	public interface IStackFrameHandle
	{
	}

	public interface IFrameAnnotation
	{
	}

	public interface IDebuggedThread
	{
		bool IsSameThread(IDebuggedThread other);
	}

	public struct StackFrameInfo
	{
		public readonly IStackFrameHandle Handle;
		public readonly int Level;
		public readonly string Function;
		public readonly IOffsetHolder Location;
		public readonly string LanguageID;
		public readonly IFrameAnnotation Annotation;
		public readonly string Arguments;

		public StackFrameInfo(IStackFrameHandle handle, int level, string function, IOffsetHolder location, string languageID, IFrameAnnotation annotation, string arguments)
		{
			Handle = handle;
			Level = level;
			Function = function;
			Location = location;
			LanguageID = languageID;
			Annotation = annotation;
			Arguments = arguments;
		}
	}

	public interface IStopEntryBase
	{
		string Summary { get; }
		Enum Icon { get; }
		bool CanActivate { get; }
		void Activate();
	}

	public interface IStopDescriptionSource
	{
	}

	public interface IEntryPointStop
	{
	}

	public interface ITraceEventSource
	{
		ZalmeZa.FileFormats.TraceFiles.TraceEvent? GetTraceEvent();
	}

	public class StopDescription
	{
		public readonly IStopDescriptionSource Source;

		public StopDescription(IStopDescriptionSource source)
		{
			Source = source;
		}

		public class BreakpointHit : StopDescription
		{
			public readonly IDebuggerBreakpoint Breakpoint;
			public readonly IBoundBreakpoint BoundBreakpoint;

			public BreakpointHit(IDebuggerBreakpoint breakpoint, IBoundBreakpoint boundBreakpoint, IStopDescriptionSource source)
				: base(source)
			{
				Breakpoint = breakpoint;
				BoundBreakpoint = boundBreakpoint;
			}
		}
	}

	public enum ExecutionCommand
	{
		Continue,
		StepInto,
		StepOver,
		StepOut,
		StepIntoInstruction,
		StepOverInstruction,
		Restart,
	}

	public struct ThreadDetails
	{
		public readonly string Id;
		public readonly string TargetId;

		public ThreadDetails(string id, string targetId)
		{
			Id = id;
			TargetId = targetId;
		}
	}

	public struct ThreadName
	{
		public readonly string Name;

		public ThreadName(string name)
		{
			Name = name;
		}
	}

	public class MemoryAccessOptions
	{
	}

	public class MemoryBlock
	{
		public readonly AddressLocation Location;
		public readonly byte[] Data;

		public MemoryBlock(AddressLocation location, byte[] data)
		{
			Location = location;
			Data = data;
		}
	}

	public enum StackTraceExtractionMode
	{
		Forward,
		Unwind,
		CheckLargeAlignedStackFrames,
	}

	public class DisassemblyRequest
	{
		public LocationRequest Location;
		public StackTraceExtractionMode Mode;
		public int Count;
	}

	/// <summary>
	/// An instruction: its address and its text. It is the disassembly view's instruction
	/// (ICommandSpec); gdb's disassembly here carries no opcode bytes.
	/// </summary>
	public class DisassemblyLine : ICommandSpec
	{
		public readonly ulong Address;
		public readonly string Text;

		public DisassemblyLine(ulong address, string text)
		{
			Address = address;
			Text = text;
		}

		public ulong? GetBestMemoryAddress() => Address;

		ulong ICommandSpec.Address => Address;
		string ICommandSpec.Text => Text;
		string ICommandSpec.MnemonicAndArguments => Text;
		string ICommandSpec.Hex => null;
		public IOffsetHolder Location => new AddressLocation(Address);
		public MemoryLocationRequest ToRequest() => new MemoryLocationRequest.AddressSource(Location);
	}

	public class InstructionWindow
	{
		public readonly DisassemblyLine[] Lines;

		public InstructionWindow(DisassemblyLine[] lines)
		{
			Lines = lines;
		}
	}

	[Flags]
	public enum SourceMappingOptions
	{
		None = 0,
		ClosestSymbol = 1,
		DebugSymbols = 2,
	}

	/// <summary>
	/// The symbol and source line of an address.
	/// </summary>
	public struct AnnotatedLine
	{
		public string FunctionName;
		public ulong OffsetInFunction;
		public DebuggerSourceLocation CodeLocation;
		public string LanguageID;
		public uint OffsetInLine;
	}

	public class StackTraceOptions
	{
		public StackTraceSettings Settings;
		public StackFrameOptions FrameOptions;
	}

	public interface IStackTraceEnumerator
	{
		bool IsDone { get; }
		StackFrameInfo[] Fetch(int count);
	}

	public class FrameLimitOptions
	{
	}

	public class FrameLimits
	{
		public readonly Range Limits;

		public FrameLimits(Range limits)
		{
			Limits = limits;
		}

		public struct Range
		{
			public readonly ulong? Start;
			public readonly ulong? End;
			public readonly int? Depth;

			public Range(ulong? start, ulong? end, int? depth)
			{
				Start = start;
				End = end;
				Depth = depth;
			}
		}
	}

	public interface IStopState
	{
		int ThreadIndex { get; }
		StackFrameInfo Frame { get; }
		StopDescription Stop { get; }
		IDebuggedThread Thread { get; }
		IExpressionEvaluator ExpressionEvaluator { get; }
		ulong? StopAddress { get; }
		void ExecuteCommand(ExecutionCommand command, IDebuggedThread thread);
		ThreadDetails GetThreadDetails(IDebuggedThread thread, IRequestTag tag);
		ThreadName GetThreadName(IDebuggedThread thread, IRequestTag tag);
		IOffsetHolder GetLocation(LocationRequest request, bool resolveSource);
		MemoryBlock ReadMemory(LocationRequest request, int size, MemoryAccessOptions options, IRequestTag tag);
		int WriteMemory(LocationRequest request, byte[] data, MemoryAccessOptions options, out IOffsetHolder location, IRequestTag tag);
		InstructionWindow DisassembleRange(DisassemblyRequest request);
		AnnotatedLine[] MapSourceFiles(DisassemblyLine[] lines, SourceMappingOptions options);
		void PrepareStepTo(IDebuggedThread thread, LocationRequest target, IRequestTag tag);
		IStackTraceEnumerator CreateStackTrace(IRequestTag tag, IDebuggedThread thread, StackTraceOptions options);
		IDebuggedThread[] GetThreads(IRequestTag tag);
		FrameLimits GetFrameLimits(IRequestTag tag, IStackFrameHandle frame, FrameLimitOptions options);
	}

	[Flags]
	public enum LocationInfoFlags
	{
		None = 0,
		Symbol = 1,
		SymbolSize = 2,
		Address = 4,
		MemoryRegion = 8,
	}

	public class LocationInfo
	{
		public readonly string Symbol;
		public readonly ulong? SymbolOffset;
		public readonly ulong? Address;
		public readonly string MemoryRegion;
		public readonly int SymbolSize;

		public LocationInfo(string symbol, ulong? symbolOffset, ulong? address, string memoryRegion, int symbolSize)
		{
			Symbol = symbol;
			SymbolOffset = symbolOffset;
			Address = address;
			MemoryRegion = memoryRegion;
			SymbolSize = symbolSize;
		}
	}

	/// <summary>
	/// A detail of an expression that is fetched on request.
	/// </summary>
	public abstract class ExpressionDetail<T>
	{
		public abstract T Fetch(IRequestTag tag);
	}

	public abstract class VariableRequest
	{
		public class Locals : VariableRequest
		{
		}

		public class Watches : VariableRequest
		{
			public WatchExpressionRequest[] Requests;
		}
	}

	public interface IConvenienceVariable
	{
		string Expression { get; }
	}

	public class ConvenienceVariableList
	{
		public readonly List<Entry> Variables;

		public ConvenienceVariableList(List<Entry> variables)
		{
			Variables = variables;
		}

		public class Entry
		{
			public readonly IConvenienceVariable Variable;
			public readonly string Value;

			public Entry(IConvenienceVariable variable, string value)
			{
				Variable = variable;
				Value = value;
			}
		}
	}

	/// <summary>
	/// Reads gdb's "show convenience" list ("$name = value" a line).
	/// </summary>
	public static class ConvenienceVariableParser
	{
		public static List<ConvenienceVariableList.Entry> Parse(string text, Func<string, IConvenienceVariable> create)
		{
			if (string.IsNullOrEmpty(text))
				return null;
			List<ConvenienceVariableList.Entry> entries = new List<ConvenienceVariableList.Entry>();
			foreach (string line in text.Split('\n'))
			{
				int equals = line.IndexOf(" = ");
				if (!line.StartsWith("$") || equals < 0)
					continue;
				entries.Add(new ConvenienceVariableList.Entry(create(line.Substring(1, equals - 1)), line.Substring(equals + 3).Trim()));
			}
			return entries;
		}
	}

	public interface IChildPage
	{
		int StartIndex { get; }
		IExpressionValue[] GetChildren(int start, int count, IRequestTag tag);
	}

	public interface IChildEnumerator
	{
		IExpressionValue[] NextChildren(IRequestTag tag);
		IChildPage CreateRange(IRequestTag tag);
	}

	public interface IExpressionEvaluator
	{
		void ValidateExpression(IExpressionObject expression);
		IChildEnumerator CreateChildEnumerator(IExpressionObject expression);
		IExpressionValue CreateExpression(IRequestTag tag, IStackFrameHandle frame, string text, ExpressionOptions options);
		void SetExpressionValue(IExpressionObject expression, string value, IRequestTag tag);
		LocationInfo GetExpressionInfo(LocationRequest location, LocationInfoFlags flags, IRequestTag tag);
		T GetDetail<T>(ExpressionDetail<T> detail, IRequestTag tag);
		IExpressionValue[] EvaluateWatches(IStackFrameHandle frame, VariableRequest request, IRequestTag tag);
		string GetTypeName(IExpressionObject expression, IRequestTag tag);
		ulong? GetAddress(IExpressionObject expression, IRequestTag tag);
		long? GetSize(IExpressionObject expression, IRequestTag tag);
		DebuggerSourceLocation GetSourceLocation(IExpressionObject expression, IRequestTag tag);
		ConvenienceVariableList ListVariables(IStackFrameHandle frame, string[] names, IRequestTag tag);
		bool SetConvenienceVariable(IConvenienceVariable variable, string value, IRequestTag tag);
	}

	public interface IErrorInfo
	{
		string Title { get; }
		string[] Hints { get; }
		string[] AttachedFiles { get; }
	}

	/// <summary>
	/// A failed or ended debug session, with hints and the log files to show with it.
	/// </summary>
	public class DebugSessionFailedException : Exception, IErrorInfo
	{
		readonly List<string> _Hints = new List<string>();
		readonly List<string> _AttachedFiles = new List<string>();
		public readonly SummaryKind Kind;

		public DebugSessionFailedException(Exception baseException, string title, SummaryKind kind)
			: base(title, baseException)
		{
			Kind = kind;
		}

		public string Title => Message;
		public string[] Hints => _Hints.ToArray();
		public string[] AttachedFiles => _AttachedFiles.ToArray();

		protected void AddHint(string hint)
		{
			_Hints.Add(hint);
		}

		protected void AddAttachedFiles(string[] files)
		{
			_AttachedFiles.AddRange(files);
		}

		public enum SummaryKind
		{
			SummaryIsExplanation,
			SummaryIsWarning,
		}
	}

	public interface IResettableTarget
	{
		void Reset(bool halt);
	}
}

namespace ZalmeZa.FileFormats.TraceFiles
{
	/// <summary>
	/// An event for the trace of a debug session: its icon, text, time and flags.
	/// </summary>
	public struct TraceEvent
	{
		public readonly TraceEventIcon Icon;
		public readonly string Text;
		public readonly long Timestamp;
		public readonly TraceEventFlags Flags;

		public TraceEvent(TraceEventIcon icon, string text, long timestamp, TraceEventFlags flags)
		{
			Icon = icon;
			Text = text;
			Timestamp = timestamp;
			Flags = flags;
		}
	}
}
