/// <summary>
/// A value that a debugger resolved from an expression.
/// </summary>
public class ResolvedValue
{
}
