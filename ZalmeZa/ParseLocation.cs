/*
 * Bundles what is known at a request point: the document, the full text, the position, the line
 * index, the token, the token's text and its source.
 */
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Documents;

public struct ParseLocation
{
	public readonly DocumentPath Document;
	public readonly string Text;
	public readonly SourceCoordinates Position;
	public readonly LexToken Token;
	public readonly string TokenText;
	public readonly int LineIndex;
	public readonly IHasPosition Source;

	/// <summary>
	/// The constructor takes lineIndex before token, unlike the field order.
	/// </summary>
	public ParseLocation(DocumentPath document, string text, SourceCoordinates position, int lineIndex, LexToken token, string tokenText, IHasPosition source)
	{
		Document = document;
		Text = text;
		Position = position;
		LineIndex = lineIndex;
		Token = token;
		TokenText = tokenText;
		Source = source;
	}
}
