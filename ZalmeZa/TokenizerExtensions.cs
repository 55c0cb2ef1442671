/*
 * Splits source text into lines from a start offset and runs a C-style tokenizer over each line.
 * The tokenizer's state passes from line to line. TokenizeLines yields TokenizedLine records and
 * flags lines that continue, either through a trailing backslash or an unclosed block comment.
 * ToLineTokens flattens those lines into LineToken values, each holding its token text and the
 * text before it, and can drop trivia or preprocessor lines. Without an end offset, reading stops
 * after the first logical line.
 */
using System;
using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;

public static class TokenizerExtensions
{
	public static IEnumerable<TokenizedLine> TokenizeLines(this CStyleTokenizer Tokenizer, string SourceText, int StartOffset, int EndOffset = -1)
	{
		// Counts every line of SourceText from 0, skipped lines included, so numbers stay
		// absolute.
		int lineNumber = 0;
		// Passed by ref to each Tokenize call, so state from one line carries into the next.
		CStyleTokenizer.TokenType lastToken = CStyleTokenizer.TokenType.Whitespace;
		bool startingFromContinuation = false;

		for (int p = 0; p < SourceText.Length;)
		{
			int nextLine = SourceText.IndexOf('\n', p);
			if (-1 == nextLine)
				nextLine = SourceText.Length;
			else
				nextLine++;

			bool endsWithContinuation = false;
			// When set, the flag means the end offset was reached: the line is clipped there,
			// yielded, and the loop breaks.
			if (-1 != EndOffset && EndOffset <= nextLine) // we have range to the end
			{
				nextLine = EndOffset;
				endsWithContinuation = true;
			}

			int startIndex = 0;
			if (!startingFromContinuation)
			{
				// Skips lines wholly before StartOffset. In "ab\ncd\nef", StartOffset 6 equals the
				// end of "cd\n", so tokenizing starts at "ef"; StartOffset 7 gives startIndex 1 on
				// that line.
				if (StartOffset > nextLine || (StartOffset == nextLine && !endsWithContinuation && nextLine < SourceText.Length))
				{
					p = nextLine;
					lineNumber++;
					continue;
				}
				startIndex = StartOffset - p;
				startingFromContinuation = true;
			}

			OffsetLine line = new OffsetLine(SourceText.Substring(p, nextLine - p)) { Offset = p, LineNumber = lineNumber };
			CStyleTokenizer.Token[] tokens;
			if (0 == startIndex)
				tokens = Tokenizer.Tokenize(line.Text.TrimEnd('\r', '\n'), ref lastToken, 0);
			else
				tokens = Tokenizer.Tokenize(line.Text.Substring(startIndex).TrimEnd('\r', '\n'), ref lastToken, 0);

			if (null == tokens)
				tokens = new CStyleTokenizer.Token[0];
			// Shifts positions so they index the full line.Text, which EndsInContinuation and
			// ToLineTokens rely on.
			if (0 != startIndex)
				for (int i = 0; i < tokens.Length; i++)
				{
					tokens[i].StartPosition += startIndex;
					tokens[i].EndPosition += startIndex;
				}

			line.EndsInContinuation = EndsInContinuation(line.Text, tokens);
			yield return new TokenizedLine(line, tokens);

			if (endsWithContinuation)
				break;

			// With no end offset, only a continuing line pulls in the next one.
			if (-1 != EndOffset || line.EndsInContinuation)
			{
				p = nextLine;
				lineNumber++;
			}
			else
				break;
		}
	}

	public static bool EndsInContinuation(string in_line, CStyleTokenizer.Token[] tokens)
	{
		if (0 == tokens.Length)
			return false;
		CStyleTokenizer.Token token_of_last_char = tokens[tokens.Length - 1];
		if (token_of_last_char.Length == 1 && token_of_last_char.StartPosition < in_line.Length && in_line[token_of_last_char.StartPosition] == '\\') // line ends with a continuation backslash
			return true;
		if (token_of_last_char.Type == CStyleTokenizer.TokenType.Comment && token_of_last_char.Length >= 2 && token_of_last_char.EndPosition <= in_line.Length && in_line[token_of_last_char.StartPosition + 1] != '/') // also multi-line comment handling
		{
			if (in_line[token_of_last_char.EndPosition - 2] != '*' || in_line[token_of_last_char.EndPosition - 1] != '/') // not ending by multi-line
				return true;
		}
		return false; // normal end of line
	}

	public class SourceLine
	{
		public int LineNumber;
		public readonly string Text;
		public bool EndsInContinuation;
		public SourceLine(string l)
		{
			Text = l;
		}
		public override string ToString()
		{
			return Text;
		}
	}
	public class OffsetLine : SourceLine
	{
		public int Offset;
		public OffsetLine(string l) : base(l)
		{
		}
	}

	public struct TokenizedLine
	{
		public SourceLine Line;
		public CStyleTokenizer.Token[] Tokens;
		public TokenizedLine(SourceLine _line, CStyleTokenizer.Token[] ana)
		{
			Line = _line;
			Tokens = ana;
		}
		public override string ToString()
		{
			return Line?.ToString();
		}
	}

	public struct LineToken
	{
		public CStyleTokenizer.Token Token;
		public SourceLine Line;

		public string Text; // actual present text in source file, null if none
		public string Leading; // text between the previous token and this one

		public bool IsFirst; // true if this is first token in the line
		public int Position, TokenIndex;

		public SourceCoordinates Start { get { return new SourceCoordinates(Line?.LineNumber ?? 0, Token.StartPosition); } }
		public SourceCoordinates End { get { return new SourceCoordinates(Line?.LineNumber ?? 0, Token.EndPosition); } }
		public override string ToString()
		{
			return Leading + Text;
		}
		public bool HasText { get { return null != Text; } } // true if this token has text in the source
	}

	public static IEnumerable<LineToken> ToLineTokens(this CStyleTokenizer _t, IEnumerable<TokenizedLine> Lines, bool SkipTrivia = false, bool SkipDirectives = false)
	{
		bool is_continued_preproc = false;
		bool previousLineContinues = false;
		foreach (var l in Lines)
		{
			// The directive check runs only at the start of a logical line, so continuation lines
			// inherit it.
			if (!previousLineContinues)
				is_continued_preproc = l.Tokens.Length != 0 && l.Tokens[0].Type == CStyleTokenizer.TokenType.PreprocessorDirective;

			if (!SkipDirectives || !is_continued_preproc)
				for (int i = 0; i < l.Tokens.Length; i++)
				{
					// Drops the trailing backslash or open comment of a continuing line.
					if (SkipTrivia && l.Line.EndsInContinuation && i == l.Tokens.Length - 1)
						continue;
					if (SkipTrivia && (l.Tokens[i].Type == CStyleTokenizer.TokenType.Comment || l.Tokens[i].Type == CStyleTokenizer.TokenType.Whitespace))
						continue;

					// Leading spans only the gap after the token just before this one in the
					// array, even if that token was skipped.
					int beginningOfLastTokenChange = 0;

					if (i > 0)
						beginningOfLastTokenChange = l.Tokens[i - 1].EndPosition;

					// Tokens must lie within the line text, or Substring would fail.
					if (l.Tokens[i].EndPosition > l.Line.Text.Length)
						throw new Exception("Unexpected token location");

					yield return new LineToken
					{
						Line = l.Line,
						Leading = l.Line.Text.Substring(beginningOfLastTokenChange, l.Tokens[i].StartPosition - beginningOfLastTokenChange),
						Text = l.Line.Text.Substring(l.Tokens[i].StartPosition, l.Tokens[i].Length),
						IsFirst = i == 0,
						Token = l.Tokens[i],
						TokenIndex = i,
					};
				}

			previousLineContinues = l.Line.EndsInContinuation;
		}
	}
}
