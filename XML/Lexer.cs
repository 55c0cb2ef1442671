using System;
using System.Collections.Generic;

/// <summary>
/// Splits one line of C-like text (JSON and its relatives) into tokens. Blanks give no token. A
/// block comment left open at the end of a line is handed to the next line through the state.
/// </summary>
class Lexer
{
	public enum TokenType
	{
		Default,
		Identifier,
		Keyword,
		Number,
		String,
		Operator,
		Punctuation,
		Comment,
		MultiLineComment,
		Error,
	}

	public struct LexToken
	{
		public readonly TokenType Type;
		public readonly int Start;
		public readonly int End;

		public LexToken(TokenType type, int start, int end)
		{
			Type = type;
			Start = start;
			End = end;
		}

		/// <summary>
		/// Null when there is no line.
		/// </summary>
		public string GetText(string line) => line?.Substring(Start, End - Start);

		public override string ToString() => $"[{Start}..{End}, {Type}]";
	}

	readonly HashSet<string> _Keywords;
	readonly string _OperatorChars;

	/// <summary>
	/// Without keywords every word is an identifier; without operator characters every other sign
	/// is punctuation.
	/// </summary>
	public Lexer(string[] keywords, string operatorChars, bool caseInsensitiveKeywords)
	{
		_Keywords = new HashSet<string>(keywords ?? new string[0], caseInsensitiveKeywords ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
		_OperatorChars = operatorChars ?? "";
	}

	/// <summary>
	/// Tokenizes line from offset on. state is MultiLineComment while a block comment is open and
	/// Default otherwise.
	/// </summary>
	public IEnumerable<LexToken> Tokenize(string line, ref TokenType state, int offset)
	{
		var result = new List<LexToken>();
		int pos = offset;
		if (state == TokenType.MultiLineComment)
		{
			int end = line.IndexOf("*/", pos, StringComparison.Ordinal);
			if (end < 0)
			{
				if (line.Length > pos)
					result.Add(new LexToken(TokenType.MultiLineComment, pos, line.Length));
				return result;
			}
			result.Add(new LexToken(TokenType.MultiLineComment, pos, end + 2));
			pos = end + 2;
			state = TokenType.Default;
		}

		while (pos < line.Length)
		{
			char ch = line[pos];
			int start = pos;
			if (char.IsWhiteSpace(ch))
			{
				pos++;
				continue;
			}
			if (ch == '/' && pos + 1 < line.Length && line[pos + 1] == '/')
			{
				result.Add(new LexToken(TokenType.Comment, pos, line.Length));
				break;
			}
			if (ch == '/' && pos + 1 < line.Length && line[pos + 1] == '*')
			{
				int end = line.IndexOf("*/", pos + 2, StringComparison.Ordinal);
				if (end < 0)
				{
					result.Add(new LexToken(TokenType.MultiLineComment, pos, line.Length));
					state = TokenType.MultiLineComment;
					break;
				}
				pos = end + 2;
				result.Add(new LexToken(TokenType.MultiLineComment, start, pos));
				continue;
			}
			if (ch == '"' || ch == '\'')
			{
				// A string runs to its closing quote, skipping escaped characters; one left open
				// ends at the end of the line as an error.
				pos++;
				while (pos < line.Length && line[pos] != ch)
					pos += line[pos] == '\\' ? 2 : 1;
				if (pos < line.Length)
					result.Add(new LexToken(TokenType.String, start, ++pos));
				else
					result.Add(new LexToken(TokenType.Error, start, pos = line.Length));
				continue;
			}
			if (char.IsDigit(ch) || (ch == '-' && pos + 1 < line.Length && char.IsDigit(line[pos + 1])))
			{
				pos++;
				while (pos < line.Length && (char.IsLetterOrDigit(line[pos]) || line[pos] == '.' || ((line[pos] == '+' || line[pos] == '-') && (line[pos - 1] == 'e' || line[pos - 1] == 'E'))))
					pos++;
				result.Add(new LexToken(TokenType.Number, start, pos));
				continue;
			}
			if (char.IsLetter(ch) || ch == '_' || ch == '$')
			{
				while (pos < line.Length && (char.IsLetterOrDigit(line[pos]) || line[pos] == '_' || line[pos] == '$'))
					pos++;
				var word = line.Substring(start, pos - start);
				result.Add(new LexToken(_Keywords.Contains(word) ? TokenType.Keyword : TokenType.Identifier, start, pos));
				continue;
			}
			pos++;
			result.Add(new LexToken(_OperatorChars.IndexOf(ch) >= 0 ? TokenType.Operator : TokenType.Punctuation, start, pos));
		}
		return result;
	}
}
