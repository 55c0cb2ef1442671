using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;

/// <summary>
/// A fold: the range the editor collapses into Text.
/// </summary>
public struct ElisionInfo
{
	public SourceRange Range;
	public ISemanticOutlineNode Node;
	public string Text;
}
