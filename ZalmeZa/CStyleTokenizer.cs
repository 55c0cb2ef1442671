using System;
using System.Collections.Generic;

/// <summary>
/// Splits C-style text (C, C++, JSON, tracepoint expressions) into tokens, one line at a time. The
/// state passed by ref carries a block comment, or a string literal when multiLineStrings is set,
/// into the next line.
/// </summary>
public partial class CStyleTokenizer
{
	public enum TokenType
	{
		Whitespace,
		Comment,
		Identifier,
		Bracket,
		Operator,
		StringLiteral,
		PreprocessorDirective,
	}

	public struct Token
	{
		public TokenType Type;
		public int StartPosition;
		public int EndPosition;

		public Token(TokenType type, int start, int end)
		{
			Type = type;
			StartPosition = start;
			EndPosition = end;
		}

		public int Length => EndPosition - StartPosition;

		public string GetText(string line) => line.Substring(StartPosition, Length);

		public override string ToString() => Type + " [" + StartPosition + ", " + EndPosition + ")";
	}

	readonly Func<char, bool> _IsIdentifierChar;
	readonly string _LineCommentStart;
	readonly bool _MultiLineStrings;

	/// <summary>
	/// Null arguments select the C defaults: IsIdentifierChar and "//".
	/// </summary>
	public CStyleTokenizer(Func<char, bool> identifierCharClassifier, string lineCommentStart, bool multiLineStrings)
	{
		_IsIdentifierChar = identifierCharClassifier ?? IsIdentifierChar;
		_LineCommentStart = lineCommentStart ?? "//";
		_MultiLineStrings = multiLineStrings;
	}

	public static bool IsIdentifierChar(char c) => char.IsLetterOrDigit(c) || c == '_';

	public static bool IsWordCharacter(char c) => IsIdentifierChar(c);

	public static bool IsStartingBracket(char c) => c == '(' || c == '[' || c == '{';

	static bool IsBracket(char c) => IsStartingBracket(c) || c == ')' || c == ']' || c == '}';

	/// <summary>
	/// Accepts the identifier characters, so a tracepoint's token stands alone between others.
	/// </summary>
	public static bool DefaultCharClassifierForTracepoints(char c) => IsIdentifierChar(c);

	/// <summary>
	/// Counts the whitespace characters of text from offset on.
	/// </summary>
	public static int CountWhitespace(string text, int offset)
	{
		int count = 0;
		while (offset + count < text.Length && char.IsWhiteSpace(text[offset + count]))
			count++;
		return count;
	}

	/// <summary>
	/// Tokenizes text from startOffset on. state holds the type left open by the previous line
	/// (Comment or StringLiteral) and, on return, what this line leaves open; Whitespace means none.
	/// </summary>
	public Token[] Tokenize(string text, ref TokenType state, int startOffset)
	{
		var result = new List<Token>();
		int pos = startOffset;
		bool codeSeen = false;
		if (state == TokenType.Comment)
			pos = ReadBlockComment(text, pos, result, ref state);
		else if (state == TokenType.StringLiteral)
			pos = ReadString(text, pos, pos, '"', result, ref state);
		else
			state = TokenType.Whitespace;

		while (pos < text.Length && state == TokenType.Whitespace)
		{
			int start = pos;
			char c = text[pos];
			if (char.IsWhiteSpace(c))
			{
				while (pos < text.Length && char.IsWhiteSpace(text[pos]))
					pos++;
				result.Add(new Token(TokenType.Whitespace, start, pos));
				continue;
			}
			if (string.CompareOrdinal(text, pos, _LineCommentStart, 0, _LineCommentStart.Length) == 0)
			{
				result.Add(new Token(TokenType.Comment, start, text.Length));
				break;
			}
			if (c == '/' && pos + 1 < text.Length && text[pos + 1] == '*')
			{
				state = TokenType.Comment;
				pos = ReadBlockComment(text, pos + 2, result, ref state, start);
				continue;
			}
			if (c == '"' || c == '\'')
			{
				pos = ReadString(text, start, pos + 1, c, result, ref state);
				codeSeen = true;
				continue;
			}
			if (c == '#' && !codeSeen)
			{
				pos++;
				while (pos < text.Length && _IsIdentifierChar(text[pos]))
					pos++;
				result.Add(new Token(TokenType.PreprocessorDirective, start, pos));
				codeSeen = true;
				continue;
			}
			codeSeen = true;
			if (char.IsDigit(c))
			{
				// Numbers are identifiers; a fraction and an exponent sign stay in the token.
				pos++;
				while (pos < text.Length && (_IsIdentifierChar(text[pos]) || text[pos] == '.' ||
					((text[pos] == '-' || text[pos] == '+') && (text[pos - 1] == 'e' || text[pos - 1] == 'E') && text[start + 1] != 'x' && text[start + 1] != 'X')))
					pos++;
				result.Add(new Token(TokenType.Identifier, start, pos));
				continue;
			}
			if (_IsIdentifierChar(c))
			{
				while (pos < text.Length && _IsIdentifierChar(text[pos]))
					pos++;
				result.Add(new Token(TokenType.Identifier, start, pos));
				continue;
			}
			result.Add(new Token(IsBracket(c) ? TokenType.Bracket : TokenType.Operator, start, ++pos));
		}
		return result.ToArray();
	}

	int ReadBlockComment(string text, int pos, List<Token> result, ref TokenType state, int start = -1)
	{
		if (start < 0)
			start = pos;
		int end = text.IndexOf("*/", pos, StringComparison.Ordinal);
		if (end < 0)
		{
			if (text.Length > start)
				result.Add(new Token(TokenType.Comment, start, text.Length));
			return text.Length;
		}
		state = TokenType.Whitespace;
		result.Add(new Token(TokenType.Comment, start, end + 2));
		return end + 2;
	}

	int ReadString(string text, int start, int pos, char quote, List<Token> result, ref TokenType state)
	{
		while (pos < text.Length && text[pos] != quote)
			pos += text[pos] == '\\' ? 2 : 1;
		if (pos < text.Length)
		{
			state = TokenType.Whitespace;
			pos++;
		}
		else
		{
			state = _MultiLineStrings && quote == '"' ? TokenType.StringLiteral : TokenType.Whitespace;
			pos = text.Length;
		}
		if (pos > start)
			result.Add(new Token(TokenType.StringLiteral, start, pos));
		return pos;
	}
}
