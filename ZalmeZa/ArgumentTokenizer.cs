/*
 * Splits a script line into typed spans (unquoted words, quoted strings, brackets, separators,
 * comments, bracket arguments) using a per-character kind table plus a small state machine.
 * Tokenize takes the state left by the previous line through its ref parameter and hands back the
 * state for the next one, so strings and bracket arguments can run across line breaks when lines
 * are fed in order. SplitByVariables then cuts a single span into variable and plain pieces. Spans
 * hold only offsets, so the caller keeps the line text to extract them.
 */
using System.Collections.Generic;
using System.Linq;

public class ArgumentTokenizer 
{
	const int CharMask = 0xff;
	/// <summary>
	/// Kind for each char code from 0 to 255; chars outside that range are looked up by their low 8
	/// bits through CharMask.
	/// </summary>
	TokenKind[] charKinds;

	public static bool IsIdentifierChar(char ch)
	{
		if (ch >= '0' && ch <= '9')
			return true;
		if (ch >= 'a' && ch <= 'z')
			return true;
		if (ch >= 'A' && ch <= 'Z')
			return true;
		return ch == '_';
	}

	/// <summary>
	/// 	Initializes a new instance of the <see cref="ArgumentTokenizer"/> class.
	/// </summary>
	public ArgumentTokenizer()
	{
		charKinds = new TokenKind[0x100];
		for (int i = 0; i < charKinds.Length; i++)
			charKinds[i] = TokenKind.Unquoted;
		// Whitespace maps to None, so it ends any unquoted token and is never emitted as a span.
		charKinds[' '] = charKinds['\t'] = charKinds['\r'] = charKinds['\n'] = TokenKind.None;

		foreach (var ch in "|")
			charKinds[ch] = TokenKind.Separator;

		// Each bracket starts its own span even when repeated; see the Bracket case in Tokenize.
		foreach (var ch in "()[]<>")
			charKinds[ch] = TokenKind.Bracket;
		
		charKinds['"'] = TokenKind.DoubleQuoted;
		charKinds['\''] = TokenKind.SingleQuoted;
		charKinds['#'] = TokenKind.Comment;
	}

	public static bool IsCommentKind(TokenKind kind)
	{
		return kind == TokenKind.Comment || kind == TokenKind.BracketArgument || kind == TokenKind.BracketArgumentEnd;
	}

	public static bool IsOpenBracket(char ch)
	{
		return (ch == '(' || ch == '[');
	}

	TokenSpan CreateSpan(TokenKind kind, string text, int start, int end)
	{
		return new TokenSpan { Kind = kind, Start = start, End = end };
	}

	public TokenSpan [] Tokenize(string line, ref TokenKind state)
	{
		List<TokenSpan> result = new List<TokenSpan>();
		result.Capacity = line.Length / 2;
		int tokenStart = 0;
		bool forceStart = false;

		// Only states that can continue past a line end (quoted, escaped quote, comment, bracket
		// argument) are kept on entry; any other incoming state restarts at None.
		switch (state)
		{
		case TokenKind.DoubleQuoted:
		case TokenKind.SingleQuoted:
		case TokenKind.EscapedQuote:
		case TokenKind.Comment:
		case TokenKind.BracketArgument:
			break;
		default:
			state = TokenKind.None;
			break;
		}

		bool shieldingChar = false;

		for (int i = 0; i < line.Length; i++)
		{
			char symbol = line[i];
			var t = charKinds[symbol & CharMask];
			int extraAdvance = 0;
			int endAdvance = 0;
			bool forceStartHere = false;

			// A backslash before a double quote outside strings opens an escaped-quote token and
			// skips the quote via extraAdvance, so that quote is not read as a string opener.
			if (symbol == '\\' && i < line.Length - 1 && line[i + 1] == '"' && state != TokenKind.EscapedQuote && state != TokenKind.DoubleQuoted && state != TokenKind.SingleQuoted)
			{
				t = TokenKind.EscapedQuote;
				extraAdvance = 1;
			}

			if (symbol == '$' && i < line.Length - 1 && line[i + 1] == '<')
				t = TokenKind.Bracket;

			// closing "
			switch(state)
			{
				case TokenKind.SingleQuoted:
				case TokenKind.DoubleQuoted:
				// A quote closes the string only when it is unescaped and of the same kind as the
				// opener; endAdvance keeps the closing quote inside the finished span.
				if (!shieldingChar && (symbol == '\'' || symbol == '"') && ((symbol == '\'') == (state == TokenKind.SingleQuoted)))
				{
					t = TokenKind.None;
					endAdvance = 1;
				}
				else
					t = state;

				// shieldingChar marks that the previous char was an unescaped backslash, so a
				// doubled backslash does not escape what follows it.
				if (symbol == '\\' && !shieldingChar)
					shieldingChar = true;
				else
					shieldingChar = false;
				break;
			case TokenKind.EscapedQuote:
				if (shieldingChar && symbol == '\"')
				{
					t = TokenKind.None;
					endAdvance = 1;
				}
				else
					t = state;

				if (symbol == '\\' && !shieldingChar)
					shieldingChar = true;
				else
					shieldingChar = false;
				break;
			case TokenKind.Comment:
				if (symbol == '\r' || symbol == '\n')
					t = TokenKind.None;
				else
					t = state;
				break;
			case TokenKind.Unquoted:
				// An escaped space or quote stays part of the unquoted word, so a\ b comes out as
				// one span.
				if (shieldingChar && (symbol == ' ' || symbol == '\"' || symbol == '\''))
					// only a token separator can be escaped with a backslash or double quotes
					t = state;

				if (symbol == '\\' && !shieldingChar)
					shieldingChar = true;
				else
					shieldingChar = false;
				break;
			case TokenKind.BracketArgument:
				// A second consecutive ] becomes BracketArgumentEnd, which splits that last ] off
				// as its own span and ends the bracket argument.
				if (i >= 1 && line[i] == ']' && line[i-1] == ']')
					t = TokenKind.BracketArgumentEnd;
				else
					t = state;
				break;
			}

			switch (t)
			{
			case TokenKind.Bracket:
				// Brackets force a boundary even between two identical brackets, except a '<'
				// right after '$', which joins "$<" into one Bracket span.
				if (symbol == '<'&& i != 0 && line[i - 1] == '$') // special case

					forceStart = false;
				else
					forceStartHere = true;
				break;
			case TokenKind.Separator:
				if (symbol == ',')
					forceStartHere = true;
				break;
			case TokenKind.Comment:
				// "#[[" opens a bracket argument instead of a line comment.
				if (state != TokenKind.Comment && i < line.Length - 2 && line[i + 1] == '[' && line[i + 2] == '[')
					t = TokenKind.BracketArgument;
				break;
			}

			// A span closes when the kind changes or a boundary is forced, and None spans are
			// dropped; for example, a "b c" gives Unquoted 0..1 and DoubleQuoted 2..7.
			if (t != state || forceStartHere || forceStart)
			{
				if (state != TokenKind.None)
					result.Add(CreateSpan(state, line, tokenStart, i + endAdvance));

				state = t;
				tokenStart = i + endAdvance;
				forceStart = forceStartHere;
				shieldingChar = false;
			}
			i += extraAdvance;
		}
		if (state != TokenKind.None)
			result.Add(CreateSpan(state, line, tokenStart, line.Length));

		// A string ends with the line unless the line ends in an escaping backslash; comments and
		// closed bracket arguments never carry over, while an open bracket argument or escaped
		// quote does.
		switch (state)
		{
		case TokenKind.DoubleQuoted:
		case TokenKind.SingleQuoted:
			if (!shieldingChar)
				state = TokenKind.None;
			break;
		case TokenKind.Comment:
		case TokenKind.BracketArgumentEnd:
			// Multi and single line comments are not affecting the state machine
			state = TokenKind.None;
			break;
		}

		return result.ToArray();

	}

	/// <summary>
	///		Splits variables as individual tokens, and converts the whole thing to the var token if needed
	/// </summary>
	public void SplitByVariables(string line, TokenSpan span, List<TokenSpan> output)
	{
		// Starts in the span's kind; '$' switches to a variable kind, braces are counted so
		// everything up to the matching '}' stays in that kind, and the first char at depth 0
		// reverts. For example, a${b}c yields a, ${b} and c, while a bare $x splits off only the
		// '$'.
		var currentKind = span.Kind;
		var quoted = (span.Kind == TokenKind.SingleQuoted || span.Kind == TokenKind.DoubleQuoted);

		int braceDepth = 0;
		int spanStart = span.Start;
		for (int i = span.Start; i < span.End; i++)
		{
			char c = line[i];
			TokenKind kind;
			switch (c)
			{
			case '$':					
				kind = quoted ? TokenKind.QuotedVariableStart : TokenKind.VariableStart;
				break;

			case '{':
				braceDepth++;
				kind = currentKind;
				break;

			case '}':
				if (braceDepth != 0)
				{	
					braceDepth--;
					kind = currentKind;
					break;
				}
				goto default;

			default:
				
				if (braceDepth == 0)
					kind = span.Kind;
				else
					kind = quoted ? TokenKind.QuotedVariableStart : TokenKind.VariableStart;
				break;

			}

			// The spanStart != i check avoids an empty span when the very first char already
			// changes kind.
			if (currentKind != kind && spanStart != i)
			{
				output.Add(CreateSpan(currentKind, line, spanStart, i));
				spanStart = i;
			}

			currentKind = kind;
		}
		output.Add(CreateSpan(currentKind, line, spanStart, span.End));
	}

	public enum TokenKind
	{
		None,
		Unquoted,
		Separator,
		Bracket,
		SingleQuoted,
		DoubleQuoted,
		EscapedQuote,
		Comment,
		BracketArgument,
		BracketArgumentEnd,
		VariableStart,
		QuotedVariableStart,
	}

	public struct TokenSpan
	{
		public TokenKind Kind;
		public int Start;
		public int End;

		public int Length => End - Start;

		public string Extract(string line)
		{
			// Returns null for out-of-range or inverted offsets; an empty span at the very end of
			// the line also yields null, since Start must be below line.Length.
			if (Start < 0 || Start >= line.Length)
				return null;
			if (End < 0 || End > line.Length || End < Start)
				return null;

			return line.Substring(Start, End - Start);
		}

		public override string ToString()
		{
			return string.Format("{0}..{1} [{2}]", Start, End, Kind);
		}
	}
}
