/*
 * Enumerates C# token categories; ValueCount equals the number of members before it.
 */
namespace Dravidor.LanguageDriver.CSharp
{
	public enum CSharpTokenType
	{
		None,
		Identifier,
		Operator,
		Keyword,
		Literal,
		Comment,
		Type,
		Method,
		ValueCount,
	}
}
