/*
 * Status token kinds; the explicit 6 on OutgoingLine equals its implicit position.
 */
namespace ZalmeZa.Tokenizer
{
	public enum StatusTokenType
	{
		None, Error, Warning, Note, CommandLine, Success, OutgoingLine = 6
	}
}
