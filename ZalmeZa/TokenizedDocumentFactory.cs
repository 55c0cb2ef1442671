/*
 * Builds a tokenized view of multi-line text by running ArgumentTokenizer over the lines in order
 * with one shared state, so strings and bracket arguments can continue onto following lines. Line
 * numbers are the array index plus LineOffset, and lookups and enumeration convert back by
 * subtracting it. EnumerateTokens flattens the spans into occurrences that carry their line,
 * skipping comment kinds.
 */
using System;
using System.Collections.Generic;
using MeldeTia.Tools;

public class TokenizedDocumentFactory 
{
	
	public static TokenizedDocument CreateDocument(string source,  string[] lines, int lineOffset = 0)
	{
		var lexer = new ArgumentTokenizer();
		var state = ArgumentTokenizer.TokenKind.None;
		
		var tokenizedLines = new TokenizedLine[lines.Length];
		var rv = new TokenizedDocument { Lines = tokenizedLines, Source = source, LineOffset = lineOffset };
		
		// Lines must be tokenized in order, because the state left by one line is the entry state
		// of the next.
		for (int i = 0; i < lines.Length; i++)
			tokenizedLines[i] = new TokenizedLine { LineNumber = i + lineOffset, Text = lines[i], Document = rv, Spans = lexer.Tokenize(lines[i], ref state) };
		
		return rv;
	}
	
	public class TokenizedLine
	{
		public int LineNumber;
		public string Text;
		public ArgumentTokenizer.TokenSpan [] Spans;
		
		public TokenizedDocument Document;
	}
	
	public class TokenizedDocument
	{
		public TokenizedLine [] Lines;
		public string Source;
		public int LineOffset;
		
		public TokenizedLine GetLine(int lineNumber) => Lines.TryGet(lineNumber - LineOffset);
		
		public IEnumerable<TokenOccurrence> EnumerateTokens(int startLine, bool includeEmptyTail = true)
		{
			// startLine uses document numbering, which includes LineOffset; a value before the
			// first line starts at the first line.
			int startIndex = startLine;
			startIndex -= LineOffset;
			if (startIndex < 0)
				startIndex = 0;

			for (int i = startIndex; i < Lines.Length; i++)
			{
				var tokens = Lines[i].Spans;
				for (int j = 0; j < tokens.Length; j++)
				{
					var token = tokens[j];
					if (ArgumentTokenizer.IsCommentKind(token.Kind))
						continue;
					yield return new TokenOccurrence { Line = Lines[i], Span = token };
				}
				
			}
			// The optional trailing default occurrence has a null Line, so its LineNumber is -1
			// and its Text is empty, which marks the end of the sequence.
			if (includeEmptyTail)
				yield return default(TokenOccurrence);
		}
		
		public override string ToString()
		{
			return Source;
		}
	}
	
	public struct TokenOccurrence
	{
		public ArgumentTokenizer.TokenSpan Span;
		public TokenizedLine Line;

		public ArgumentTokenizer.TokenKind Kind => Span.Kind;
		
		public int LineNumber => Line?.LineNumber ?? -1;
		/// <summary>
		///		True for tokens that may contain quotes around them.
		/// </summary>
		public bool IsQuoted
		{
			get
			{
				var kind = Kind;
				switch (kind)
				{
				case ArgumentTokenizer.TokenKind.DoubleQuoted:
				case ArgumentTokenizer.TokenKind.SingleQuoted:
				case ArgumentTokenizer.TokenKind.EscapedQuote:
					return true;
				}
				return false;
			}
		}

		public ZalmeZa.Editor.Coordinates.SourceCoordinates StartPosition => new ZalmeZa.Editor.Coordinates.SourceCoordinates(LineNumber, Span.Start);
		public ZalmeZa.Editor.Coordinates.SourceCoordinates EndPosition => new ZalmeZa.Editor.Coordinates.SourceCoordinates(LineNumber, Span.End);

		public string Text
		{
			get
			{
				// Returns an empty string rather than throwing when the line is missing or the
				// offsets fall outside the text.
				if (Line?.Text == null)
					return "";
				if (Span.Start < 0 || Span.Start > Line.Text.Length)
					return "";
				if (Span.End > Line.Text.Length)
					return "";
				if (Span.End < Span.Start)
					return "";

				return Line.Text.Substring(Span.Start, Span.Length);
			}
		}


		public override string ToString() => Text;
		public int StartIndex => Span.Start;
	}
}
