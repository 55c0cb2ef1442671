/// <summary>
/// The options that a breakpoint is created with.
/// </summary>
public class BreakpointOptions
{
}
