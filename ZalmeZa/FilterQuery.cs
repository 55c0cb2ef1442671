/*
 * Holds filter text, the source range it came from, and a required flag.
 */
using ZalmeZa.Editor.Coordinates;

public struct FilterQuery
{
	public string Text;

	public SourceRange Range;

	public readonly bool IsRequired;

	public FilterQuery(string an, SourceRange cs, bool isRequired)
	{
		Text = an;
		Range = cs;
		IsRequired = isRequired;
	}
}
