using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;

namespace VisualGDBExtensibility
{
	public enum ResumeReason
	{
		Continue,
		Step,
		Restart,
	}

	/// <summary>
	/// Run control of the debugged program: its state as the *running and *stopped records tell it.
	/// </summary>
	public class GdbProcessControl : GdbSymbolReader
	{
		readonly object _StateLock = new object();
		Action<GdbProcessControl, ResumeReason> _ResumeHandler;
		bool _Stopped;
		bool _Exited;
		int _CurrentThreadId = 1;
		int _SilentStops;
		int _SilentResumes;
		internal ResumeReason NextResumeReason;
		internal bool DelayedThreadLoading;

		internal GdbProcessControl(Process gdb, SessionLog log)
			: base(gdb, log)
		{
		}

		public void NotifyOnResume(Action<GdbProcessControl, ResumeReason> handler)
		{
			_ResumeHandler += handler;
		}

		public void EnableDelayedThreadLoading(bool enabled)
		{
			DelayedThreadLoading = enabled;
		}

		public bool HasExited()
		{
			lock (_StateLock)
				return _Exited || GdbHasExited();
		}

		public bool IsStopped()
		{
			lock (_StateLock)
				return _Stopped;
		}

		public int GetCurrentThreadId()
		{
			if (TryRunCommand("-thread-info", out MIRecord result))
			{
				int id = result.Results.GetInt("current-thread-id", 0);
				if (id > 0)
					return id;
			}
			lock (_StateLock)
				return _CurrentThreadId;
		}

		/// <summary>
		/// Records a resume; returns the notification of the resume handlers, or null when the
		/// resume ends a BeginBreakpointUpdate scope.
		/// </summary>
		internal Action OnRunning()
		{
			lock (_StateLock)
				_Stopped = false;
			ResumeReason reason = NextResumeReason;
			NextResumeReason = ResumeReason.Continue;
			if (Interlocked.Decrement(ref _SilentResumes) >= 0)
				return null;
			Interlocked.Increment(ref _SilentResumes);
			return () => _ResumeHandler?.Invoke(this, reason);
		}

		/// <summary>
		/// Records a stop. Returns false for the stop that BeginBreakpointUpdate asked for, which
		/// the front end does not see (nor the resume that ends it).
		/// </summary>
		internal bool OnStopped(MIRecord record)
		{
			string reason = record.Results.GetString("reason") ?? "";
			lock (_StateLock)
			{
				_Stopped = true;
				if (reason.StartsWith("exited"))
					_Exited = true;
				int thread = record.Results.GetInt("thread-id", 0);
				if (thread > 0)
					_CurrentThreadId = thread;
				Monitor.PulseAll(_StateLock);
				if (!_Exited && Interlocked.Decrement(ref _SilentStops) >= 0)
					return false;
				Interlocked.Increment(ref _SilentStops);
				return true;
			}
		}

		internal void OnRunStarted()
		{
			lock (_StateLock)
				_Exited = false;
		}

		internal bool WaitForStop(int timeout)
		{
			DateTime deadline = DateTime.Now.AddMilliseconds(timeout);
			lock (_StateLock)
			{
				while (!_Stopped && !GdbHasExited())
				{
					TimeSpan left = deadline - DateTime.Now;
					if (left <= TimeSpan.Zero)
						return false;
					Monitor.Wait(_StateLock, left < TimeSpan.FromMilliseconds(200) ? left : TimeSpan.FromMilliseconds(200));
				}
				return _Stopped;
			}
		}

		/// <summary>
		/// Breakpoints are changed while the program is stopped. A running program is interrupted
		/// for the scope and resumed when it ends, unless stayStopped is set; the front end sees
		/// neither. Null means the program could not be stopped.
		/// </summary>
		public BreakpointUpdateScope BeginBreakpointUpdate(bool stayStopped)
		{
			if (HasExited() || IsStopped())
				return new BreakpointUpdateScope(null);
			Interlocked.Increment(ref _SilentStops);
			if (!TryRunCommand("-exec-interrupt", out _) || !WaitForStop(CommandTimeout))
			{
				Interlocked.Decrement(ref _SilentStops);
				return null;
			}
			return new BreakpointUpdateScope(() =>
			{
				if (stayStopped || HasExited())
					return;
				Interlocked.Increment(ref _SilentResumes);
				if (!TryRunCommand("-exec-continue", out _))
					Interlocked.Decrement(ref _SilentResumes);
			});
		}
	}

	public class BreakpointUpdateScope : IDisposable
	{
		Action _OnEnd;

		internal BreakpointUpdateScope(Action onEnd)
		{
			_OnEnd = onEnd;
		}

		public void Dispose()
		{
			Interlocked.Exchange(ref _OnEnd, null)?.Invoke();
		}
	}

	public class StopInfo
	{
		public int? ProcessId;
	}

	public class StackTraceSettings
	{
		public int MaxFrames;
		public bool BacktracePastMain;
	}

	/// <summary>
	/// The debugged program as gdb sees it: evaluation, memory and instruction decoding.
	/// </summary>
	public class GdbProcess : GdbProcessControl
	{
		internal GdbProcess(Process gdb, SessionLog log)
			: base(gdb, log)
		{
		}

		public StopInfo GetStopInfo()
		{
			StopInfo info = new StopInfo();
			if (TryRunCommand("-list-thread-groups", out MIRecord result))
			{
				foreach (MIValue.Tuple group in result.Results.GetList("groups")?.Items ?? new List<MIValue>())
				{
					ulong pid = 0;
					if (group.GetULong("pid", ref pid))
					{
						info.ProcessId = (int)pid;
						break;
					}
				}
			}
			return info;
		}

		public bool TryEvaluateULong(string expression, out ulong value, int thread, int frame)
		{
			return TryEvaluate(expression, thread, frame, out value);
		}

		/// <summary>
		/// The size of a variable or type, or of a function's code: gdb's sizeof gives 1 for a
		/// function, so its instructions are measured instead.
		/// </summary>
		public int GetSymbolSize(string symbol, bool isType)
		{
			bool sized = TryEvaluate("sizeof(" + symbol + ")", -1, -1, out ulong size);
			if (!isType && (!sized || size == 1) && TryRunCommand("-data-disassemble -a " + Quote(symbol) + " -- 2", out MIRecord result))
			{
				List<MIValue> instructions = result.Results.GetList("asm_insns")?.Items;
				MIValue.Tuple first = instructions?.Count > 0 ? instructions[0] as MIValue.Tuple : null;
				MIValue.Tuple last = instructions?.Count > 0 ? instructions[instructions.Count - 1] as MIValue.Tuple : null;
				if (first?.GetString("func-name") == symbol && first.GetULong("address").HasValue && last.GetULong("address").HasValue)
					return (int)(last.GetULong("address").Value - first.GetULong("address").Value) + (last.GetString("opcodes") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length;
			}
			return sized ? (int)size : -1;
		}

		/// <summary>
		/// Reads target memory. error is 0 when every byte was read, else the number of bytes that
		/// could not be read.
		/// </summary>
		public byte[] ReadMemory(ulong address, int size, out uint error)
		{
			error = (uint)size;
			if (!TryRunCommand(string.Format("-data-read-memory-bytes 0x{0:x} {1}", address, size), out MIRecord result))
				return null;
			List<byte> data = new List<byte>();
			foreach (MIValue.Tuple block in result.Results.GetList("memory")?.Items ?? new List<MIValue>())
			{
				ulong begin = block.GetULong("begin") ?? 0;
				if (begin != address + (ulong)data.Count)
					break;
				string contents = block.GetString("contents") ?? "";
				for (int i = 0; i + 1 < contents.Length; i += 2)
					data.Add(byte.Parse(contents.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
			}
			error = (uint)(size - data.Count);
			return data.ToArray();
		}

		public bool WriteMemory(ulong address, byte[] data, int size)
		{
			StringBuilder hex = new StringBuilder();
			for (int i = 0; i < size; i++)
				hex.Append(data[i].ToString("x2", CultureInfo.InvariantCulture));
			return TryRunCommand(string.Format("-data-write-memory-bytes 0x{0:x} {1}", address, hex), out _);
		}

		public void ConfigureStackTrace(StackTraceSettings settings)
		{
			if (settings == null)
				return;
			TryRunCommand("-gdb-set backtrace past-main " + (settings.BacktracePastMain ? "on" : "off"), out _);
			TryRunCommand("-gdb-set backtrace limit " + (settings.MaxFrames > 0 ? settings.MaxFrames.ToString(CultureInfo.InvariantCulture) : "unlimited"), out _);
		}

		/// <summary>
		/// Decodes up to count instructions from an address. Each entry holds the address of the
		/// instruction (in both StackPointer and ReturnAddress) and its text.
		/// </summary>
		public ReconstructedFrame[] ReconstructStackFrames(ulong address, int count)
		{
			if (count <= 0)
				return new ReconstructedFrame[0];
			if (!TryRunCommand(string.Format("-data-disassemble -s 0x{0:x} -e 0x{1:x} -- 0", address, address + (ulong)count * 16), out MIRecord result))
				return null;
			List<ReconstructedFrame> frames = new List<ReconstructedFrame>();
			foreach (MIValue.Tuple instruction in result.Results.GetList("asm_insns")?.Items ?? new List<MIValue>())
			{
				ulong? at = instruction.GetULong("address");
				if (!at.HasValue)
					continue;
				frames.Add(new ReconstructedFrame { StackPointer = at.Value, ReturnAddress = at.Value, CodeLocation = instruction.GetString("inst") });
				if (frames.Count == count)
					break;
			}
			return frames.ToArray();
		}

		public IEnumerable<string> GetLogFiles()
		{
			return Log.GetLogFiles();
		}

		public struct ReconstructedFrame
		{
			public ulong StackPointer;
			public ulong ReturnAddress;
			public string CodeLocation;
		}
	}
}
