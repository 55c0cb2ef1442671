/// <summary>
/// A section of an ELF file as a symbol table keeps it: its name, the address it is linked at, and
/// the address it was loaded at when that differs.
/// </summary>
public class SectionWrapper
{
	public readonly string Name;
	public readonly ulong Address;
	public readonly ulong Size;
	public ulong LoadBaseAddress;

	public SectionWrapper(ElfReader.ElfSection section)
		: this(section.SectionName, section.Address, section.Size, section.Address)
	{
	}

	public SectionWrapper(string name, ulong address, ulong size, ulong loadBaseAddress)
	{
		Name = name;
		Address = address;
		Size = size;
		LoadBaseAddress = loadBaseAddress;
	}

	/// <summary>
	/// What a linked address inside this section moves by when it is loaded.
	/// </summary>
	public ulong Delta => LoadBaseAddress - Address;

	public bool Contains(ulong address) => address >= Address && address - Address < Size;

	public override string ToString() => string.Format("{0} @0x{1:x}", Name, LoadBaseAddress);
}
