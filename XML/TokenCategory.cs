/// <summary>
/// Lists eight broad token categories, with Default as the zero value.
/// </summary>
enum TokenCategory
{
	Default,
	Identifier,
	Keyword,
	Literal,
	Operator,
	Punctuation,
	Comment,
	Whitespace,
}
