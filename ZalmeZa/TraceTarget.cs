/// <summary>
/// The target that a trace channel is made for.
/// </summary>
public class TraceTarget
{
}
