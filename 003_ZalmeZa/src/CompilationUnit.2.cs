
partial class CompilationUnit
{
	public interface IDieVisitor
	{
		VisitFlags GetFlags(DwarfConstants.dwarf_tag entryType);

		IDieNode Enter(long offset, long topLevelOffset, DebugEntry item, IDieNode parent);
	}

	public enum VisitFlags
	{
		None = 0,
		IncludeChildren = 1,
		SkipEntry = 2,
		StopWalk = 4,
	}
}
