/// <summary>
/// An entry of the index of frame description entries: the first address that an FDE covers and where the FDE starts in .debug_frame.
/// </summary>
public struct FdeEntry
{
	public readonly ulong Address;
	public readonly long Offset;

	public FdeEntry(ulong address, long offset)
	{
		Address = address;
		Offset = offset;
	}
}
