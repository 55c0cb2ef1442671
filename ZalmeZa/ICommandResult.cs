/// <summary>
/// The details that the debugger gives for one disassembled instruction, loaded after the instruction itself.
/// </summary>
public struct ICommandResult
{
	public readonly string Text;

	public ICommandResult(string text)
	{
		Text = text;
	}

	public override string ToString() => Text;
}
