/// <summary>
/// The state of a breakpoint.
/// </summary>
public class BreakpointState
{
}
