/*
 * Lexes XML one line at a time and maps the result to colored tokens. A LineLexer walks each line
 * as a four-state machine (content, tag, comment, CDATA) and emits ranges labeled with a generic
 * TokenCategory. The state at the line end is wrapped in a marker and fed back for the next line,
 * so comments and CDATA can span lines. EmitTokens then turns each category, and for punctuation
 * its text, into an XMLTokenType with its shared presentation wrapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.LanguageDrivers.Declarative.XML;

internal class XmlLineTokenizer : LineTokenizerBase
{
	public override System.Type TokenKindType => typeof(XMLTokenType);
	internal enum LexState
	{
		Content,
		InTag,
		Comment,
		CData,
	}
	internal struct LineState
	{
		public LexState State;
		public bool SameStateAs(LineState other) => State == other.State;
	}
	public class XmlTokenWrapper : IPresentable
	{
		public readonly XMLTokenType TokenType;
		public object RawValueForColorMapping => TokenType;
		public XmlTokenWrapper(XMLTokenType tokenType) { this.TokenType = tokenType; }
		private readonly ViewOptions myFlags;
		public ViewOptions Flags => myFlags;
		private object myPresenterCache;
		public object PresenterCache { get => myPresenterCache; set => myPresenterCache = value; }
	}
	private class LineStateMarker : IMatchableNode
	{
		public readonly LineState State;
		public LineStateMarker(LineState state) { State = state; }
		public bool Matches(IMatchableNode other) => other is LineStateMarker m && m.State.SameStateAs(State);
		/// <summary>
		/// Content is the default, so a line that ends outside a comment or CDATA carries a null
		/// marker.
		/// </summary>
		public static LineStateMarker Wrap(LineState state) { return state.SameStateAs(default(LineState)) ? null : new LineStateMarker(state); }
	}
	internal struct LexToken
	{
		public readonly int Start;
		public readonly int End;
		public readonly TokenCategory Kind;
		public LexToken(string s, int startByte, int endType, TokenCategory kind)
		{
			(Start, End, Kind) = (startByte, endType, kind);
		}
		public LexToken(LexToken r, int offset)
		{
			Start = r.Start + offset;
			End = r.End + offset;
			Kind = r.Kind;
		}
		public override string ToString() => Kind.ToString();
		public string TextOf(string source) => source?.Substring(Start, End - Start);
	}
	/// <summary>
	/// There is one wrapper per XMLTokenType value 0..6, shared by every token. EmitTokens indexes
	/// this array by the enum value, so every type it picks has to fall in that range.
	/// </summary>
	private readonly XmlTokenWrapper[] myTokens = Enumerable.Range(0, 7).Select(i => new XmlTokenWrapper((XMLTokenType)i)).ToArray();
	private class LineLexer
	{
		private XmlLineTokenizer.LineState myState;
		private string mySource;
		private int mySourcePos;
		private readonly bool myMultiLine;
		public LineLexer(string source, LineState state, bool multiLine)
		{ mySource = source; myState = state; myMultiLine = multiLine; }
		List<LexToken> myRanges = new List<LexToken>();
		public List<LexToken> Tokenize(out LineState state)
		{
			while (mySourcePos < mySource.Length)
				TokenizeStep();
			state = myState;
			return myRanges;
		}
		/// <summary>
		/// Both FindNextCharPos overloads return the line length when nothing is found.
		/// </summary>
		private int FindNextCharPos(char ch1, char ch2)
		{
			int result = mySourcePos;
			for (; result < mySource.Length; result++)
				if (mySource[result] == ch1 || mySource[result] == ch2)
					break;
			return result;
		}

		private int FindNextCharPos(char ch1, int firstCharOffset = 0)
		{
			int result = mySourcePos + firstCharOffset;
			for (; result < mySource.Length; result++)
				if (mySource[result] == ch1)
					break;
			return result;
		}
		private int FindNextWhitespaceAndTagChar()
		{
			int result = mySourcePos;
			for (; result < mySource.Length; result++)
			{
				var ch = mySource[result];
				if (char.IsWhiteSpace(ch) || ch == '>' || ch == '/' || ch == '=' || ch == '"' || ch == '\'')
					break;
			}
			return result;
		}
		/// <summary>
		/// Clamps to the line end and adds a token only for a non-empty range. Returns the char at
		/// the new position, or '\0' at the end.
		/// </summary>
		private char AdvanceToPos(int resultPos, TokenCategory tokenType)
		{
			if (resultPos > mySource.Length)
				resultPos = mySource.Length;

			if (resultPos != mySourcePos)
				myRanges.Add(new LexToken(mySource, mySourcePos, resultPos, tokenType));
			mySourcePos = resultPos;
			if (resultPos >= mySource.Length)
				return '\0';
			else
				return mySource[resultPos];
		}

		private void TokenizeStep()
		{
			switch (myState.State)
			{
				case LexState.Content:
					// For "a&amp;b" this gives "a" as Default and "&amp;" (1..6) as Operator. An
					// entity with no ';' runs to the end of the line.
					var ch = AdvanceToPos(FindNextCharPos('&', '<'), TokenCategory.Default);
					if (ch == '&')
						AdvanceToPos(FindNextCharPos(';') + 1, TokenCategory.Operator);
					else if (ch == '<')
					{
						// '<!--' and '<![CDATA[' only switch the state without consuming, so the
						// next step's token starts at the '<'. The length checks ensure the
						// substring fits. CDATA is recognized only with the multi-line flag on.
						if (mySourcePos < mySource.Length - 1 && mySource[mySourcePos + 1] == '!')
						{
							if (mySourcePos < mySource.Length - 3 && mySource.Substring(mySourcePos + 1, 3) == "!--")
							{
								myState.State = LexState.Comment;
								break;
							}
							if (myMultiLine && mySourcePos < mySource.Length - 8 && mySource.Substring(mySourcePos + 1, 8) == "![CDATA[")
							{
								myState.State = LexState.CData;
								break;
							}
						}
						// Otherwise '<' plus any run of '/', '?' or '!' becomes an Identifier, and
						// the whitespace after it gets no token. The name up to whitespace, '?',
						// '/' or '>' becomes a Literal, so "</a>" gives "</" and "a".
						int pos = mySourcePos + 1;
						for (; pos < mySource.Length && (mySource[pos] == '/' || mySource[pos] == '?' || mySource[pos] == '!'); pos++) ;
						AdvanceToPos(pos, TokenCategory.Identifier);
						while (mySourcePos < mySource.Length && char.IsWhiteSpace(mySource[mySourcePos]))
							mySourcePos++;
						pos = mySourcePos;
						for (; pos < mySource.Length && !char.IsWhiteSpace(mySource[pos]) && mySource[pos] != '?' && mySource[pos] != '/' && mySource[pos] != '>'; pos++) ;
						AdvanceToPos(pos, TokenCategory.Literal);
						myState.State = LexState.InTag;
					}
					break;
				case LexState.InTag:
					// Every branch advances at least one char. FindNextWhitespaceAndTagChar starts
					// on a char that is not in its stop set.
					var ch2 = mySource[mySourcePos];
					if (char.IsWhiteSpace(ch2))
						mySourcePos++;
					else if (ch2 == '=' || ch2 == '/')
						AdvanceToPos(mySourcePos + 1, TokenCategory.Punctuation);
					else if (ch2 == '>')
					{
						// '>' becomes a one-char Keyword, which the HTML layer watches for.
						AdvanceToPos(FindNextCharPos('>') + 1, TokenCategory.Keyword);
						myState.State = LexState.Content;
					}
					else if (ch2 == '"' || ch2 == '\'' || ch2 == '`')
						AdvanceToPos(FindNextCharPos(ch2, 1) + 1, TokenCategory.Punctuation);
					else
						AdvanceToPos(FindNextWhitespaceAndTagChar(), TokenCategory.Punctuation);
					break;
				case LexState.Comment:
					var endPos = mySource.IndexOf("-->", mySourcePos);
					// An unclosed comment takes the rest of the line and stays in Comment for the
					// next line. A closed comment includes the '-->'.
					if (endPos < 0)
					{
						AdvanceToPos(mySource.Length, TokenCategory.Comment);
						myState.State = LexState.Comment;
					}
					else
					{
						AdvanceToPos(endPos + 3, TokenCategory.Comment);
						myState.State = LexState.Content;
					}
					break;
				case LexState.CData:
					endPos = mySource.IndexOf("]]>", mySourcePos);
					if (endPos < 0)
					{
						// CDATA text is labeled Whitespace, which EmitTokens shows as plain text.
						AdvanceToPos(mySource.Length, TokenCategory.Whitespace);
						myState.State = LexState.CData;
					}
					else
					{
						AdvanceToPos(endPos + 3, TokenCategory.Whitespace);
						myState.State = LexState.Content;
					}
					break;
			}
		}
	}
	internal List<LexToken> TokenizeLine(string source, ref LineState state)
	{
		var tok = new LineLexer(source, state, ScanEmbeddedBlocks);
		return tok.Tokenize(out state);
	}
	/// <summary>
	/// Passed to the lexer as its multi-line flag, which controls CDATA recognition.
	/// </summary>
	protected bool ScanEmbeddedBlocks = true;
	public override IEnumerable<global::LexToken> TokenizeLine(DocumentReference wholeFile, ref IMatchableNode stateInfo)
	{
		// An absent or foreign marker means Content.
		LineState inputState = (stateInfo as LineStateMarker)?.State ?? default(LineState);
		var ranges = TokenizeLine(wholeFile.Name, ref inputState);
		stateInfo = LineStateMarker.Wrap(inputState);
		List<global::LexToken> result = new List<global::LexToken>();
		EmitTokens(wholeFile, ranges, result);
		return result.ToArray();
	}

	protected void EmitTokens(DocumentReference wholeFile, IEnumerable<LexToken> byteRanges, List<global::LexToken> tokenRanges)
	{
		foreach (var r in byteRanges)
		{
			XMLTokenType resultType;
			switch (r.Kind)
			{
				case TokenCategory.Default:
					resultType = XMLTokenType.Text;
					break;
				case TokenCategory.Identifier:
				case TokenCategory.Keyword:
				case TokenCategory.Literal:
					resultType = XMLTokenType.Tag;
					break;
				case TokenCategory.Operator:
					resultType = XMLTokenType.EscapedCharacter;
					break;
				case TokenCategory.Comment:
					resultType = XMLTokenType.Comment;
					break;
				case TokenCategory.Whitespace:
					resultType = XMLTokenType.Text;
					break;
				default:
					resultType = XMLTokenType.Text;
					break;
			}
			// Only the text's prefix is tested, so an unclosed quoted value still counts as an
			// attribute value.
			if (r.Kind == TokenCategory.Punctuation)
			{
				var str = r.TextOf(wholeFile.Name);
				if (str == "/")
					resultType = XMLTokenType.Tag;
				else if (str == "=")
					resultType = XMLTokenType.AttributeAssignment;
				else if ((str.StartsWith("\"") || str.StartsWith("'")))
					resultType = XMLTokenType.AttributeValue;
				else
					resultType = XMLTokenType.AttributeName;
			}
			tokenRanges.Add(new global::LexToken(myTokens[(int)resultType], r.Start, r.End, wholeFile.Name));
		}
	}
}
