/// <summary>
/// One symbol of an ELF symbol table: its name, value, size, type and binding, and the section it belongs to.
/// </summary>
public struct ElfSymbol
{
	public string Name;
	public ulong ValueAddress;
	public ulong Size;
	public ElfSymbolType Type;
	public ErrorSeverity Binding;
	public int RecordIndex;
	public int SectionIndex;

	public override string ToString() => string.Format("{0} @0x{1:x} ({2} bytes)", Name, ValueAddress, Size);
}
