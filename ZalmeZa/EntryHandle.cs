/// <summary>
/// One entry of a SymbolTable, by its index.
/// </summary>
public struct EntryHandle
{
	public readonly SymbolTable Table;
	public readonly int Index;

	public EntryHandle(SymbolTable table, int index)
	{
		Table = table;
		Index = index;
	}

	public bool IsValid => Table != null;

	public SymbolTable.SymbolEntry Entry => Table.GetEntry(Index);
}
