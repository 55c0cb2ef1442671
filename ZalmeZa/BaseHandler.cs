/// <summary>
/// A listener that a trace viewing session reports to.
/// </summary>
public abstract class BaseHandler
{
}
