using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using VisualGDBExpressions;
using VisualGDBExtensibility.LiveWatch;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// How a session starts gdb: the gdb binary, the program and the commands run before it starts.
	/// The program stops at EntryPoint, or runs on when it is null.
	/// </summary>
	public class GdbDebugEngine
	{
		public string GdbPath = "gdb";
		public string Executable;
		public string Arguments;
		public string WorkingDirectory;
		public string[] StartupCommands;
		public string EntryPoint = "main";
		public int StartTimeout = 30000;
	}

	public enum GdbSessionState
	{
		NotStarted,
		Running,
		Stopped,
		Exited,
		Failed,
	}

	public enum SessionActivationResult
	{
		Failed,
		StoppedAtEntryPoint,
		Running,
	}

	public enum StepKind
	{
		Into,
		Over,
		Out,
		IntoInstruction,
		OverInstruction,
	}

	public class StopEvent : EventArgs
	{
		public readonly GdbStopReason Reason;
		public readonly object Record;

		public StopEvent(GdbStopReason reason, object record)
		{
			Reason = reason;
			Record = record;
		}
	}

	public class SessionEndingEventArgs : EventArgs
	{
	}

	public class ProgramOutputEventArgs : EventArgs
	{
		public readonly string Text;

		public ProgramOutputEventArgs(string text)
		{
			Text = text;
		}
	}

	public class BreakpointBindingEventArgs : EventArgs
	{
		public readonly Entry[] Breakpoints;

		public BreakpointBindingEventArgs(Entry[] breakpoints)
		{
			Breakpoints = breakpoints;
		}

		public class Entry
		{
			public GdbBreakpoint Breakpoint;
		}
	}

	/// <summary>
	/// Maps the paths that gdb reports to paths on this machine.
	/// </summary>
	public class PathMapper
	{
		readonly Dictionary<string, string> _Mappings = new Dictionary<string, string>();

		public void AddMapping(RawSourceFilePath targetPath, string hostPath)
		{
			lock (_Mappings)
				_Mappings[targetPath.Path ?? ""] = hostPath;
		}

		public string MapToHost(RawSourceFilePath path)
		{
			lock (_Mappings)
				return _Mappings.TryGetValue(path.Path ?? "", out string mapped) ? mapped : path.Path;
		}

		public RawSourceFilePath MapToTarget(string hostPath)
		{
			lock (_Mappings)
			{
				foreach (var mapping in _Mappings)
					if (string.Equals(mapping.Value, hostPath, StringComparison.OrdinalIgnoreCase))
						return new RawSourceFilePath(mapping.Key);
			}
			return new RawSourceFilePath(hostPath);
		}
	}

	/// <summary>
	/// The session as the tool windows and the live watch see it.
	/// </summary>
	public class GdbSessionWrapper : DebugTarget
	{
		readonly GdbSession _Session;
		TargetSource _TargetSource;

		internal GdbSessionWrapper(GdbSession session)
		{
			_Session = session;
		}

		public override TargetSource GetTargetSource()
		{
			GdbProcess process = _Session.Process;
			if (_TargetSource?.Process != process)
				_TargetSource = process == null ? null : new TargetSource(process, _Session.Executable);
			return _TargetSource;
		}

		public GdbProcess GetProcess() => _Session.Process;
		public SessionLog GetLog() => _Session.Log;
		public PathMapper GetPathMapper() => _Session.PathMapper;
		public EssentialSessionInformation EssentialInformation => _Session.EssentialInformation;
	}

	/// <summary>
	/// What the session knows of its target; Target is null for a program run by gdb itself.
	/// </summary>
	public class EssentialSessionInformation
	{
		public object Target;
	}

	/// <summary>
	/// One gdb run with its machine interface: starts gdb and the program, turns the async records
	/// into events (raised on a thread of their own, so that handlers may send commands), and holds
	/// the breakpoints and threads.
	/// </summary>
	public partial class GdbSession : IDisposable
	{
		readonly GdbDebugEngine _Engine;
		internal readonly SessionLog Log = new SessionLog();
		internal readonly PathMapper PathMapper = new PathMapper();
		internal EssentialSessionInformation EssentialInformation;
		internal GdbProcess Process;
		readonly BlockingCollection<Action> _Events = new BlockingCollection<Action>();
		readonly Dictionary<int, GdbBreakpoint> _Breakpoints = new Dictionary<int, GdbBreakpoint>();
		readonly Dictionary<int, GdbThread> _Threads = new Dictionary<int, GdbThread>();
		GdbSessionState _State;
		int _EntryBreakpoint;
		bool _InstructionStepping;
		bool _AsyncMode = true;

		public readonly GdbSessionWrapper SessionWrapper;
		public SessionActivationResult ActivationEvent { get; private set; }

		public event EventHandler<StopEvent> Stopped;
		public event EventHandler<SessionEndingEventArgs> SessionEnding;
		public event EventHandler<BreakpointBindingEventArgs> BreakpointsBound;
		public event EventHandler<ProgramOutputEventArgs> ProgramOutputReceived;

		public GdbSession(GdbDebugEngine engine)
		{
			_Engine = engine;
			SessionWrapper = new GdbSessionWrapper(this);
			Thread events = new Thread(DispatchEvents) { IsBackground = true, Name = "GDB session events" };
			events.Start();
		}

		void DispatchEvents()
		{
			foreach (Action action in _Events.GetConsumingEnumerable())
			{
				// A failing handler is logged; the events after it are still delivered.
				try
				{
					action();
				}
				catch (Exception ex)
				{
					Log.Add("Event handler failed: " + ex);
				}
			}
		}

		void Raise(Action action)
		{
			if (!_Events.IsAddingCompleted)
				_Events.Add(action);
		}

		internal string Executable => _Engine.Executable;

		public GdbSessionState GetState() => _State;

		/// <summary>
		/// Starts gdb with its machine interface, loads the program and runs it to its entry point.
		/// A failure leaves the state Failed and the reason in the log.
		/// </summary>
		public void Start()
		{
			Process gdb;
			try
			{
				ProcessStartInfo info = new ProcessStartInfo(_Engine.GdbPath, "--interpreter=mi2 -q -nx")
				{
					UseShellExecute = false,
					RedirectStandardInput = true,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					WorkingDirectory = _Engine.WorkingDirectory ?? Path.GetDirectoryName(Path.GetFullPath(_Engine.Executable)),
				};
				Log.Add("Starting " + _Engine.GdbPath + " " + info.Arguments);
				gdb = System.Diagnostics.Process.Start(info);
			}
			catch (Exception ex) when (ex is Win32Exception || ex is IOException || ex is InvalidOperationException)
			{
				Log.Add("Failed to start " + _Engine.GdbPath + ": " + ex.Message);
				_State = GdbSessionState.Failed;
				return;
			}
			gdb.ErrorDataReceived += (s, e) =>
			{
				if (e.Data != null)
					Log.Add("stderr: " + e.Data);
			};
			gdb.BeginErrorReadLine();

			GdbProcess process = new GdbProcess(gdb, Log);
			process.AsyncRecordReceived = OnAsyncRecord;
			process.OutputReceived = text => Raise(() => ProgramOutputReceived?.Invoke(this, new ProgramOutputEventArgs(text)));
			process.GdbExited = OnGdbExited;
			try
			{
				process.RunCommand("-gdb-set confirm off");
				process.RunCommand("-gdb-set mi-async on");
				process.RunCommand("-file-exec-and-symbols " + GdbCommandRunner.Quote(_Engine.Executable));
				if (_Engine.Arguments != null)
					process.RunCommand("-exec-arguments " + _Engine.Arguments);
				foreach (string command in _Engine.StartupCommands ?? new string[0])
					process.RunCommand(command);
				if (_Engine.EntryPoint != null)
					_EntryBreakpoint = process.RunCommand("-break-insert -t " + _Engine.EntryPoint).Results.GetInt("bkpt.number", 0);
				Process = process;
				process.OnRunStarted();
				process.RunCommand("-exec-run");
				_State = GdbSessionState.Running;
				if (_Engine.EntryPoint == null)
					ActivationEvent = SessionActivationResult.Running;
				else if (process.WaitForStop(_Engine.StartTimeout))
					ActivationEvent = process.HasExited() ? SessionActivationResult.Failed : SessionActivationResult.StoppedAtEntryPoint;
				else
					ActivationEvent = SessionActivationResult.Running;
			}
			catch (GdbException ex)
			{
				Log.Add("Failed to start the debug session: " + ex.Message);
				_State = GdbSessionState.Failed;
				Process = null;
				process.Dispose();
			}
		}

		void OnGdbExited()
		{
			if (_State != GdbSessionState.Failed)
				_State = GdbSessionState.Exited;
			Raise(() => SessionEnding?.Invoke(this, new SessionEndingEventArgs()));
			_Events.CompleteAdding();
		}

		void OnAsyncRecord(MIRecord record)
		{
			GdbProcess process = Process;
			if (record.Kind == MIRecordKind.Exec && record.Class == "running")
			{
				_State = GdbSessionState.Running;
				Action notify = process?.OnRunning();
				if (notify != null)
					Raise(notify);
			}
			else if (record.Kind == MIRecordKind.Exec && record.Class == "stopped")
			{
				GdbStopReason reason = GdbStopReason.Create(record, FindBreakpointTag, _EntryBreakpoint);
				_State = reason is GdbStopReason.Exited ? GdbSessionState.Exited : GdbSessionState.Stopped;
				if (process == null || process.OnStopped(record))
					Raise(() => Stopped?.Invoke(this, new StopEvent(reason, record)));
			}
			else if (record.Kind == MIRecordKind.Notify && (record.Class == "breakpoint-modified" || record.Class == "breakpoint-created"))
			{
				GdbBreakpoint breakpoint;
				lock (_Breakpoints)
					_Breakpoints.TryGetValue(record.Results.GetInt("bkpt.number", 0), out breakpoint);
				if (breakpoint != null)
				{
					breakpoint.Update(record.Results.Find("bkpt") as MIValue.Tuple);
					Raise(() => BreakpointsBound?.Invoke(this, new BreakpointBindingEventArgs(new[] { new BreakpointBindingEventArgs.Entry { Breakpoint = breakpoint } })));
				}
			}
		}

		object FindBreakpointTag(int number)
		{
			lock (_Breakpoints)
				return _Breakpoints.TryGetValue(number, out GdbBreakpoint breakpoint) ? breakpoint.GetTag() : null;
		}

		public void Interrupt()
		{
			Process?.TryRunCommand("-exec-interrupt", out _);
		}

		public void Continue()
		{
			Process.NextResumeReason = ResumeReason.Continue;
			Process.RunCommand("-exec-continue");
		}

		/// <summary>
		/// With instruction stepping on, stepping into or over a line steps one instruction.
		/// </summary>
		public void Step(StepKind kind, int thread)
		{
			if (_InstructionStepping && kind == StepKind.Into)
				kind = StepKind.IntoInstruction;
			else if (_InstructionStepping && kind == StepKind.Over)
				kind = StepKind.OverInstruction;
			string command;
			switch (kind)
			{
				case StepKind.Into: command = "-exec-step"; break;
				case StepKind.Over: command = "-exec-next"; break;
				case StepKind.Out: command = "-exec-finish"; break;
				case StepKind.IntoInstruction: command = "-exec-step-instruction"; break;
				default: command = "-exec-next-instruction"; break;
			}
			Process.NextResumeReason = ResumeReason.Step;
			Process.RunCommand(command + GdbCommandRunner.FormatContext(thread, -1));
		}

		public void SetInstructionStepping(bool enabled)
		{
			_InstructionStepping = enabled;
		}

		/// <summary>
		/// Async mode lets commands be sent while the program runs, which Interrupt needs.
		/// </summary>
		public void SetAsyncMode(bool enabled)
		{
			_AsyncMode = enabled;
			Process?.TryRunCommand("-gdb-set mi-async " + (enabled ? "on" : "off"), out _);
		}

		public RawSourceFilePath MapToTargetPath(string hostPath)
		{
			return PathMapper.MapToTarget(hostPath);
		}

		public string MapToHostPath(RawSourceFilePath path)
		{
			return PathMapper.MapToHost(path);
		}

		public GdbBreakpoint CreateBreakpoint(BreakpointSpec spec)
		{
			MIRecord result = Process.RunCommand(spec.BuildCommand());
			MIValue.Tuple info = (result.Results.Find("bkpt") ?? result.Results.Find("wpt") ?? result.Results.Find("hw-awpt") ?? result.Results.Find("hw-rwpt")) as MIValue.Tuple;
			int number = info?.GetInt("number", 0) ?? 0;
			GdbBreakpoint breakpoint = spec is BreakpointSpec.Watch ? new GdbBreakpoint(Process, number) : new GdbCodeBreakpoint(Process, number);
			breakpoint.Update(info);
			lock (_Breakpoints)
				_Breakpoints[number] = breakpoint;
			return breakpoint;
		}

		public ThreadInfo[] GetThreads(IRequestTag tag)
		{
			GdbProcess process = Process;
			List<ThreadInfo> threads = new List<ThreadInfo>();
			if (process.DelayedThreadLoading)
			{
				if (process.TryRunCommand("-thread-list-ids", out MIRecord ids))
				{
					foreach (MIValue.Tuple id in ids.Results.GetList("thread-ids")?.Items ?? new List<MIValue>())
						threads.Add(new ThreadInfo(id.GetInt("thread-id", 0), null, null));
				}
				return threads.ToArray();
			}
			if (process.TryRunCommand("-thread-info", out MIRecord result))
			{
				foreach (MIValue.Tuple thread in result.Results.GetList("threads")?.Items ?? new List<MIValue>())
					threads.Add(new ThreadInfo(thread.GetInt("id", 0), thread.GetString("target-id"), thread.GetString("name")));
			}
			return threads.ToArray();
		}

		public GdbThread GetThread(int id)
		{
			lock (_Threads)
			{
				if (!_Threads.TryGetValue(id, out GdbThread thread))
					_Threads[id] = thread = new GdbThread(this, id);
				return thread;
			}
		}

		public ExpressionEvaluatorStateProvider CreateExpressionContext(IStackFrame frame)
		{
			return new ExpressionEvaluatorStateProvider(Process, frame);
		}

		public void Dispose()
		{
			GdbProcess process = Process;
			Process = null;
			if (process != null)
			{
				// The program is stopped before it is killed, so that it does not outlive gdb.
				if (!process.HasExited())
				{
					if (!process.IsStopped() && process.TryRunCommand("-exec-interrupt", out _))
						process.WaitForStop(3000);
					process.TryRunCommand("-interpreter-exec console kill", out _);
				}
				process.Dispose();
			}
		}

		/// <summary>
		/// A breakpoint that the session set itself because no other breakpoint got bound.
		/// </summary>
		public class FallbackBreakpoint
		{
			public string FunctionName;
		}
	}

	/// <summary>
	/// Why the program stopped, from the reason field of a *stopped record.
	/// </summary>
	public class GdbStopReason
	{
		public int? ThreadId;
		public string Text;

		public class Breakpoint : GdbStopReason
		{
			public int Number;
			public object Tag;
		}

		public class Signal : GdbStopReason
		{
			public string Name;
			public string Description;
			public bool IsFatal;
		}

		public class EntryPoint : GdbStopReason
		{
		}

		public class Exited : GdbStopReason
		{
			public int? ExitCode;
		}

		static readonly string[] FatalSignals = { "SIGSEGV", "SIGABRT", "SIGBUS", "SIGILL", "SIGFPE", "SIGKILL" };

		internal static GdbStopReason Create(MIRecord record, Func<int, object> findTag, int entryBreakpoint)
		{
			MIValue.Tuple results = record.Results;
			string reason = results.GetString("reason") ?? "";
			GdbStopReason stop;
			if (reason == "breakpoint-hit" || reason.EndsWith("watchpoint-trigger") || reason == "watchpoint-scope")
			{
				int number = results.GetInt("bkptno", 0);
				if (number == 0)
					number = (results.Find("wpt") as MIValue.Tuple ?? results.Find("hw-awpt") as MIValue.Tuple ?? results.Find("hw-rwpt") as MIValue.Tuple)?.GetInt("number", 0) ?? 0;
				if (number != 0 && number == entryBreakpoint)
					stop = new EntryPoint();
				else
					stop = new Breakpoint { Number = number, Tag = findTag(number) };
			}
			else if (reason == "signal-received")
			{
				string name = results.GetString("signal-name");
				stop = new Signal { Name = name, Description = results.GetString("signal-meaning") ?? name, IsFatal = Array.IndexOf(FatalSignals, name) >= 0 };
			}
			else if (reason.StartsWith("exited"))
			{
				stop = new Exited { ExitCode = record.ExitCode };
			}
			else
			{
				stop = new GdbStopReason();
			}
			stop.Text = reason;
			int thread = results.GetInt("thread-id", 0);
			if (thread > 0)
				stop.ThreadId = thread;
			return stop;
		}
	}
}
