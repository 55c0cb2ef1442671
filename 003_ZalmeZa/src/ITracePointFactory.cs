/// <summary>
/// Creates the tracepoint of a selection.
/// </summary>
public interface ITracePointFactory
{
}
