namespace MeldeTia.BinaryFiles
{
	public static class HexEditControlWrapper
	{
		/// <summary>
		/// Memory that the hex editor shows, from a start address.
		/// </summary>
		public abstract class SafeMemoryMappedFile
		{
			public abstract ulong BaseAddress { get; }
		}
	}

	/// <summary>
	/// Target memory from an address, for the "View as Bytes" detail.
	/// </summary>
	public class MemoryRange : HexEditControlWrapper.SafeMemoryMappedFile
	{
		readonly ulong _Address;

		public MemoryRange(ulong address)
		{
			_Address = address;
		}

		public override ulong BaseAddress => _Address;

		public static MemoryRange TryCreateMemoryMap(ulong? address)
		{
			return address.HasValue ? new MemoryRange(address.Value) : null;
		}
	}
}
