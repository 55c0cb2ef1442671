/// <summary>
/// An inlined call site of a SymbolTable's function: the offsets of the inlining scope and of the
/// call site's entry.
/// </summary>
public struct InlinedCallSite
{
	public readonly SymbolTable Table;
	public readonly int ScopeOffset;
	public readonly int LineOffset;

	public InlinedCallSite(SymbolTable table, int scopeOffset, int lineOffset)
	{
		Table = table;
		ScopeOffset = scopeOffset;
		LineOffset = lineOffset;
	}
}
