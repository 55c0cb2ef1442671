/// <summary>
/// The handle of a value that a debugger resolved.
/// </summary>
public class ValueHandle
{
}
