/// <summary>
/// The object whose methods a tool set calls for the tools of a context T.
/// </summary>
public interface IHandlerBase<T>
{
}
