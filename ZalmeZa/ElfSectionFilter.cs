/// <summary>
/// A section of an ELF file and the address it is loaded at, given when that differs from the address the file names.
/// </summary>
public class ElfSectionFilter
{
	public readonly string Name;
	public readonly ulong Address;

	public ElfSectionFilter(string name, ulong address)
	{
		Name = name;
		Address = address;
	}

	public override string ToString() => string.Format("{0} @0x{1:x}", Name, Address);
}
