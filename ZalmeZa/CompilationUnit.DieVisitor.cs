
partial class CompilationUnit
{
	public interface IDieVisitor
	{
		VisitFlags GetFlags(DwarfConstants.dwarf_tag entryType);

		IDieNode Enter(long offset, long topLevelOffset, DebugEntry item, IDieNode parent);
	}

	/// <summary>
	/// The node that a visitor made for an entry; it is handed back as the parent of the entry's
	/// children.
	/// </summary>
	public interface IDieNode
	{
	}

	public enum VisitFlags
	{
		None = 0,
		IncludeChildren = 1,
		SkipEntry = 2,
		StopWalk = 4,
	}
}
