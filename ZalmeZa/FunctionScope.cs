/// <summary>
/// The scope of one function in a unit's symbol table: the function's debug info entry and the
/// tables that its locals and types are resolved in.
/// </summary>
public class FunctionScope
{
	public readonly DwarfElfFile File;
	public readonly ElfSymbolTable Symbols;
	public readonly DwarfSymbolLocator Locator;
	public readonly SymbolTable Table;
	public readonly int Offset;
	public readonly string Name;
	/// <summary>
	/// The function's frame base is the canonical frame address (its FrameBaseFlag).
	/// </summary>
	public readonly bool FrameBaseIsCfa;

	public FunctionScope(DwarfElfFile file, ElfSymbolTable symbols, DwarfSymbolLocator locator, SymbolTable table, int offset, string name, bool frameBaseIsCfa)
	{
		File = file;
		Symbols = symbols;
		Locator = locator;
		Table = table;
		Offset = offset;
		Name = name;
		FrameBaseIsCfa = frameBaseIsCfa;
	}

	public override string ToString() => Name;
}
