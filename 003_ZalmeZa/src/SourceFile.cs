/// <summary>
/// A source file of a symbol: its index in the file table of the unit's line program (DW_AT_decl_file),
/// zero when the symbol names none. After a table is built, the index is remapped to the shared
/// file numbering.
/// </summary>
public struct SourceFile
{
	public uint Index;

	public static readonly SourceFile None = default(SourceFile);

	public bool IsValid => Index != 0;

	public static SourceFile FromAttribute(CompilationUnit.DebugEntry.DebugAttribute.AddressAttributeBase attribute) => new SourceFile { Index = (uint)attribute.GetAddress() };

	/// <summary>
	/// Moves the index to the one that map gives for it; a null map, or an index outside it, leaves
	/// the index as it is.
	/// </summary>
	public void Remap(int[] map)
	{
		if (map != null && IsValid && Index < map.Length)
			Index = (uint)map[Index];
	}

	public override string ToString() => IsValid ? "file #" + Index : "(no file)";
}
