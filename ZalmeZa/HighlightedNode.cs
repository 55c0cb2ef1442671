/*
 * Passes TextHighlightKind.Normal and the optional name to the EnumFilteredNode constructor.
 */
using ZalmeZa.Tools;

public class HighlightedNode<T> : EnumFilteredNode<T, TextHighlightKind> where T : class, IFlatTreeNode
{
	public HighlightedNode(string name = null)
		: base(TextHighlightKind.Normal, name)
	{
	}
}
