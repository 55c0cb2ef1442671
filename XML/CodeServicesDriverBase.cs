/// <summary>
/// Base of the outline parsers that the editor runs as background outline computations.
/// </summary>
public abstract class CodeServicesDriverBase
{
	public abstract IOutlineComputation<SemanticOutlineRequest.Result> CreateSession(SemanticOutlineRequest.Arguments args);
}

public interface IOutlineComputation<T>
{
	T Compute(TaskControl taskControl);
}
