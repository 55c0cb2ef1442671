/// <summary>
/// Where in the target a memory or disassembly request starts.
/// </summary>
public abstract class MemoryLocationRequest
{
	/// <summary>
	/// A request that starts at a known address.
	/// </summary>
	public sealed class AddressSource : MemoryLocationRequest
	{
		public readonly IOffsetHolder Anchor;

		public AddressSource(IOffsetHolder anchor)
		{
			Anchor = anchor;
		}

		public override string ToString() => Anchor?.ToString();
	}
}
