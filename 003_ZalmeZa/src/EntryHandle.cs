/// <summary>
/// One entry of a symbol table: the table and the entry's index in it. The default handle names
/// no entry.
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

	public ulong Address => Table.GetEntryAddress(Index);

	public override string ToString() => IsValid ? Table.Name + "#" + Index : "(none)";
}
