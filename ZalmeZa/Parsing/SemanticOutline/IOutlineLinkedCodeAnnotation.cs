namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// A code annotation attached to an outline node.
	/// </summary>
	public interface IOutlineLinkedCodeAnnotation
	{
	}
}
