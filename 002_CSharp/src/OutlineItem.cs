using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;

/// <summary>
/// A foldable range of an outline node, with the title and the placeholder shown when it is
/// folded.
/// </summary>
public struct OutlineItem
{
	public string Title;
	public string Placeholder;
	public SourceRange Range;
	public ISemanticOutlineNode Node;

	/// <summary>
	/// False for the default item that a node without a foldable range returns.
	/// </summary>
	public bool eul2() => Node != null;
}
