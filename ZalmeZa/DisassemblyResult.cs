/// <summary>
/// The instructions that one disassembly fetch returned.
/// </summary>
public class DisassemblyResult
{
	public readonly ICommandSpec[] Instructions;

	public DisassemblyResult(ICommandSpec[] instructions)
	{
		Instructions = instructions;
	}
}
