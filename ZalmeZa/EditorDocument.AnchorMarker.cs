public partial class EditorDocument
{
	private partial class EditorLine
	{
		/// <summary>
		/// A marker that a line-tokenized handler placed on a line; the line keeps it until the
		/// next tokenization replaces it.
		/// </summary>
		internal interface IAnchorMarker : ITextAnchor
		{
		}
	}
}
