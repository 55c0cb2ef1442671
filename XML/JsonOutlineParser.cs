/*
 * Builds a nested outline of the objects and arrays in a JSON document. JsonDriver splits the text
 * into lines and lexes them lazily, carrying lexer state from line to line and tagging each token
 * with its line. JsonOutlineBuilder pulls those tokens through a PeekableEnumerator, and
 * ParseObject recursively groups them into JsonValueNode trees. BuildNode and the JsonOutlineNode
 * constructor call each other to turn those trees into outline nodes, and each node can register a
 * fold on the shared result. Separately, JsonTokenizer lexes single lines for coloring and maps
 * each lexer token type to a style object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.SymbolIndexes;
using ZalmeZa.Tools;

class JsonOutlineBuilder : OutlineResultBase
{
	/// <summary>
	/// Reads the whole token stream before returning, which is why BuildOutline can dispose the
	/// enumerator right after construction.
	/// </summary>
	public JsonOutlineBuilder(OutlineParserBase parser, int versionID, OutlineParserBase.PeekableEnumerator<JsonDriver.JsonToken> enumerator) : base(parser, versionID)
	{
		List<JsonOutlineNode> childNodes = new List<JsonOutlineNode>();
		// Each pass reads one value; scalars between the top-level values are passed over.
		while (!enumerator.IsExhausted)
		{
			var root = ParseObject(enumerator);
			if (root != null)
			{
				// The index restarts for every root, so elements of two top-level arrays are both
				// numbered from [0].
				int index = 0;
				foreach (var e in root.Entries)
					childNodes.Add(BuildNode(index++, e, null));
			}
		}
		TopLevelNodes = childNodes.ToArray();
	}

	internal JsonOutlineNode BuildNode(int index, KeyValuePair<JsonDriver.JsonToken, JsonValueNode> element, JsonOutlineNode parentNode = null)
	{
		// Array elements carry a default key, so they fall back to the index; the third element,
		// index 2, is named "[2]".
		var name = element.Key.Text?.Trim('"') ?? $"[{index}]";
		// The range ends at the start of the closing bracket; an unclosed value keeps a default
		// close token, which gives an invalid end.
		var range = new SourceRange(element.Value.OpenToken.StartCoordinates, element.Value.CloseToken.StartCoordinates);
		// Every node gets the Property icon. The node's constructor calls back into BuildNode for
		// its entries, so the whole subtree is built here.
		return new JsonOutlineNode(this, range, new LocalVisitableNodeName("json", name), GeneralizedSymbolType.Property, parentNode, element);
	}

	/// <summary>
	/// Consumes exactly one token before deciding. It returns null both when the stream is
	/// exhausted and for any token other than "{" or "[", so scalar values are swallowed without
	/// producing a node.
	/// </summary>
	JsonValueNode ParseObject(OutlineParserBase.PeekableEnumerator<JsonDriver.JsonToken> enumerator)
	{
		if (!enumerator.TryNext(out var firstToken))
			return null;
		if (firstToken.Text == "{")
		{
			var ret = new JsonValueNode
			{
				OpenToken = firstToken,
			};
			// The loop stops on the first token that is not a key or not followed by a colon,
			// leaving the object without a close token unless that token is its closing bracket.
			while (enumerator.TryNext(out var nextNonWhitespace) && (nextNonWhitespace.Lex.Type == Lexer.TokenType.Identifier || nextNonWhitespace.Lex.Type == Lexer.TokenType.String)
			&& enumerator.TryNext(out var colon) && colon.Text == ":")
			{
				// Scalar values come back null and are not stored, so {"a":1,"b":{}} keeps only
				// the entry "b".
				var value = ParseObject(enumerator);
				if (value != null)
					ret.Entries.Add(new KeyValuePair<JsonDriver.JsonToken, JsonValueNode>(nextNonWhitespace, value));
				// Reads the separator after a value; a nested value has already consumed its own
				// closing bracket.
				if (!enumerator.TryNext(out var terminator))
					break;
				if (terminator.Text == "}")
				{
					ret.CloseToken = terminator;
					break;
				}
				else if (terminator.Text != ",")
					continue;
			}
			// When the loop stopped on a token read in place of a key or colon, Current still
			// holds that token; if it is the closing bracket, it closes the object.
			if (!enumerator.IsExhausted && enumerator.Current.Text == "}")
				ret.CloseToken = enumerator.Current;
			return ret;
		}
		else if (firstToken.Text == "[")
		{
			var ret = new JsonValueNode
			{
				OpenToken = firstToken,
			};
			while (true)
			{
				var value = ParseObject(enumerator);
				if (value != null)
					ret.Entries.Add(new KeyValuePair<JsonDriver.JsonToken, JsonValueNode>(default(JsonDriver.JsonToken), value));
				else if (!enumerator.IsExhausted && enumerator.Current.Text == "]")
				{
					// In an empty array the token read in place of a value is its closing bracket.
					ret.CloseToken = enumerator.Current;
					break;
				}
				// For [1,2], each scalar is swallowed by ParseObject and the following "," or "]"
				// is read here.
				if (!enumerator.TryNext(out var terminator))
					break;
				if (terminator.Text == "]")
				{
					ret.CloseToken = terminator;
					break;
				}
				else if (terminator.Text != ",")
					continue;
			}
			return ret;
		}
		else
			return null;
	}
}

/// <summary>
/// Intermediate tree for one object or array. A bracket that was never found stays a default token
/// with no position.
/// </summary>
class JsonValueNode
{
	public JsonDriver.JsonToken OpenToken;
	public JsonDriver.JsonToken CloseToken;
	public List<KeyValuePair<JsonDriver.JsonToken, JsonValueNode>> Entries = new List<KeyValuePair<JsonDriver.JsonToken, JsonValueNode>>();
}

class JsonOutlineNode : OutlineNodeBase
{
	/// <summary>
	/// Builds the children depth-first through BuildNode, so their folds are registered before this
	/// node's own.
	/// </summary>
	public JsonOutlineNode(JsonOutlineBuilder outline, SourceRange range, LocalVisitableNodeName name, GeneralizedSymbolType icon, OutlineNodeBase parent, KeyValuePair<JsonDriver.JsonToken, JsonValueNode> element)
		: base(outline, range, name, icon, parent, default(IndexableNameSubtype))
	{
		List<JsonOutlineNode> childNodes = new List<JsonOutlineNode>();
		int childIndex = 0;
		Flags |= SemanticOutlineNodeFlags.HasKey;
		// Array elements have no positioned key, so their primary location falls back to the start
		// of the value's range.
		if (element.Key.HasPosition)
			PrimaryLocation = element.Key.StartCoordinates;
		else
			PrimaryLocation = EntireRange.InclusiveStart;
		foreach (var c in element.Value.Entries)
			childNodes.Add(outline.BuildNode(childIndex++, c, this));
		// The fold runs from just after the opening bracket to the start of the closing one. It is
		// only requested when both brackets were found, and AddElision still rejects single-line
		// nodes.
		if (element.Value.OpenToken.HasPosition && element.Value.CloseToken.HasPosition)
			outline.AddElision(this, new SourceRange(element.Value.OpenToken.EndCoordinates, element.Value.CloseToken.StartCoordinates));
		ChildNodes = childNodes.ToArray();
	}
}

class JsonDriver : OutlineParserBase
{
	/// <summary>
	/// This one tokenizer instance serves as the driver's Tokenizer and also supplies the lexer
	/// that BuildOutline uses.
	/// </summary>
	private JsonTokenizer _Formatter = new JsonTokenizer();

	public JsonDriver()
		: base("json", "JSON", "json")
	{
	}

	internal override LineTokenizerBase Tokenizer => _Formatter;

	internal override OutlineResultBase BuildOutline(LocatedReference doc, int versionID, ICancellationFlag options, bool onOutlining = false)
	{
		// Splitting only on '\n' leaves any '\r' at the end of each line, where it is passed to
		// the lexer.
		var lines = doc.Key.Split('\n');
		using (var enumerator = new PeekableEnumerator<JsonToken>(TokenizeLines(lines)))
			return new JsonOutlineBuilder(this, doc.Index, enumerator);
	}

	public IEnumerable<JsonToken> TokenizeLines(string[] lines)
	{
		LineInfo containingLine = null;

		Lexer.TokenType currentTokenType = default(Lexer.TokenType);

		for (int i = 0; i < lines.Length; i++)
		{
			containingLine = new LineInfo(i, lines[i]);

			// The token type passed by ref carries the lexer's state at the end of one line into
			// the next.
			var tokens = _Formatter.lexer.Tokenize(lines[i], ref currentTokenType, 0);

			foreach (var t in tokens)
			{
				// All tokens of a line share one LineInfo, which gives them their line number and
				// the text their Text property is cut from.
				yield return new JsonToken(t, containingLine);
			}
		}
	}

	private class JsonTokenizer : LineTokenizerBase
	{
		public override Type TokenKindType => typeof(Lexer.TokenType);

		/// <summary>
		/// Restores the lexer state from vstate, treating null as the default, lexes asset.Name as
		/// the line text, and writes the resulting state back for the next line.
		/// </summary>
		public override IEnumerable<LexToken> TokenizeLine(DocumentReference asset, ref IMatchableNode vstate)
		{
			var currentState = (vstate as JsonLexerState)?.TokenType ?? default(Lexer.TokenType);
			var tokens = lexer.Tokenize(asset.Name, ref currentState, 0);

			// A line that ends in the default state leaves vstate null, which the first line of
			// this method reads back as the default.
			vstate = JsonLexerState.CreateFor(currentState);

			List<LexToken> ret = new List<LexToken>();

			foreach (var t in tokens)
			{
				// Styles are looked up by the numeric token type from the prebuilt table, so
				// lexing allocates no new style objects.
				ret.Add(new LexToken(_Styles.TryGet((int)t.Type), t.Start, t.End, asset.Name));
			}

			return ret.ToArray();
		}

		internal Lexer lexer = new Lexer(null, null, false);

		/// <summary>
		/// One style is prebuilt for each token type value from 0 through 11.
		/// </summary>
		private JsonTokenStyle[] _Styles = Enumerable.Range(0, 12).Select(i => new JsonTokenStyle((Lexer.TokenType)i)).ToArray();

		public class JsonTokenStyle : IPresentable
		{
			public readonly Lexer.TokenType TokenType;

			public ViewOptions Flags { get; }

			public JsonTokenStyle(Lexer.TokenType tokenType)
			{
				TokenType = tokenType;
			}

			public object RawValueForColorMapping => TokenType;

			public object PresenterCache { get; set; }
		}

		public class JsonLexerState : IMatchableNode
		{
			public readonly Lexer.TokenType TokenType;

			public JsonLexerState(Lexer.TokenType tokenType)
			{
				TokenType = tokenType;
			}

			/// <summary>
			/// Two states match only when both are JsonLexerState with the same token type; a null
			/// other never matches.
			/// </summary>
			public bool Matches(IMatchableNode other)
			{
				var state = other as JsonLexerState;
				return state != null && state.TokenType == TokenType;
			}

			public static JsonLexerState CreateFor(Lexer.TokenType tokenType)
			{
				if (tokenType == default(Lexer.TokenType))
					return null;
				return new JsonLexerState(tokenType);
			}
		}
	}

	/// <summary>
	/// A default JsonToken has a null Position, so HasPosition is false and both coordinates are
	/// invalid. The parser uses it to mean an absent key or bracket.
	/// </summary>
	public struct JsonToken
	{
		public readonly Lexer.LexToken Lex;
		public readonly LineInfo Position;

		public SourceCoordinates StartCoordinates => Position == null ? SourceCoordinates.Invalid : new SourceCoordinates(Position.LineNumber, Lex.Start);

		public SourceCoordinates EndCoordinates => Position == null ? SourceCoordinates.Invalid : new SourceCoordinates(Position.LineNumber, Lex.End);

		public JsonToken(Lexer.LexToken lex, LineInfo position)
		{
			Lex = lex;
			Position = position;
		}

		/// <summary>
		/// A token without a position passes null as the line text.
		/// </summary>
		public string Text => Lex.GetText(Position?.LineText);

		public bool HasPosition => Position != null;

		public override string ToString() => Lex.ToString();
	}
}
