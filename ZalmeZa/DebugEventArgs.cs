/*
 * Defines the event-argument types for debugger notifications: process state changes, thread,
 * symbol and memory-read results, stop reasons, item lists, log entries and toggles. Most groups
 * nest their variants inside a common base class, so a handler can accept the base type and branch
 * on the runtime subclass. Apart from FlagArgs.Flag and ExceptionArgs.Exception, every payload
 * field declared here is readonly and set once in a constructor.
 */
using System;

/// <summary>
/// This base is not abstract, so a bare instance can also be raised. The nested empty subclasses
/// differ only by type, and FrameListArgs is the only variant that carries data.
/// </summary>
public class ProcessStateEventArgs : EventArgs
{
	public class RunningArgs : ProcessStateEventArgs
	{
	}

	public class StoppedArgs : ProcessStateEventArgs
	{
	}

	public class DetachedArgs : ProcessStateEventArgs
	{
	}

	public class ExitedArgs : ProcessStateEventArgs
	{
	}

	public class StartedArgs : ProcessStateEventArgs
	{
	}

	public class FrameListArgs : ProcessStateEventArgs
	{
		public readonly IDebugTarget[] Frames;

		public FrameListArgs(IDebugTarget[] frames)
		{
			Frames = frames;
		}
	}
}

public abstract class DebugEventArgs : EventArgs
{
	public class ThreadArgs : DebugEventArgs
	{
		public readonly DisassemblyResult Thread;

		public ThreadArgs(DisassemblyResult thread)
		{
			Thread = thread;
		}
	}

	public class SymbolsArgs : DebugEventArgs
	{
		public readonly ICommandSpec[] Modules;
		public readonly ICommandResult[] Symbols;

		public SymbolsArgs(ICommandSpec[] modules, ICommandResult[] symbols)
		{
			Modules = modules;
			Symbols = symbols;
		}
	}

	public class MemoryReadArgs : DebugEventArgs
	{
		public readonly IOffsetHolder Location;
		/// <summary>
		/// The constructor stores size apart from data and does not check it against data.Length;
		/// complete is whatever flag the caller passes.
		/// </summary>
		public readonly byte[] data;
		public readonly int size;
		public readonly bool complete;

		public MemoryReadArgs(IOffsetHolder location, byte[] data, int size, bool complete)
		{
			Location = location;
			this.data = data;
			this.size = size;
			this.complete = complete;
		}
	}
}

public class SessionArgs : EventArgs
{
	public readonly OutputFlags Session;

	public SessionArgs(OutputFlags session)
	{
		Session = session;
	}
}

public class DebugStopEventArgs : EventArgs
{
	public readonly StopReason reason;
	public readonly BatchContext Details;

	/// <summary>
	/// This is true only for Breakpoint and Step. Exception, Signal, Exit and every other reason
	/// give false.
	/// </summary>
	public bool IsBreakpointOrStep
	{
		get { return reason == StopReason.Breakpoint || reason == StopReason.Step; }
	}

	/// <summary>
	/// details defaults to null, so handlers must allow for a stop that has no BatchContext.
	/// </summary>
	public DebugStopEventArgs(StopReason reason, BatchContext details = null)
	{
		this.reason = reason;
		Details = details;
	}

	public enum StopReason
	{
		None,
		Breakpoint,
		Step,
		Exception,
		Signal,
		Exit,
		Fork,
		Load,
		Unload,
	}
}

/// <summary>
/// The constructor passes items, index and order unchanged to ArrayChangedEventArgs and only adds
/// the batch context.
/// </summary>
public class ProcessItems : ArrayChangedEventArgs<IDebugNode>
{
	public readonly BatchContext Context;

	public ProcessItems(IDebugNode[] items, int index, SortOrder order, BatchContext context)
		: base(items, index, order)
	{
		Context = context;
	}
}

public class CompletedArgs : EventArgs
{
}

public class ResultArgs : EventArgs
{
	public readonly ProcessFlags Result;

	public ResultArgs(ProcessFlags result)
	{
		Result = result;
	}
}

/// <summary>
/// Session start and end, pause, resume and cancel carry no data. NodeArgs, FailureArgs and
/// ExceptionArgs each add one payload.
/// </summary>
public class LogEventArgs : EventArgs
{
	public class SessionStartedArgs : LogEventArgs
	{
	}

	public class SessionEndedArgs : LogEventArgs
	{
	}

	public class NodeArgs : LogEventArgs
	{
		public readonly ISymbolSource2 Node;

		public NodeArgs(ISymbolSource2 node)
		{
			Node = node;
		}
	}

	public class FailureArgs : LogEventArgs
	{
		public readonly StatusReport Failure;

		public FailureArgs(StatusReport failure)
		{
			Failure = failure;
		}
	}

	public class CancelledArgs : LogEventArgs
	{
	}

	public class PausedArgs : LogEventArgs
	{
	}

	public class ResumedArgs : LogEventArgs
	{
	}

	public class ExceptionArgs : LogEventArgs
	{
		public Exception Exception;

		public ExceptionArgs(Exception exception)
		{
			Exception = exception;
		}
	}
}

/// <summary>
/// FalseArgs derives from FlagArgs, so a handler that tests for FlagArgs also receives the false
/// case.
/// </summary>
public class ToggleArgs : EventArgs
{
	public class FlagArgs : ToggleArgs
	{
		/// <summary>
		/// This is a public writable field, so a handler can change it after the event is created,
		/// even on a FalseArgs.
		/// </summary>
		public bool Flag;

		public FlagArgs(bool flag)
		{
			Flag = flag;
		}
	}

	public class FalseArgs : FlagArgs
	{
		public FalseArgs()
			: base(false)
		{
		}
	}

	public class EmptyArgs : ToggleArgs
	{
	}
}
