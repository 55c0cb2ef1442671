/// <summary>
/// One disassembled instruction: its address, its text and its bytes; ToRequest asks for the instructions next to it.
/// </summary>
public interface ICommandSpec
{
	ulong Address { get; }
	IOffsetHolder Location { get; }
	string MnemonicAndArguments { get; }
	string Hex { get; }
	string Text { get; }
	MemoryLocationRequest ToRequest();
}
