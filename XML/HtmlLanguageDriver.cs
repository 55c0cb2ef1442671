/*
 * Registers an HTML language driver and supplies a line tokenizer that splits HTML into markup and
 * embedded script or style bodies. A small mode machine on top of the XML lexer cuts each line
 * into segments. Markup segments carry XML tokens. The text between a script or style start tag
 * and its closing tag becomes a raw segment, which goes to a CSS or JavaScript tokenizer fetched
 * through the connector. One EmbeddedLineState is carried from line to line so that blocks can
 * span lines; it holds the XML lexer state, the mode, the awaited end tag and the sub-tokenizer's
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

[LanguageIDMapping("html", "HTML", "HTML", false)]
[ExtensionProbing(".html;.htm", 1000)]
public class HtmlLanguageDriver : LanguageDriverBase, IParserAwareTokenizationDriver, IDriverInfo, IScopeProvider, IDisposable
{
	/// <summary>
	/// One highlighter instance is the driver's outline parser and is passed into every session it
	/// creates.
	/// </summary>
	private HtmlEmbeddedHighlighter myParser;
	protected override OutlineParserBase Parser => myParser;
	public override string DisplayName => "html";

	public HtmlLanguageDriver(DriverInitArgs exports) : base(exports)
	{
		myParser = new HtmlEmbeddedHighlighter(exports.ParserFactory);
	}

	public override ILanguageService2 CreateSession(SessionContext context, ScopeInfo scope)
	{
		return new DriverEditorSession(context, myParser);
	}

	public IEmbeddedHighlighter CreateEmbeddedHighlighter(LookupRequestWrapper context)
	{
		// Each call builds a new highlighter on the request's connector, not on the driver's own
		// one.
		return new HtmlEmbeddedHighlighter(context.Request);
	}

	private static class HtmlConstants
	{
		public const string DisplayName = "HTML";
		public const string LanguageKey = "html";
		public const string FileExtensions = ".html;.htm";
	}
}

internal class EmbeddedHtmlTokenizer : XmlLineTokenizer
{
	private IConnector myFactory;
	/// <summary>
	/// Sub-tokenizers are cached after the first connect that returns one. A null result leaves the
	/// field null, so the next raw segment tries to connect again.
	/// </summary>
	private ITokenizer myjsParser;
	private ITokenizer mycsParser;
	public EmbeddedHtmlTokenizer(IConnector factory)
	{
		// ScanEmbeddedBlocks becomes the base lexer's multi-line flag, so with it off '<![CDATA['
		// is lexed as an ordinary tag.
		ScanEmbeddedBlocks = false;
		myFactory = factory;
	}
	public override IEnumerable<global::LexToken> TokenizeLine(DocumentReference wholeFile, ref IMatchableNode stateInfo)
	{
		var inputState = (stateInfo as EmbeddedStateMarker)?.State ?? default(EmbeddedLineState);
		var tokens = ScanSegments(wholeFile.Name, ref inputState);
		List<global::LexToken> result = new List<global::LexToken>();
		foreach (var r in tokens)
		{
			if (r.Tokens != null)
			{
				EmitTokens(wholeFile, r.Tokens, result);
				// Once markup resumes, the sub-tokenizer's carried state is dropped, so the next
				// block starts the CSS or JavaScript tokenizer fresh.
				inputState.EmbeddedState = null;
			}
			else if (r.End > r.Start)
			{
				ITokenizer subParser = null;
				// A raw segment's language is its awaited end tag, so only "style" picks CSS and
				// everything else goes to JavaScript.
				if (r.Language == "style")
					subParser = mycsParser ??
						(mycsParser = myFactory?.Connect("css", new LookupRequestWrapper(myFactory))?.Tokenizer);
				else
					subParser = myjsParser ??
						(myjsParser = myFactory?.Connect("javascript", new LookupRequestWrapper(myFactory))?.Tokenizer);
				if (subParser != null)
				{
					// Padding with r.Start spaces keeps the sub-tokenizer's offsets in line with
					// the HTML line. A body starting at column 8 is passed as 8 spaces plus the
					// body text, and text after r.End is left out.
					var source = new string(' ', r.Start) + wholeFile.Name.Substring(r.Start, r.End - r.Start);
					var tokenized = subParser.TokenizeLine(new DocumentReference(source, wholeFile.Position, null, null, LoadOptions2.None, wholeFile.Document), ref inputState.EmbeddedState);
					result.AddRange(tokenized ?? new global::LexToken[0]);
				}
				else
					result.Add(new global::LexToken(null, r.Start, r.End, wholeFile.Name));
			}
		}
		// Wrap gives null when the state equals the default, so a line ending in plain markup
		// carries no marker.
		stateInfo = EmbeddedStateMarker.Wrap(inputState);
		return result.ToArray();
	}
	internal List<EmbeddedSegment> ScanSegments(string source, ref EmbeddedLineState state)
	{
		var tok = new EmbeddedBlockParser(state, source, this);
		return tok.Parse(out state);
	}
	internal struct EmbeddedLineState
	{
		public XmlLineTokenizer.LineState LineState;
		public EmbeddedMode Mode;
		public string EndTag;
		public IMatchableNode EmbeddedState;
		public const string StyleTag = "style";
		/// <summary>
		/// Markers match only when all four parts match. The nested sub-tokenizer state is compared
		/// through LexerStates.AreEquivalent.
		/// </summary>
		public bool SameAs(EmbeddedLineState other) => LineState.SameStateAs(other.LineState) && Mode == other.Mode && EndTag == other.EndTag && LexerStates.AreEquivalent(EmbeddedState, other.EmbeddedState);
	}
	private class EmbeddedStateMarker : IMatchableNode
	{
		public readonly EmbeddedLineState State;
		public EmbeddedStateMarker(EmbeddedLineState state) { State = state; }
		public bool Matches(IMatchableNode other) => other is EmbeddedStateMarker w && w.State.SameAs(State);
		public static EmbeddedStateMarker Wrap(EmbeddedLineState state) { return state.SameAs(default(EmbeddedLineState)) ? null : new EmbeddedStateMarker(state); }
	}
	/// <summary>
	/// A segment is either an XML token list (Tokens set, Start and End zero) or a raw body range
	/// [Start, End) whose Language is the awaited end tag.
	/// </summary>
	internal struct EmbeddedSegment
	{
		public readonly XmlLineTokenizer.LexToken[] Tokens;
		public readonly int Start;
		public readonly int End;
		public readonly string Language;
		public EmbeddedSegment(IEnumerable<XmlLineTokenizer.LexToken> tokens, int startByte)
		{
			// These tokens were lexed from a substring beginning at startByte, so each one is
			// shifted back to line positions.
			Tokens = tokens.Select(r => new XmlLineTokenizer.LexToken(r, startByte)).ToArray();
			Start = End = 0;
			Language = null;
		}
		public EmbeddedSegment(int startByte, int endByte, string language)
		{
			Tokens = null;
			Start = startByte;
			End = endByte;
			Language = language;
		}
	}
	private class EmbeddedBlockParser
	{
		EmbeddedLineState myInputState;
		string mySource;
		XmlLineTokenizer myTokenizer;
		public EmbeddedBlockParser(EmbeddedLineState state, string source, XmlLineTokenizer tokenizer)
		{ myInputState = state; mySource = source; myTokenizer = tokenizer; }
		/// <summary>
		/// Returns the offset of the closing tag's '&lt;' and puts the offset just past its '&gt;'
		/// in endTagStart. Both are -1 if the line has no closing tag. Any tag other than "style"
		/// searches for "script".
		/// </summary>
		int FindEndOfTag(string tag, int offset, out int endTagStart)
		{
			var tagToken = tag == "style" ? "style" : "script";
			while ((offset = mySource.IndexOf('<', offset)) >= 0)
			{
				if (WholeTagAtPosition(offset, tagToken, out endTagStart))
					return offset;
				offset++;
			}

			endTagStart = -1;
			return -1;
		}

		/// <summary>
		/// The pattern is '&lt;', optional whitespace, '/', optional whitespace, the
		/// case-insensitive name, optional whitespace, then '&gt;'. So "&lt; / SCRIPT &gt;"
		/// matches, while "&lt;/scripts&gt;" fails at the 's' after the name.
		/// </summary>
		private bool WholeTagAtPosition(int offset, string tagName, out int resultOffset)
		{
			resultOffset = -1;
			if (offset >= mySource.Length)
				return false;
			if (mySource[offset] != '<')
				return false;
			offset++;

			for (; offset < mySource.Length && char.IsWhiteSpace(mySource[offset]); offset++) ;
			if (offset >= mySource.Length || mySource[offset] != '/')
				return false;
			offset++;

			for (; offset < mySource.Length && char.IsWhiteSpace(mySource[offset]); offset++) ;
			if (offset + tagName.Length > mySource.Length || string.Compare(mySource, offset, tagName, 0, tagName.Length, true) != 0)
				return false;
			offset += tagName.Length;

			for (; offset < mySource.Length && char.IsWhiteSpace(mySource[offset]); offset++) ;
			if (offset >= mySource.Length || mySource[offset] != '>')
				return false;

			resultOffset = offset + 1;
			return true;
		}

		private EmbeddedSegment TokenizeStep(int offset, out int newTokenStart)
		{
			if (myInputState.Mode == EmbeddedMode.RawBody)
			{
				int resultEnd;
				var endTag = myInputState.EndTag;
				var resultOffset = FindEndOfTag(endTag, offset, out resultEnd);
				// With no closing tag, the body runs to the line end and RawBody carries over to
				// the next line. When the tag is found, the whole state resets and the step stops
				// at its '<', so the next step lexes the tag as markup. If the tag sits right at
				// offset, the segment is empty and consumers skip it.
				if (resultOffset < 0)
					resultOffset = resultEnd = mySource.Length;
				else
					myInputState = default(EmbeddedLineState);

				newTokenStart = resultOffset;
				return new EmbeddedSegment(offset, resultOffset, endTag);
			}

			var substr = mySource.Substring(offset);
			var ranges = myTokenizer.TokenizeLine(substr, ref myInputState.LineState);
			for (var i = 0; i < ranges.Count; i++)
			{
				var result = ranges[i];
				switch (myInputState.Mode)
				{
					case EmbeddedMode.Outside:
						// Only an opening tag yields a bare "<" identifier. "</" and "<!" do not,
						// so closing tags never enter TagOpened.
						if (result.Kind == TokenCategory.Identifier && result.TextOf(substr) == "<")
						{
							myInputState.Mode = EmbeddedMode.TagOpened;
						}
						break;
					case EmbeddedMode.TagOpened:
						// The token after '<' is the tag name, and any name other than script or
						// style drops back to Outside. The mode carries across lines, so "<script"
						// at one line's end followed by '>' on the next still opens a body.
						if (result.Kind == TokenCategory.Literal && StringComparer.OrdinalIgnoreCase.Compare(result.TextOf(substr), "script") == 0)
						{
							myInputState.Mode = EmbeddedMode.InScript;
						}
						else if (result.Kind == TokenCategory.Literal && StringComparer.OrdinalIgnoreCase.Compare(result.TextOf(substr), "style") == 0)
						{
							myInputState.Mode = EmbeddedMode.InStyle;
						}
						else
							myInputState.Mode = EmbeddedMode.Outside;
						break;
					case EmbeddedMode.InScript:
					case EmbeddedMode.InStyle:
						if (result.Kind == TokenCategory.Punctuation && result.TextOf(substr) == "/")
						{
							myInputState.Mode = EmbeddedMode.Outside;//self-closed script/style tags are invalid, ignoring them
						}
						else if (result.Kind == TokenCategory.Keyword)
						{
							var endPos = result.End + offset;
							myInputState.EndTag = myInputState.Mode == EmbeddedMode.InScript ? "script" : "style";
							myInputState.Mode = EmbeddedMode.RawBody;
							while (endPos < mySource.Length && Char.IsWhiteSpace(mySource[endPos]))
								endPos++;
							newTokenStart = endPos;
							return new EmbeddedSegment(DataExtensions.Slice(ranges, 0, i + 1), offset);
						}
						break;
				}
			}
			newTokenStart = mySource.Length;
			return new EmbeddedSegment(ranges, offset);
		}
		public List<EmbeddedSegment> Parse(out EmbeddedLineState state)
		{
			var result = new List<EmbeddedSegment>();
			int offset = 0;
			while (offset < mySource.Length)
			{
				int newTokenStart;
				result.Add(TokenizeStep(offset, out newTokenStart));
				// Only backward moves are rejected. An unchanged offset happens only when RawBody
				// ends at offset, and the reset state makes the next step advance.
				if (newTokenStart < offset)
					throw new Exception("Inconsistent HTML parse step");
				offset = newTokenStart;
			}
			state = myInputState;
			return result;
		}
	}

	/// <summary>
	/// TagOpened means just after an opening '&lt;'. InScript and InStyle mean inside a script or
	/// style start tag's attributes. RawBody means between that tag's '&gt;' and its closing tag.
	/// </summary>
	internal enum EmbeddedMode
	{
		Outside,
		TagOpened,
		InScript,
		InStyle,
		RawBody
	}
}
