/// <summary>
/// A code symbol that a command is created for.
/// </summary>
public class CodeSymbol
{
}
