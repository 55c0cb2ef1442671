using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Told when a piece of text moves, so that it can move the positions it keeps.
/// </summary>
public interface ITextMoveListener
{
	void OnTextMoved(SourceCoordinates start, SourceCoordinates end, SourceCoordinates target);

	/// <summary>
	/// How a position is carried through a text change.
	/// </summary>
	public enum ChangeMode
	{
		Default,
	}
}
