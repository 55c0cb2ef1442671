/// <summary>
/// A function as its debug info describes it: its name, where it is declared and where its code
/// starts. ReadyForUse is false for a function whose debug info names no code of its own.
/// </summary>
public class FunctionSymbol
{
	public readonly string Name;
	public readonly string FileName;
	public readonly int Line;
	public readonly ulong Address;
	public readonly ulong Size;

	public FunctionSymbol(string name, string fileName, int line, ulong address, ulong size)
	{
		Name = name;
		FileName = fileName;
		Line = line;
		Address = address;
		Size = size;
	}

	public bool ReadyForUse => Address != 0 && Address != SymbolTable.InvalidAddress;

	public override string ToString() => string.Format("{0} ({1}:{2})", Name, FileName, Line);
}
