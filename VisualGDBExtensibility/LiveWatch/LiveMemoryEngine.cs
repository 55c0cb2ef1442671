using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace VisualGDBExtensibility.LiveWatch
{
	public class EngineState : EventArgs
	{
		public enum StateKind
		{
			NotStarted,
			Running,
		}

		public readonly StateKind State;

		public EngineState(StateKind state)
		{
			State = state;
		}
	}

	public class LiveSessionClosedException : Exception
	{
		public LiveSessionClosedException()
			: base("The live watch session has been closed")
		{
		}
	}

	/// <summary>
	/// A debugged target as the live watch sees it.
	/// </summary>
	public abstract class DebugTarget
	{
		public abstract TargetSource GetTargetSource();

		public virtual ILiveWatchPlugin GetLiveWatchPlugin() => null;
	}

	public class ModuleCache
	{
		public string FileName;
		public uint? Checksum;
	}

	/// <summary>
	/// The program that gdb debugs: its live memory and its module.
	/// </summary>
	public class TargetSource
	{
		readonly GdbProcess _Process;
		readonly ModuleCache _ModuleCache = new ModuleCache();
		LiveMemoryManager _LiveMemory;

		public TargetSource(GdbProcess process, string moduleFile)
		{
			_Process = process;
			ModuleFile = moduleFile;
		}

		public readonly string ModuleFile;
		internal GdbProcess Process => _Process;

		public object GetLiveMemory()
		{
			if (_Process == null)
				return null;
			return _LiveMemory ?? (_LiveMemory = new LiveMemoryManager(_Process));
		}

		public ModuleCache GetModuleCache() => _ModuleCache;
	}

	/// <summary>
	/// Reads the memory of the debugged program while it runs. On Linux a running process is read
	/// through /proc/PID/mem; a stopped one through gdb.
	/// </summary>
	public partial class LiveMemoryManager
	{
		readonly MemoryCache _Memory;
		EventHandler<EngineState> _StateChanged;
		EngineState _State;

		internal LiveMemoryManager(GdbProcess process)
		{
			_Memory = new MemoryCache(process, process.GetStopInfo().ProcessId);
			_State = new EngineState(EngineState.StateKind.Running);
		}

		public void AddStateChangedHandler(EventHandler<EngineState> handler)
		{
			_StateChanged += handler;
			handler(this, _State);
		}

		public MemoryCache GetMemoryManager() => _Memory;
	}

	/// <summary>
	/// Target memory reads for one update pass. After StartPrefetching, reads go by whole pages and
	/// a page is read once per pass, so neighbouring variables cost one read.
	/// </summary>
	public class MemoryCache
	{
		const int PageSize = 4096;
		readonly GdbProcess _Process;
		readonly int? _ProcessId;
		readonly Dictionary<ulong, byte[]> _Pages = new Dictionary<ulong, byte[]>();
		bool _Prefetching;

		internal MemoryCache(GdbProcess process, int? processId)
		{
			_Process = process;
			_ProcessId = processId;
		}

		public void StartPrefetching()
		{
			_Prefetching = true;
		}

		internal void BeginPass()
		{
			lock (_Pages)
				_Pages.Clear();
		}

		/// <summary>
		/// The bytes at an address, or null when they cannot be read now.
		/// </summary>
		public byte[] Read(ulong address, int size)
		{
			if (!_Prefetching)
				return ReadTarget(address, size);
			byte[] result = new byte[size];
			for (int done = 0; done < size;)
			{
				ulong at = address + (ulong)done;
				ulong page = at - at % PageSize;
				byte[] data;
				lock (_Pages)
				{
					if (!_Pages.TryGetValue(page, out data))
						_Pages[page] = data = ReadTarget(page, PageSize);
				}
				if (data == null)
					return ReadTarget(address, size);
				int offset = (int)(at - page);
				int count = Math.Min(size - done, PageSize - offset);
				Array.Copy(data, offset, result, done, count);
				done += count;
			}
			return result;
		}

		byte[] ReadTarget(ulong address, int size)
		{
			if (_Process.HasExited())
				return null;
			if (_Process.IsStopped())
			{
				byte[] data = _Process.ReadMemory(address, size, out uint error);
				return error == 0 ? data : null;
			}
			string file = _ProcessId.HasValue ? "/proc/" + _ProcessId.Value.ToString(CultureInfo.InvariantCulture) + "/mem" : null;
			if (file == null || !File.Exists(file))
				return null;
			try
			{
				using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read))
				{
					stream.Seek((long)address, SeekOrigin.Begin);
					byte[] data = new byte[size];
					int read = 0;
					while (read < size)
					{
						int count = stream.Read(data, read, size - read);
						if (count <= 0)
							return null;
						read += count;
					}
					return data;
				}
			}
			catch (IOException)
			{
				return null;
			}
			catch (UnauthorizedAccessException)
			{
				return null;
			}
		}

		/// <summary>
		/// Writes go through gdb, which writes a running program only where its target allows.
		/// </summary>
		public bool Write(ulong address, byte[] data)
		{
			BeginPass();
			return _Process.WriteMemory(address, data, data.Length);
		}
	}

	public class PinnedVariableExpression
	{
		public readonly string AsEntered;
		public readonly string Type;

		public PinnedVariableExpression(string asEntered, string type)
		{
			AsEntered = asEntered;
			Type = type;
		}
	}

	/// <summary>
	/// A variable at a fixed address, which the live watch reads without stopping the program.
	/// </summary>
	public interface IPinnedVariable
	{
		string UserFriendlyName { get; }
		PinnedVariableExpression Expression { get; }
		string Type { get; }
		ulong Address { get; }
		ulong Size { get; }
	}

	public class PinnedVariable : IPinnedVariable
	{
		public PinnedVariable(PinnedVariableExpression expression, string type, ulong address, ulong size)
		{
			Expression = expression;
			Type = type;
			Address = address;
			Size = size;
		}

		public string UserFriendlyName => Expression.AsEntered;
		public PinnedVariableExpression Expression { get; }
		public string Type { get; }
		public ulong Address { get; }
		public ulong Size { get; }
	}

	/// <summary>
	/// A variable read from the debug information of the program.
	/// </summary>
	public class DebugVariable : PinnedVariable
	{
		public DebugVariable(PinnedVariableExpression expression, string type, ulong address, ulong size)
			: base(expression, type, address, size)
		{
		}
	}

	/// <summary>
	/// A memory range watched by address.
	/// </summary>
	public class NodeRequest
	{
		public readonly string Expression;
		public readonly ulong BaseAddress;
		public readonly int Size;
		public readonly bool IsLittleEndian;

		public NodeRequest(string expression, ulong baseAddress, int size, bool isLittleEndian)
		{
			Expression = expression;
			BaseAddress = baseAddress;
			Size = size;
			IsLittleEndian = isLittleEndian;
		}

		public string GetDescription()
		{
			return Expression ?? string.Format("0x{0:x} ({1} bytes)", BaseAddress, Size);
		}
	}

	/// <summary>
	/// Evaluates watch expressions through gdb into pinned variables: their address, type and
	/// size.
	/// </summary>
	public class ExpressionEngine
	{
		readonly GdbProcess _Process;

		internal ExpressionEngine(GdbProcess process)
		{
			_Process = process;
		}

		public IPinnedVariable Evaluate(PinnedVariableExpression expression)
		{
			string text = expression.AsEntered;
			if (!_Process.TryEvaluateULong("&(" + text + ")", out ulong address, -1, -1) || !_Process.TryEvaluateULong("sizeof(" + text + ")", out ulong size, -1, -1))
				return null;
			string type = expression.Type;
			if (type == null && _Process.TryRunCommand("-var-create - * " + GdbCommandRunner.Quote(text), out MIRecord result))
			{
				type = result.Results.GetString("type");
				_Process.TryRunCommand("-var-delete " + result.Results.GetString("name"), out _);
			}
			return new PinnedVariable(expression, type, address, size);
		}

		public IPinnedVariable EvaluateRange(NodeRequest request)
		{
			return new PinnedVariable(new PinnedVariableExpression(request.GetDescription(), null), "unsigned char [" + request.Size.ToString(CultureInfo.InvariantCulture) + "]", request.BaseAddress, (ulong)request.Size);
		}
	}

	/// <summary>
	/// The global variables of the program, from its debug information.
	/// </summary>
	public class SymbolStore
	{
		protected readonly GdbProcess process;
		readonly ExpressionEngine _Engine;
		List<IPinnedVariable> _Variables;
		EventHandler _ModuleListChanged;

		internal SymbolStore(GdbProcess process, ExpressionEngine engine)
		{
			this.process = process;
			_Engine = engine;
		}

		public virtual IEnumerable<IPinnedVariable> TopLevelVariables
		{
			get
			{
				if (_Variables == null)
					_Variables = ListGlobals();
				return _Variables;
			}
		}

		List<IPinnedVariable> ListGlobals()
		{
			List<IPinnedVariable> variables = new List<IPinnedVariable>();
			if (!process.TryRunCommand("-symbol-info-variables", out MIRecord result))
				return variables;
			foreach (MIValue.Tuple file in result.Results.GetList("symbols.debug")?.Items ?? new List<MIValue>())
			{
				foreach (MIValue.Tuple symbol in file.GetList("symbols")?.Items ?? new List<MIValue>())
				{
					IPinnedVariable variable = _Engine.Evaluate(new PinnedVariableExpression(symbol.GetString("name"), symbol.GetString("type")));
					if (variable != null)
						variables.Add(variable);
				}
			}
			return variables;
		}

		/// <summary>
		/// A global variable named by the expression, or null for any other expression.
		/// </summary>
		public IPinnedVariable TryEvaluate(PinnedVariableExpression expression)
		{
			return TopLevelVariables.FirstOrDefault(v => v.UserFriendlyName == expression.AsEntered);
		}

		public void AddModuleListChangedHandler(EventHandler handler)
		{
			_ModuleListChanged += handler;
		}

		protected void Reload()
		{
			_Variables = null;
			_ModuleListChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// The symbols of one module file.
	/// </summary>
	public class ModuleSource : SymbolStore
	{
		public readonly string FileName;

		internal ModuleSource(GdbProcess process, ExpressionEngine engine, string fileName)
			: base(process, engine)
		{
			FileName = fileName;
		}

		/// <summary>
		/// CRC-32 of the module file.
		/// </summary>
		public uint? ComputeChecksum()
		{
			if (FileName == null || !File.Exists(FileName))
				return null;
			uint crc = 0xFFFFFFFF;
			foreach (byte b in File.ReadAllBytes(FileName))
			{
				crc ^= b;
				for (int i = 0; i < 8; i++)
					crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
			}
			return ~crc;
		}
	}

	/// <summary>
	/// A module whose globals are listed only once LoadAll asks for them, as listing them reads
	/// every global of the program.
	/// </summary>
	public class GlobalsEngine : ModuleSource
	{
		bool _Loaded;

		internal GlobalsEngine(GdbProcess process, ExpressionEngine engine, string fileName)
			: base(process, engine, fileName)
		{
		}

		public override IEnumerable<IPinnedVariable> TopLevelVariables => _Loaded ? base.TopLevelVariables : new IPinnedVariable[0];

		public void LoadAll(object progress)
		{
			_Loaded = true;
			Reload();
		}
	}

	/// <summary>
	/// The live watch's view of one debug session: its memory, symbols and expression engine.
	/// </summary>
	public class DebugSession : IDisposable
	{
		readonly GlobalsEngine _Symbols;

		DebugSession(TargetSource source, MemoryCache memory)
		{
			Memory = memory;
			Engine = new ExpressionEngine(source.Process);
			_Symbols = new GlobalsEngine(source.Process, Engine, source.ModuleFile);
		}

		public static DebugSession Create(TargetSource source, MemoryCache memory)
		{
			return new DebugSession(source, memory);
		}

		public readonly MemoryCache Memory;
		public readonly ExpressionEngine Engine;
		public SymbolStore Symbols => _Symbols;

		public SymbolStore GetSymbolStore() => _Symbols;

		public void Dispose()
		{
		}
	}

	public struct LiveWatchNodeOptions
	{
	}

	public static class ExpressionEngineExtensions
	{
		public static ILiveWatchNode CreateLiveWatchNode(IPinnedVariable variable, DebugSession session, LiveWatchNodeOptions options, int radix)
		{
			if (variable == null || session == null)
				return null;
			return new ExpressionLiveNode(variable, session.Memory, radix);
		}
	}

	/// <summary>
	/// A variable read from memory on every update: integers and pointers by their type, anything
	/// else as bytes.
	/// </summary>
	public class ExpressionLiveNode : IScalarLiveWatchNode, ILiveWatchNodeWithSize, IBackgroundTaskBasedLiveWatchNode
	{
		readonly IPinnedVariable _Variable;
		readonly MemoryCache _Memory;
		readonly int _Radix;
		LiveWatchNodeSuspendState _SuspendState;

		public ExpressionLiveNode(IPinnedVariable variable, MemoryCache memory, int radix)
		{
			_Variable = variable;
			_Memory = memory;
			_Radix = radix;
		}

		public string UniqueID => _Variable.Expression.AsEntered;
		public string Name => _Variable.UserFriendlyName;
		public string RawType => _Variable.Type;
		public LiveWatchCapabilities Capabilities => IsScalar ? LiveWatchCapabilities.NeedsValueManipulation | LiveWatchCapabilities.CanChangeValueForced : LiveWatchCapabilities.None;
		public LiveWatchPhysicalLocation Location => new LiveWatchPhysicalLocation { Address = _Variable.Address };
		public long? Size => (long)_Variable.Size;
		public IPinnedVariable Variable => _Variable;
		public ILiveWatchFormatter[] SupportedFormatters => new ILiveWatchFormatter[0];
		public ILiveWatchFormatter SelectedFormatter { get; set; }

		bool IsPointer => (_Variable.Type ?? "").Contains("*");
		bool IsScalar => (_Variable.Size == 1 || _Variable.Size == 2 || _Variable.Size == 4 || _Variable.Size == 8) && !(_Variable.Type ?? "").Contains("[") && !(_Variable.Type ?? "").StartsWith("struct") && !(_Variable.Type ?? "").StartsWith("union");
		bool IsSigned => !IsPointer && !(_Variable.Type ?? "").Contains("unsigned") && !(_Variable.Type ?? "").Contains("bool");

		public bool IsBusy() => false;

		public LiveWatchNodeState UpdateState(LiveWatchUpdateContext context)
		{
			if (_SuspendState.IsSuspended)
				return null;
			byte[] data = _Memory.Read(_Variable.Address, (int)_Variable.Size);
			if (data == null)
				return new LiveWatchNodeState { Icon = LiveWatchNodeIcon.Error, Value = "Cannot read memory at " + string.Format("0x{0:x}", _Variable.Address) };
			if (!IsScalar)
				return new LiveWatchNodeState { Icon = LiveWatchNodeIcon.Variable, Value = string.Join(" ", data.Select(b => b.ToString("x2"))) };

			ulong value = 0;
			for (int i = data.Length - 1; i >= 0; i--)
				value = (value << 8) | data[i];
			string text;
			if (IsPointer || _Radix == 16)
				text = "0x" + value.ToString("x", CultureInfo.InvariantCulture);
			else if (IsSigned)
				text = (data.Length == 8 ? (long)value : data.Length == 4 ? (int)value : data.Length == 2 ? (short)value : (sbyte)value).ToString(CultureInfo.InvariantCulture);
			else
				text = value.ToString(CultureInfo.InvariantCulture);
			return new DebuggerValueLiveWatchState { Icon = LiveWatchNodeIcon.Variable, Value = text, RawValue = value };
		}

		public ILiveWatchNode[] GetChildren(LiveWatchChildrenRequestReason reason) => null;

		public void SetSuspendState(LiveWatchNodeSuspendState state)
		{
			_SuspendState = state;
		}

		/// <summary>
		/// Writes an integer in the size of the variable, little-endian.
		/// </summary>
		public void SetValueAsString(string value)
		{
			if (!IsScalar || !MIValue.TryParseULong(value, out ulong parsed))
				throw new FormatException("Cannot set '" + Name + "' to '" + value + "'");
			byte[] data = new byte[_Variable.Size];
			for (int i = 0; i < data.Length; i++)
				data[i] = (byte)(parsed >> (8 * i));
			if (!_Memory.Write(_Variable.Address, data))
				throw new IOException("Cannot write memory at " + string.Format("0x{0:x}", _Variable.Address));
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// A node that shows a value derived from other nodes.
	/// </summary>
	public abstract class DerivedLiveNode : ILiveWatchNode
	{
		public abstract string UniqueID { get; }
		public abstract string Name { get; }
		public abstract string RawType { get; }
		public abstract LiveWatchCapabilities Capabilities { get; }
		public abstract LiveWatchPhysicalLocation Location { get; }
		public abstract LiveWatchNodeState UpdateState(LiveWatchUpdateContext context);
		public abstract ILiveWatchNode[] GetChildren(LiveWatchChildrenRequestReason reason);
		public abstract void SetSuspendState(LiveWatchNodeSuspendState state);
		public abstract void SetValueAsString(string value);
		public abstract void Dispose();
	}

	/// <summary>
	/// Runs the background half of the periodic updates on a thread of its own: every watched item
	/// reads its node, then the update callbacks run.
	/// </summary>
	public class VariableUpdater : IDisposable
	{
		readonly LiveMemoryManager _Memory;
		readonly DebugSession _Session;
		readonly Thread _Thread;
		readonly AutoResetEvent _Wake = new AutoResetEvent(false);
		IPeriodicallyUpdatedItem[] _Items;
		Action _Callbacks;
		bool _Disposed;
		int _Passes;

		public VariableUpdater(LiveMemoryManager memory, DebugSession session, object options, object progress)
		{
			_Memory = memory;
			_Session = session;
			_Thread = new Thread(Run) { IsBackground = true, Name = "Live watch updater" };
			_Thread.Start();
		}

		public void AddUpdateCallback(Action callback)
		{
			_Callbacks += callback;
		}

		public void UpdateVariables(IPeriodicallyUpdatedItem[] items)
		{
			Volatile.Write(ref _Items, items);
			_Wake.Set();
		}

		void Run()
		{
			while (_Wake.WaitOne() && !Volatile.Read(ref _Disposed))
			{
				_Session.Memory.BeginPass();
				foreach (IPeriodicallyUpdatedItem item in Volatile.Read(ref _Items) ?? new IPeriodicallyUpdatedItem[0])
					item.PerformPeriodicUpdatesFromBackgroundThread();
				_Callbacks?.Invoke();
				Interlocked.Increment(ref _Passes);
			}
		}

		public string GetStatusText()
		{
			return string.Format("{0} live variables, {1} updates", _Items?.Length ?? 0, Volatile.Read(ref _Passes));
		}

		/// <summary>
		/// The items for a new list of nodes: an existing item is kept for a node it already shows,
		/// a new one is made for any other node, and items for nodes that are gone are disposed.
		/// The list is updated to the new order.
		/// </summary>
		public static List<T2> CreateCorrespondingSortedSubset<T1, T2>(ILiveWatchNode[] nodes, List<T2> items, Func<ILiveWatchNode, T1> create)
			where T1 : T2
			where T2 : class, IPeriodicallyUpdatedItem
		{
			List<T2> result = new List<T2>();
			foreach (ILiveWatchNode node in nodes ?? new ILiveWatchNode[0])
				result.Add(items.FirstOrDefault(i => i.Node == node) ?? create(node));
			foreach (T2 item in items)
				if (!result.Contains(item))
					(item as IDisposable)?.Dispose();
			items.Clear();
			items.AddRange(result);
			return result;
		}

		public static void SyncNodes<T1, T2>(ILiveWatchNode[] nodes, List<T2> items, Func<ILiveWatchNode, T1> create)
			where T1 : T2
			where T2 : class, IPeriodicallyUpdatedItem
		{
			CreateCorrespondingSortedSubset(nodes, items, create);
		}

		public void Dispose()
		{
			Volatile.Write(ref _Disposed, true);
			_Wake.Set();
		}
	}
}
