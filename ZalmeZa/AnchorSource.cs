using ZalmeZa.Editor.Coordinates;

/// <summary>
/// A completion handler with an optional position to anchor it.
/// </summary>
public struct AnchorSource
{
    public readonly ICompletionHandler Source;

	public readonly SourceCoordinates? Anchor;

	public AnchorSource(ICompletionHandler a2, SourceCoordinates? a3 = null)
	{
		Source = a2;
		Anchor = a3;
	}
}
