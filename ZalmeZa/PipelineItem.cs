/// <summary>
/// One item pushed through a pipeline.
/// </summary>
public class PipelineItem
{
}
