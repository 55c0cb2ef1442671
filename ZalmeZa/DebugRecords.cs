/// <summary>
/// Small value holders passed between debugger components: raw buffers and memory reads with their
/// addresses, plottable values, breakpoint bindings, context holders, step requests and described
/// memory ranges. Most only store their inputs. BreakpointBinding derives an address, and
/// MemoryRange derives an optional size and a display string.
/// </summary>
public record struct SavedRawBuffer(ulong? Address, byte[] Contents);

public record struct MemoryReadResult(IOffsetHolder Start, byte[] Data);

public record struct PlottableValueRecord(ScalarValue Value, ulong? TargetTimestamp = null);

public record struct BreakpointBinding(INamedReference BoundBreakpoint)
{
	/// <summary>
	/// The initializer runs once at construction and yields null when the breakpoint or its Parent
	/// is null.
	/// </summary>
	public readonly ulong? Address = BoundBreakpoint?.Parent?.Address;
}

public class ContextHolder
{
	private readonly IIconSummary _Context;

	public IIconSummary Context { get { return _Context; } }

	public ContextHolder(IIconSummary context)
	{
		_Context = context;
	}

	public class BoundContext : ContextHolder
	{
		private readonly IDebugTarget _Frame;
		private readonly INamedReference _Breakpoint;

		public IDebugTarget Frame { get { return _Frame; } }
		public INamedReference Breakpoint { get { return _Breakpoint; } }

		public BoundContext(IDebugTarget frame, INamedReference breakpoint, IIconSummary context)
			: base(context)
		{
			_Frame = frame;
			_Breakpoint = breakpoint;
		}
	}
}

public struct StepRequest
{
	public readonly TraceMode Target;
	public readonly bool Force;

	public StepRequest(TraceMode target, bool force = false)
	{
		Target = target;
		Force = force;
	}
}

public struct MemoryRange
{
	public MemoryRange(string symbol, ulong? offset, ulong? address, string typeName, int size)
	{
		// Size is set to null first so it is assigned on every path. A size of 0 or below, for
		// example 0, leaves it null.
		Size = null;
		Symbol = symbol;
		Offset = offset;
		Address = address;
		TypeName = typeName;
		if (size > 0)
			Size = size;
	}

	public string Symbol { get; }
	public ulong? Offset { get; }
	public ulong? Address { get; }
	public string TypeName { get; }
	public long? Size { get; }

	public string AddressText
	{
		get
		{
			if (Address.HasValue)
				return string.Format("0x{0:x8}", Address.Value);
			return "???";
		}
	}

	public override string ToString()
	{
		return AddressText;
	}
}
