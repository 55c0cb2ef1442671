/// <summary>
/// The report that a trace viewing session creates on request.
/// </summary>
public class DefaultContext
{
}
