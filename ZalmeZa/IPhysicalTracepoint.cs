/// <summary>
/// A tracepoint as it is placed in the target.
/// </summary>
public interface IPhysicalTracepoint
{
}
