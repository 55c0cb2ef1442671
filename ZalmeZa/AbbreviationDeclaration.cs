/// <summary>
/// An abbreviation that the reader knows without a .debug_abbrev table. None is predefined: every
/// unit names the table of its own abbreviations.
/// </summary>
public class AbbreviationDeclaration
{
	public DwarfConstants.dwarf_tag Tag;
	public bool HasChildren;
	public AbbrevTable.FlatAttribute[] Attributes;

	public static AbbreviationDeclaration[] CreateDefaults() => new AbbreviationDeclaration[0];
}
