/// <summary>
/// Pairs a target CheckedNode with a display label.
/// </summary>
public struct SourceLink
{
	public readonly CheckedNode Target;
	public readonly string Label;

	public SourceLink(CheckedNode target, string label)
	{
		Target = target;
		Label = label;
	}
}
