/*
 * Splits one editor line of C# into colored tokens using Roslyn's tokenizer, and carries an
 * unterminated construct over to the next line. TokenizeLine puts any carried text in front of the
 * line and runs GetTokens on the joined text plus a sentinel line. It then clips each token to the
 * current line, classifies it with ClassifyToken and an optional semantic cache, and wraps it in
 * one of the shared TokenFormat styles. When a token runs past the line's end, a CarryOverState is
 * returned through the ref parameter, and the next call must receive it for multi-line comments
 * and strings to continue.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Dravidor.LanguageDriver.CSharp;
using ZalmeZa.Editor.Coordinates;
using System;
using System.Collections.Generic;
using System.Linq;

public class CSharpTokenizer : ITokenizer
{
	/// <summary>
	/// One shared style per CSharpTokenType value, indexed by the enum's integer value, so any type
	/// used for a token must lie in 0 to 7.
	/// </summary>
	private TokenFormat[] Styles;

	public CSharpTokenizer()
	{
		Styles = Enumerable.Range(0, 8).Select(i => new TokenFormat((CSharpTokenType)i)).ToArray();
	}

	public IEnumerable<LexToken> TokenizeLine(DocumentReference lineToTokenize, ref IMatchableNode beginStructuralDescription)
	{
		List<LexToken> elements = new List<LexToken>();
		int start = 0, firstRelevantCharacter = 0;
		// Optional semantic classifications keyed by line position and column; null when the line
		// has no token cache.
		var classifications = (lineToTokenize.Kind as SemanticEditorSession.TokenCache)?.TokenTypes;

		string text = lineToTokenize.Name;
		IMatchableNode newStructuralDescription = null;
		if (beginStructuralDescription is CarryOverState carryOver)
		{
			// The carried text and a newline are put in front so Roslyn sees the open construct;
			// columns below firstRelevantCharacter belong to the previous line and are subtracted
			// from every reported offset.
			firstRelevantCharacter = start = carryOver.Text.Length + 1;
			text = carryOver.Text + '\n' + text;
		}

		// The sentinel second line lets an unterminated comment or string run past the line end,
		// which is how carry-over is detected below; on a normal line the sentinel identifier
		// starts at text.Length + 1 and the loop stops there.
		foreach (var token in GetTokens(text + "\nnextline"))
		{
			if (token.Kind is SyntaxKind.WhitespaceTrivia or SyntaxKind.EndOfLineTrivia or SyntaxKind.EndOfFileToken)
				continue;
			int st = token.Start;
			int end = token.End;
			// Tokens wholly inside the carried text are dropped, and one that straddles it is
			// clipped to start on the current line.
			if (st < firstRelevantCharacter)
			{
				if(end <= firstRelevantCharacter)
					continue;
				st = firstRelevantCharacter;
			}

			if (end == text.Length + 1)
				end--;    //Artificially added character

			if (st == text.Length + 1)
				break;    //We stopped at the artificially added string

			if (end > text.Length)
			{
				string extraText;
				if(token.Kind == SyntaxKind.MultiLineCommentTrivia)
					extraText = "/*";
				else
					extraText = text.Substring(token.Start, text.Length - token.Start);

				end = text.Length;
				newStructuralDescription = new CarryOverState(extraText);
			}

			var str = text.Substring(st, end - st);
			if (string.IsNullOrWhiteSpace(str))
				continue;

			// Skips a token that overlaps one already emitted, since start moves to each emitted
			// token's end.
			if (st < start)
				continue;

			var tokenType = ClassifyToken(token.Kind, str);
			var tokenTypeEx = tokenType;
			// var is shown as a keyword whatever Roslyn's kind, while tokenType keeps the raw
			// class for the dot check below.
			if (str == "var")
				tokenTypeEx = CSharpTokenType.Keyword;
			if (tokenTypeEx == CSharpTokenType.Identifier)
			{
				// Identifiers may be recolored from the semantic cache, looked up by the line's
				// position and the column within the line itself.
				if (classifications != null && classifications.TryGetValue(new SourceCoordinates(lineToTokenize.Position, st - firstRelevantCharacter), out var mappedTokenType))
					tokenTypeEx = mappedTokenType;
			}
			var tokenDisplay = new LexToken(Styles[(int)tokenTypeEx], st - firstRelevantCharacter, end - firstRelevantCharacter, lineToTokenize.Name);
			if (tokenType == CSharpTokenType.Operator && str == ".")
				tokenDisplay.State |= Permission.ParsingHintBit;
			elements.Add(tokenDisplay);
			start = end;
		}

		// Null when nothing ran past the line end, which ends any carry-over.
		beginStructuralDescription = newStructuralDescription;
		return elements;
	}

	private IEnumerable<RawToken> GetTokens(string text)
	{
		// Flattens each Roslyn token with its leading and trailing trivia into RawTokens in text
		// order, so comments and whitespace arrive as their own items.
		foreach (var token in SyntaxFactory.ParseTokens(text))
		{
			if (token.HasLeadingTrivia)
				foreach (var trivia in token.LeadingTrivia)
					yield return new RawToken(trivia.Kind(), trivia.FullSpan.Start, trivia.FullSpan.End);
			yield return new RawToken(token.Kind(), token.Span.Start, token.Span.End);
			if (token.HasTrailingTrivia)
				foreach (var trivia in token.TrailingTrivia)
					yield return new RawToken(trivia.Kind(), trivia.FullSpan.Start, trivia.FullSpan.End);
		}
	}

	private static CSharpTokenType ClassifyToken(SyntaxKind kind, string str)
	{
		switch (kind)
		{
			// Keyword kinds are matched as ranges of SyntaxKind's numeric values, so this relies
			// on each range holding only keyword kinds.
			case >= SyntaxKind.BoolKeyword and <= SyntaxKind.ImplicitKeyword:
			case >= SyntaxKind.YieldKeyword and <= SyntaxKind.NotKeyword:
			case >= SyntaxKind.WithKeyword and <= SyntaxKind.AllowsKeyword:
			case >= SyntaxKind.ElifKeyword and <= SyntaxKind.ReferenceKeyword:
			case >= SyntaxKind.LoadKeyword and <= SyntaxKind.VarKeyword:
				return CSharpTokenType.Keyword;
			case SyntaxKind.XmlCommentStartToken:
			case SyntaxKind.XmlCommentEndToken:
			case SyntaxKind.EndOfDocumentationCommentToken:
			case SyntaxKind.SingleLineCommentTrivia:
			case SyntaxKind.MultiLineCommentTrivia:
			case SyntaxKind.DocumentationCommentExteriorTrivia:
			case SyntaxKind.SingleLineDocumentationCommentTrivia:
			case SyntaxKind.MultiLineDocumentationCommentTrivia:
			case SyntaxKind.XmlComment:
				return CSharpTokenType.Comment;
			case SyntaxKind.CharacterLiteralToken:
			case SyntaxKind.StringLiteralToken:
			case SyntaxKind.SingleLineRawStringLiteralToken:
			case SyntaxKind.MultiLineRawStringLiteralToken:
			case SyntaxKind.Utf8StringLiteralToken:
			case SyntaxKind.Utf8SingleLineRawStringLiteralToken:
			case SyntaxKind.Utf8MultiLineRawStringLiteralToken:
			case SyntaxKind.StringLiteralExpression:
			case SyntaxKind.CharacterLiteralExpression:
			case SyntaxKind.Utf8StringLiteralExpression:
			case SyntaxKind.InterpolatedStringStartToken:
			case SyntaxKind.InterpolatedStringEndToken:
			case SyntaxKind.InterpolatedVerbatimStringStartToken:
			case SyntaxKind.InterpolatedStringToken:
			case SyntaxKind.InterpolatedStringTextToken:
			case SyntaxKind.InterpolatedStringExpression:
			case SyntaxKind.InterpolatedStringText:
			case SyntaxKind.InterpolatedSingleLineRawStringStartToken:
			case SyntaxKind.InterpolatedMultiLineRawStringStartToken:
			case SyntaxKind.InterpolatedRawStringEndToken:
				return CSharpTokenType.Literal;
			// Everything else is an Identifier when its text starts with a letter and an Operator
			// otherwise.
			default: return char.IsLetter(str.FirstOrDefault()) ? CSharpTokenType.Identifier : CSharpTokenType.Operator;
		}
	}

	public struct RawToken
	{
		public readonly SyntaxKind Kind;
		public readonly int Start, End;

		public RawToken(SyntaxKind kind, int start, int end)
		{
			Kind = kind;
			Start = start;
			End = end;
		}
	}

	/// <summary>
	/// Display style for one token class; identifiers get CanPopTypeName and comments or literals
	/// get StringOrCommentBit. One instance serves all tokens of a class, so PresenterCache is
	/// shared by them too.
	/// </summary>
	public class TokenFormat : IPresentable
	{
		public readonly CSharpTokenType TokenType;
		private readonly ViewOptions _flags;
		private object? _presenterCache;

		public ViewOptions Flags => _flags;

		public TokenFormat(CSharpTokenType type)
		{
			TokenType = type;
			if (type == CSharpTokenType.Identifier)
				_flags = _flags | ViewOptions.CanPopTypeName;
			if (type == CSharpTokenType.Comment || type == CSharpTokenType.Literal)
				_flags = _flags | ViewOptions.StringOrCommentBit;
		}

		public object RawValueForColorMapping => TokenType;
		public object? PresenterCache { get => _presenterCache; set => _presenterCache = value; }
		public Colors ColorIndex
		{
			get
			{
				switch (TokenType)
				{
					case CSharpTokenType.Identifier: return Colors.IdentifierList;
					case CSharpTokenType.Keyword: return Colors.CSharpKeyword;
					case CSharpTokenType.Literal: return Colors.StringConstant;
					case CSharpTokenType.Comment: return Colors.Comment;
					case CSharpTokenType.Operator: return Colors.Operator;
					default: return Colors.Unknown;
				}
			}
		}

		public override string ToString()=>TokenType.ToString();
	}

	/// <summary>
	/// Text carried from an unfinished line; two states match only when the other is also a
	/// CarryOverState with equal text.
	/// </summary>
	private class CarryOverState : IMatchableNode
	{
		public readonly string Text;

		public CarryOverState(string s)
		{
			Text = s;
		}

		public bool Matches(IMatchableNode other)
		{
			return other is CarryOverState && ((CarryOverState)other).Text == Text;
		}

		public override string ToString()
		{
			return Text;
		}
	}
}
