/// <summary>
/// Where in the target a memory or disassembly request starts.
/// </summary>
public abstract class DocumentRequest2
{
	/// <summary>
	/// A request that starts at a known address.
	/// </summary>
	public sealed class AddressSource : DocumentRequest2
	{
		public readonly IOffsetHolder Anchor;

		public AddressSource(IOffsetHolder anchor)
		{
			Anchor = anchor;
		}

		public override string ToString() => Anchor?.ToString();
	}
}
