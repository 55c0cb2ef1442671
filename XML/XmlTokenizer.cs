/*
 * Turns XML text into outline entries. Lines are lexed by XmlLineTokenizer with a LineState
 * carried from one line to the next, and each token is paired with its line so it can yield its
 * text and coordinates. BuildOutline walks that stream once, grouping consecutive tokens that
 * carry Text into runs and reading tags through ExtractAttributes and TagBuilder, then feeds both
 * in order to OutlineBuilder and wraps the result in a ParsedOutline. A tag must be an Identifier
 * opening token, a Literal name, attribute tokens and a Keyword terminator; anything else yields a
 * default TagInfo, which is dropped.
 */
using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;

internal class XmlTokenizer : OutlineParserBase
{
	private XmlLineTokenizer MyTokenizer;
	internal override LineTokenizerBase Tokenizer => MyTokenizer;
	public bool IsActive { get; protected set; } = true;

	public XmlTokenizer(IConnector factory = null) : base("xml", "XML", "xml") { MyTokenizer = CreateLexer(factory); }
	protected virtual XmlLineTokenizer CreateLexer(IConnector factory) => new XmlLineTokenizer();

	/// <summary>
	/// Quotes are recognized by the first character only, so a whole quoted value such as 'abc'
	/// counts as Quote.
	/// </summary>
	static TokenClass ClassifyToken(string token)
	{
		if (token == "=")
			return TokenClass.Equals;
		if (token.StartsWith("'") || token.StartsWith("\"") || token.StartsWith("`"))
			return TokenClass.Quote;
		if (token == "/")
			return TokenClass.Slash;
		if (token == "?")
			return TokenClass.Question;
		return TokenClass.Other;
	}

	TagInfo ExtractAttributes(PeekableEnumerator<Token> tokens)
	{
		if (tokens.IsExhausted)
			return default(TagInfo);
		var openingToken = tokens.Current;
		if (openingToken.Info.Kind != TokenCategory.Identifier)
			return default(TagInfo);
		// After the name the enumerator steps once more, so the loop starts on the first token
		// past the name.
		if (!tokens.TryNext(out var tokenName) || tokenName.Info.Kind != TokenCategory.Literal)
			return default(TagInfo);
		if (!tokens.TryNext(out _))
			return default(TagInfo);
		var rc = new TagBuilder(openingToken, tokenName);
		// Each pass either ends the tag at a Keyword token or reads one attribute; when
		// ReadAttribute returns true it already rests on the next unread token, otherwise the loop
		// advances itself. Running out of tokens before a Keyword discards the tag.
		while (!tokens.IsExhausted)
		{
			var token = tokens.Current;
			if (token.Info.Kind == TokenCategory.Keyword)
				return rc.Finish(token);
			if (!rc.ReadAttribute(tokens) && !tokens.TryNext(out _))
				break;
		}
		return default(TagInfo);
	}

	internal override OutlineResultBase BuildOutline(LocatedReference snapshot, int linesToAdd, ICancellationFlag options, bool returnOutlineEvenIfEmpty = false)
	{
		OutlineBuilder builder = new OutlineBuilder();
		// Splitting only on '\n' keeps any '\r' at the end of a line.
		string[] lines = snapshot.Key.Split(new char[] { '\n' });
		Token firstText = default(Token);
		Token lastText = default(Token);

		using (var tokens = new PeekableEnumerator<Token>(TokenizeLines(lines, linesToAdd)))
		{
			while (!tokens.IsExhausted)
			{
				var p = tokens.Current;
				// The first token without Text flushes the pending run through AddElement before
				// it is examined, so runs and tags reach the builder in document order.
				if (p.Text != null)
				{
					if (!firstText.HasLine)
						firstText = p;
					lastText = p;
				}
				else
				{
					if (firstText.HasLine)
					{
						builder.AddElement(firstText, lastText);
						lastText = default(Token);
						firstText = lastText;
					}
					if (p.Info.Kind == TokenCategory.Identifier)
					{
						// ExtractAttributes leaves the enumerator on the terminator, which the
						// TryNext below steps past.
						var tag = ExtractAttributes(tokens);
						if (tag.HasContent)
							builder.AddTag(tag);
					}
				}
				tokens.TryNext(out _);
			}
		}
		if (firstText.HasLine)
		{
			builder.AddElement(firstText, lastText);
			lastText = default(Token);
			firstText = lastText;
		}
		// Points at column zero of the line after the last one, shifted by the same offset
		// TokenizeLines adds.
		var fileEnd = new SourceCoordinates(lines.Length + linesToAdd, 0);
		return new ParsedOutline(this, snapshot.Index, builder.BuildNodes(), fileEnd, new ParsedOutline.OutlineSource(lines, linesToAdd));
	}

	public virtual IEnumerable<Token> TokenizeLines(string[] rc, int line)
	{
		var state = default(XmlLineTokenizer.LineState);
		for (int i = 0; i < rc.Length; i++)
		{
			var lineInfo = new LineInfo(i + line, rc[i]);
			foreach (var token in MyTokenizer.TokenizeLine(rc[i], ref state))
				yield return new Token(token, lineInfo);
		}
	}

	internal virtual IReconstructedSemanticOutline ParseEmbedded(EmbeddedObjectNode node, string[] lines, int linesToAdd) => null;

	class TagBuilder
	{
		Token StartToken;
		Token EndToken;
		Token NameToken;
		bool IsSelfClosing;
		readonly List<XmlAttribute> MyAttributes = new List<XmlAttribute>();

		public TagBuilder(Token start, Token name)
		{
			StartToken = start;
			NameToken = name;
		}

		public override string ToString() => NameToken.Value ?? "";

		public List<XmlAttribute> Attributes => MyAttributes;

		/// <summary>
		/// Reads one attribute name, a Punctuation token classified as Other, plus an optional '='
		/// and value. IsSelfClosing is reset from each token classified, so it stays true only if
		/// the last one seen is "/". Returns true only for a valueless attribute, leaving the
		/// following token as Current; after a value or any stop it returns false and the caller
		/// steps forward.
		/// </summary>
		public bool ReadAttribute(PeekableEnumerator<Token> tokens)
		{
			var attrName = tokens.Current;
			if (attrName.Info.Kind != TokenCategory.Punctuation)
				return false;
			var state = ClassifyToken(attrName.Value);
			IsSelfClosing = state == TokenClass.Slash;
			if (state != TokenClass.Other)
				return false;
			if (!tokens.TryNext(out var next))
				return false;
			state = ClassifyToken(next.Value);
			IsSelfClosing = state == TokenClass.Slash;
			if (state == TokenClass.Equals)
			{
				if (!tokens.TryNext(out var value))
					return false;
				state = ClassifyToken(value.Value);
				IsSelfClosing = state == TokenClass.Slash;
				// A value that is "=", "/" or "?" is consumed but not recorded.
				if (state == TokenClass.Quote || state == TokenClass.Other)
					Attributes.Add(new XmlAttribute(attrName, value));
				return false;
			}
			Attributes.Add(new XmlAttribute(attrName, default(Token)));
			return true;
		}

		/// <summary>
		/// The terminator goes into the ContentToken slot and the name into TerminatorToken, the
		/// slot OutlineBuilder and ParsedOutline read names from.
		/// </summary>
		public TagInfo Finish(Token terminator)
		{
			EndToken = terminator;
			return new TagInfo(StartToken, EndToken, NameToken, IsSelfClosing, Attributes);
		}
	}

	public struct TagInfo
	{
		public readonly Token StartToken;
		public readonly Token ContentToken;
		public readonly Token TerminatorToken;
		public readonly bool IsSelfClosing;
		public readonly List<XmlAttribute> Attributes;

		public string RawText => StartToken.Text;

		public TagKind Kind => GetKind(IsSelfClosing, StartToken.Value);

		public TagInfo(Token start, Token content, Token terminator, bool isSelfClosing, List<XmlAttribute> attributes)
		{
			StartToken = start;
			ContentToken = content;
			TerminatorToken = terminator;
			IsSelfClosing = isSelfClosing;
			Attributes = attributes;
		}

		/// <summary>
		/// Form used for text runs: ContentToken is the run's last token, with no terminator or
		/// attributes.
		/// </summary>
		public TagInfo(Token start, Token content)
		{
			Attributes = null;
			StartToken = start;
			ContentToken = content;
			TerminatorToken = default(Token);
			IsSelfClosing = false;
		}

		public override string ToString() => TerminatorToken.Value;

		/// <summary>
		/// Text runs always count; a tag needs all three tokens placed on a line, which rejects the
		/// default TagInfo of a failed read.
		/// </summary>
		public bool HasContent
		{
			get
			{
				if (RawText == null)
					return StartToken.HasLine && TerminatorToken.HasLine && ContentToken.HasLine;
				return true;
			}
		}

		static TagKind GetKind(bool isSelfClosing, string startText)
		{
			// An opening token containing "/", as in "</", marks a closing tag even when the
			// self-closing flag is set.
			if (startText?.Contains("/") == true)
				return TagKind.Closing;
			if (isSelfClosing)
				return TagKind.SelfClosing;
			return TagKind.Plain;
		}
	}

	public struct XmlAttribute
	{
		public readonly Token Name;
		public readonly Token Value;

		public XmlAttribute(Token name, Token value)
		{
			Name = name;
			Value = value;
		}

		public override string ToString() => Name.Value + "=" + Value.Value;
	}

	public struct Token
	{
		public readonly XmlLineTokenizer.LexToken Info;
		public readonly LineInfo Line;
		public readonly string Text;

		public SourceCoordinates StartPosition => new SourceCoordinates(Line.LineNumber, Info.Start);
		public SourceCoordinates EndPosition => new SourceCoordinates(Line.LineNumber, Info.End);

		public Token(XmlLineTokenizer.LexToken info, LineInfo line, string text = null)
		{
			Info = info;
			Line = line;
			Text = text;
		}

		public string Value => Info.TextOf(Line?.LineText);

		public bool HasLine => Line != null;

		public override string ToString() => Info.ToString();
	}

	public enum TagKind
	{
		Plain,
		Closing,
		SelfClosing,
	}

	public enum TokenClass
	{
		Equals,
		Quote,
		Slash,
		Question,
		Other,
	}
}
