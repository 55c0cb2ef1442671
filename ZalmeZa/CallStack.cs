/// <summary>
/// The call stack of a stopped thread.
/// </summary>
public class CallStack
{
}
