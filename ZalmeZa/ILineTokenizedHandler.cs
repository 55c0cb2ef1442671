/// <summary>
/// Is told each time a line of an editor document is tokenized, and may place anchors on it through the context.
/// </summary>
public interface ILineTokenizedHandler
{
	void OnLineTokenized(SequenceHandlerBase context);
}
