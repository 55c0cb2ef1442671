/*
 * Registers a CMake language driver that colors CMake text line by line and builds an outline of
 * its commands. The driver owns one CMakeOutlineParser, and every editor session created by
 * CreateDocumentDriver shares it, so there is one tokenizer and one outline parser per driver.
 * Outline requests go through CreateSession. An OutlineSession takes the text snapshot when it is
 * created, and on Compute it parses that text into commands and wraps the resulting
 * CMakeReconstructedOutline. Coloring goes through CMakeLineTokenizer, which passes a small state
 * object from each line to the next so that open multi-line tokens and parentheses are tracked.
 */
using CppProjectEngine.Interfaces;
using MeldeTia.Tools;
using Dravidor.LanguageDrivers.Cpp;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;
using ZalmeZa.Parsing;
using ZalmeZa.Parsing.SemanticOutline;
using System;
using System.Collections.Generic;
using System.Linq;

[CodeServicesDriver("cmake", "CMake", "CMake", true)]
[ExtensionProbing(".cmake;CMakeLists.txt", 1000)]
public class CMakeLanguageDriver : AbstractPlainTextDriver, ICodeOrganizationService, IDisposable
{
	/// <summary>
	/// Created once here and handed to every session from CreateDocumentDriver, so its tokenizer is
	/// shared by all CMake documents opened through this driver.
	/// </summary>
	private readonly CMakeOutlineParser _Parser = new CMakeOutlineParser();

	public CMakeLanguageDriver(VisualGdbLanguageServiceProps services)
	{
	}

	public ISemanticOutlineParser OutlineParser => _Parser;

	public ICodeFormatter Formatter => null;

	public Type TokenType => typeof(HighLevelCMakeTokenType);

	public string LanguageId => CMakeNames.CMakeLanguageId;

	public string DisplayName => CMakeNames.CMakeDisplayName;

	public ICodeScanner CreateScanner(IScannerHost host, ScannerOptions options)
	{
		return null;
	}

	public ILanguageService2 CreateDocumentDriver(SessionContext context, ICodeScanner scanner)
	{
		return new CMakeEditorSession(context, _Parser);
	}

	public void Dispose()
	{ }

	public class CMakeOutlineParser : CodeServicesDriverBase, ISemanticOutlineParser
	{
		public string DriverID => CMakeNames.CMakeLanguageId;

		public readonly CMakeLineTokenizer Tokenizer = new CMakeLineTokenizer();

		/// <summary>
		/// Splits the reference's Key on '\n' into lines and enumerates the CMake commands in them.
		/// The reference's Index is passed along as the outline version. A new CMakeParser is built
		/// on each call.
		/// </summary>
		private CMakeReconstructedOutline ComputeSemanticOutline(LocatedReference quote, ICancellationFlag taskControl, bool syncParse = false)
		{
			return new CMakeReconstructedOutline(new CMakeParser(null, 0).EnumerateFileCommands(null, quote.Key.Split('\n')), quote.Index, this);
		}

		public IReconstructedSemanticOutline ComputeSemanticOutline(LocatedReference quote, ICancellationFlag taskControl)
		{
			return ComputeSemanticOutline(quote, taskControl, false);
		}

		public override IOutlineComputation<SemanticOutlineRequest.Result> CreateSession(SemanticOutlineRequest.Arguments args)
		{
			return new OutlineSession(this, args);
		}

		private class OutlineSession : IOutlineComputation<SemanticOutlineRequest.Result>
		{
			private QuoteSnapshotData _Snapshot;
			private CMakeOutlineParser _Parser;
			private readonly SemanticOutlineRequest.OpenMode _Mode;

			public OutlineSession(CMakeOutlineParser parser, SemanticOutlineRequest.Arguments args)
			{
				// The snapshot is taken from the arguments at construction, so Compute parses that
				// captured text and version even if it runs later.
				_Snapshot = ((ISourceQuoteSnapshotArgs)args).ReleaseQuoteSnapshot();
				_Parser = parser;
				_Mode = args.GetOpenMode();
			}

			public SemanticOutlineRequest.Result Compute(TaskControl taskControl)
			{
				var quote = new LocatedReference(_Snapshot.Text, _Snapshot.Version);
				// The synchronous flag is a bit test on the open mode: any mode that includes
				// SynchronousParse yields true, and any other mode yields false.
				return new OutlineResult(_Parser.ComputeSemanticOutline(quote, taskControl, (_Mode & SemanticOutlineRequest.OpenMode.SynchronousParse) != 0));
			}
		}

		private class OutlineResult : SemanticOutlineRequest.Result
		{
			private CMakeReconstructedOutline _Outline;

			public OutlineResult(CMakeReconstructedOutline outline)
			{
				_Outline = outline;
			}

			public IOutlineScope Scope => null;

			public IVersionedOutline Outline => _Outline;

			public IndexableNameSet BuildNodes(IndexingContext context)
			{
				// A null outline gives a set whose Names is null instead of throwing.
				return new IndexableNameSet { Names = _Outline?.ToIndexableNames() };
			}
		}

		/// <summary>
		/// Wraps an enumerator so that the end of the sequence is remembered: once MoveNext returns
		/// false, it is never called again.
		/// </summary>
		public class LookaheadEnumerator<T> : IDisposable
		{
			System.Collections.Generic.IEnumerator<T> _Enumerator;
			bool _Done;

			public T Current => _Enumerator.Current;

			public bool IsDone
			{
				get => _Done;
				private set => _Done = value;
			}

			public LookaheadEnumerator(System.Collections.Generic.IEnumerable<T> items)
			{
				_Enumerator = items.GetEnumerator();
			}

			/// <summary>
			/// With two items, successive calls return true, true, false, false, and each call that
			/// returns false sets item to default(T).
			/// </summary>
			public bool TryGetNext(out T item)
			{
				if (!IsDone)
					IsDone = !_Enumerator.MoveNext();

				item = !IsDone ? _Enumerator.Current : default(T);
				return !IsDone;
			}

			public void Dispose() => _Enumerator.Dispose();
		}
	}

	/// <summary>
	/// Editor session for one CMake document. Apart from the shared tokenizer and outline parser,
	/// its members return null, default values or SourceRange.Invalid, or do nothing.
	/// </summary>
	private class CMakeEditorSession : ILanguageService2, IDisposable
	{
		private SessionContext _Context;
		private CMakeOutlineParser _Parser;

		public CMakeEditorSession(SessionContext context, CMakeOutlineParser parser)
		{
			_Context = context;
			_Parser = parser;
		}

		public ITokenizer Tokenizer => _Parser.Tokenizer;

		public ICodeAnalyzer Analyzer => null;

		public ISemanticOutlineParser Parser => _Parser;

		public void Dispose()
		{
		}

		public virtual CompletionResult<CompletionItem> GetCompletions(IEditorView view, SourceCoordinates coordinates, string prefix, EditingParameters parameters)
		{
			return default(CompletionResult<CompletionItem>);
		}

		public virtual void OnCharTyped(IEditorView view, char ch)
		{
		}

		public virtual void ApplyEdit(IEditorView view, TextEdit change, EditContext context)
		{
		}

		public virtual void OnCaretMoved(IEditorView view, SourceCoordinates position)
		{
		}

		public SourceRange GetWordExtents(SourceCoordinates position, CustomKind filter)
		{
			return SourceRange.Invalid;
		}

		public StringOrValue<EditingHandler> HandleSmartIndentation(SourceCoordinates position, string text, EditingParameters parameters)
		{
			return default(StringOrValue<EditingHandler>);
		}

		public DocumentReference CreateTokenizationRequestTemplate()
		{
			return null;
		}

		public void HandleClickWithModifiers(KeyCommandEventArgs args)
		{
		}
	}

	public class CMakeLineTokenizer : ITokenizer
	{
		private readonly IPresentable[] _TokenClasses;
		private readonly ArgumentTokenizer _LowLevelTokenizer = new ArgumentTokenizer();

		/// <summary>
		/// Builds a lookup table indexed by the numeric token type. With enum values 0 to 4 the
		/// array has five slots, and each slot holds the wrapped color mapping for that value.
		/// </summary>
		public CMakeLineTokenizer()
		{
			var values = Enum.GetValues(typeof(HighLevelCMakeTokenType));
			int maxValue = 0;
			foreach (HighLevelCMakeTokenType value in values)
			{
				if ((int)value > maxValue)
					maxValue = (int)value;
			}

			_TokenClasses = new IPresentable[maxValue + 1];
			foreach (HighLevelCMakeTokenType value in values)
				_TokenClasses[(int)value] = ColorMapping.Wrap(value);
		}

		/// <summary>
		/// Comments and both bracket-argument kinds are colored as Comment, quoted strings as
		/// Literal, and both variable starts as Variable. Every other kind, including Unquoted and
		/// Bracket, falls back to Text.
		/// </summary>
		private HighLevelCMakeTokenType ClassifyToken(ArgumentTokenizer.TokenKind type)
		{
			switch (type)
			{
				case ArgumentTokenizer.TokenKind.Comment:
				case ArgumentTokenizer.TokenKind.BracketArgument:
				case ArgumentTokenizer.TokenKind.BracketArgumentEnd:
					return HighLevelCMakeTokenType.Comment;
				case ArgumentTokenizer.TokenKind.DoubleQuoted:
				case ArgumentTokenizer.TokenKind.SingleQuoted:
					return HighLevelCMakeTokenType.Literal;
				case ArgumentTokenizer.TokenKind.VariableStart:
				case ArgumentTokenizer.TokenKind.QuotedVariableStart:
					return HighLevelCMakeTokenType.Variable;
				default:
					return HighLevelCMakeTokenType.Text;
			}
		}

		public IEnumerable<LexToken> TokenizeLine(DocumentReference input, ref IMatchableNode rawState)
		{
			string fullText = input.Name;
			// Restores the state from the previous line. On the first line, or when rawState is
			// not a TokenizerState, the low-level mode takes its default value and the parenthesis
			// depth starts at zero.
			var rawCMakeState = (rawState as TokenizerState)?.Mode ?? default(ArgumentTokenizer.TokenKind);
			var parenLevel = (rawState as TokenizerState)?.Depth ?? 0;

			var st = rawCMakeState;
			// st is passed by reference, so after this call it holds the mode at the end of this
			// line, and that mode is what gets stored for the next line.
			var cmakeTokens =_LowLevelTokenizer.Tokenize(fullText, ref st);
			ArgumentTokenizer.TokenSpan[] unexpected;
			// Only lines that contain '$' have their unquoted and quoted tokens split further by
			// SplitByVariables, which gives variable references their own spans. Other lines keep
			// the low-level tokens unchanged.
			if (fullText.Contains('$'))
			{
				var filtered = new List<ArgumentTokenizer.TokenSpan>();
				foreach (var t in cmakeTokens)
				{
					switch (t.Kind)
					{
						case ArgumentTokenizer.TokenKind.Unquoted:
						case ArgumentTokenizer.TokenKind.DoubleQuoted:
						case ArgumentTokenizer.TokenKind.SingleQuoted:
							_LowLevelTokenizer.SplitByVariables(fullText, t, filtered);
							break;
						default:
							filtered.Add(t);
							break;
					}
				}
				unexpected = filtered.ToArray();
			}
			else
				unexpected = cmakeTokens;

			// Tokens of kind None are dropped and get no color span.
			var filteredTokens = unexpected.ArrayWhere(token => token.Kind != ArgumentTokenizer.TokenKind.None);

			List<LexToken> results = new List<LexToken>();
			bool seenNonCommentToken = false;

			for (int iToken = 0; iToken < filteredTokens.Length; iToken++)
			{
				var t = filteredTokens[iToken];

				HighLevelCMakeTokenType tokenType = ClassifyToken(t.Kind);
				// A command name must be the first non-comment token at depth zero, must be an
				// unquoted word, and must be followed directly by a '(' bracket token. In
				// "add_executable(app main.cpp)", "add_executable" becomes Statement, "(" raises
				// the depth to 1, and "app" stays Text because the depth is no longer zero.
				if (t.Kind == ArgumentTokenizer.TokenKind.Unquoted && parenLevel == 0 && !seenNonCommentToken && iToken + 1 < filteredTokens.Length)
				{
					if (filteredTokens[iToken + 1].Kind == ArgumentTokenizer.TokenKind.Bracket && filteredTokens[iToken + 1].Extract(fullText) == "(")
						tokenType = HighLevelCMakeTokenType.Statement;
				}

				if (t.Kind != ArgumentTokenizer.TokenKind.Comment && t.Kind != ArgumentTokenizer.TokenKind.BracketArgument && t.Kind != ArgumentTokenizer.TokenKind.BracketArgumentEnd)
					seenNonCommentToken = true;

				// The depth carries over to later lines, so arguments that continue a command on
				// the next line are not mistaken for a command name. A ')' at depth zero is
				// ignored, which keeps the depth from going negative.
				if (t.Kind == ArgumentTokenizer.TokenKind.Bracket)
				{
					string delim = t.Extract(fullText);
					if (delim == "(")
						parenLevel++;
					else if (delim == ")" && parenLevel > 0)
						parenLevel--;
				}

				results.Add(new LexToken(_TokenClasses.TryGet((int)tokenType), t.Start, t.End, fullText));
			}

			// Replaces the caller's state with this line's end mode and depth.
			rawState = new TokenizerState(st, parenLevel);
			return results;
		}

		private class TokenizerState : IMatchableNode
		{
			public readonly ArgumentTokenizer.TokenKind Mode;
			public readonly int Depth;

			public TokenizerState(ArgumentTokenizer.TokenKind state, int parenLevel)
			{
				Mode = state;
				Depth = parenLevel;
			}

			/// <summary>
			/// Two states match only when both the low-level mode and the depth are equal.
			/// </summary>
			public bool Matches(IMatchableNode other)
			{
				return other is TokenizerState s && s.Mode == Mode && s.Depth == Depth;
			}
		}
	}

	private static class CMakeNames
	{
		public const string CMakeDisplayName = "CMake";
		public const string CMakeLanguageId = "cmake";
		public const string CMakeFileExtension = ".cmake";
	}
}
