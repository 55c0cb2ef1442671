/*
 * Pairs a completion handler with an optional source position, which defaults to null.
 */
using ZalmeZa.Editor.Coordinates;

public struct AnchorSource
{
    public readonly ICompletionHandler Source;

	public readonly SourceCoordinates? Anchor;

	public AnchorSource(ICompletionHandler source, SourceCoordinates? anchor = null)
	{
		Source = source;
		Anchor = anchor;
	}
}
