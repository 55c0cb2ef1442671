/// <summary>
/// An inlined call site of a function: the unit's symbol table, the offset of the scope that was
/// inlined and the offset of the inlined subroutine entry, both in the unit's debug info.
/// </summary>
public struct AddressRange2
{
	public readonly SymbolTable Table;
	public readonly int ScopeOffset;
	public readonly int LineOffset;

	public AddressRange2(SymbolTable table, int scopeOffset, int lineOffset)
	{
		Table = table;
		ScopeOffset = scopeOffset;
		LineOffset = lineOffset;
	}

	public override string ToString() => string.Format("{0}: 0x{1:x} in 0x{2:x}", Table?.Name, LineOffset, ScopeOffset);
}
