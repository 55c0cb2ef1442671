/// <summary>
/// Is told when a range of text moves.
/// </summary>
public interface IChangeListener2
{
	void OnTextMoved(SourceCoordinates start, SourceCoordinates end, SourceCoordinates target);

	public enum ChangeMode
	{
		Default,
	}
}
