/// <summary>
/// The base of the pipeline stages; it adds no members of its own.
/// </summary>
public interface IPipelineStageBase
{
}
