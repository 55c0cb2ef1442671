/// <summary>A class representing an optional ULong, which is used to represent addresses optionally</summary>
public class AddressLocation : IOffsetHolder
{
	private readonly ulong? address;
	public AddressLocation(ulong? value) { address = value; }
	public ulong? Address { get { return address; } }
	public override string ToString()
	{
		return Address.HasValue ? string.Format("0x{0:X8}", Address.Value) : "(none)";
	}
	/// <summary>
	/// Create returns null for no address, while the constructor accepts null and prints "(none)".
	/// </summary>
	public static AddressLocation Create(ulong? value) { return value.HasValue ? new AddressLocation(value) : null; }
}
