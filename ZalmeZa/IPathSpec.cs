/// <summary>
/// Names the frame or scope that an expression is resolved in; the debugger that gets it reads it.
/// </summary>
public interface IPathSpec
{
}
