/// <summary>
/// A source file of a compilation unit, by its index in the unit's line-program file table (the
/// value of DW_AT_decl_file); Remap turns it into the index of a shared file list.
/// </summary>
public struct SourceFile
{
	public uint Index;

	public static readonly SourceFile None = new SourceFile { Index = uint.MaxValue };

	public bool IsValid => Index != uint.MaxValue;

	public static SourceFile FromAttribute(CompilationUnit.DebugEntry.DebugAttribute.AddressAttributeBase attribute)
	{
		return new SourceFile { Index = (uint)attribute.GetAddress() };
	}

	/// <summary>
	/// A null map, or an index that it does not cover, leaves the index as it is.
	/// </summary>
	public void Remap(int[] map)
	{
		if (map != null && IsValid && Index < map.Length)
			Index = (uint)map[Index];
	}

	public override string ToString() => IsValid ? "#" + Index : "(none)";
}
