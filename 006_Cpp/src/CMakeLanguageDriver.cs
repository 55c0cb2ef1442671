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
[HandledFileTypes(".cmake;CMakeLists.txt", 1000)]
public class CMakeLanguageDriver : AbstractPlainTextDriver, ICodeOrganizationService, IDisposable
{
	private readonly CMakeOutlineParser _Parser = new CMakeOutlineParser();

	public CMakeLanguageDriver(VisualGdbLanguageServiceProps services)
	{
	}

	public ISemanticOutlineParser OutlineParser => null;

	public ICodeFormatter Formatter => null;

	public Type TokenType => typeof(HighLevelCMakeTokenType);

	public string LanguageId => CMakeNames.CMakeLanguageId;

	public string DisplayName => CMakeNames.CMakeDisplayName;

	public ICodeScanner CreateScanner(IScannerHost host, ScannerOptions options)
	{
		return null;
	}

	public IDocumentDriver CreateDocumentDriver(ISourceContext context, ICodeScanner scanner)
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
		/// taskControl and syncParse are accepted but never read, so parsing is always a full
		/// synchronous pass. Splitting on '\n' leaves any '\r' at the end of each line.
		/// </summary>
		private CMakeReconstructedOutline ComputeSemanticOutline(QuoteSnapshot quote, ITaskControl taskControl, bool syncParse = false)
		{
			return new CMakeReconstructedOutline(new CMakeScriptParser(null, 0).ParseStatements(null, quote.GetAllText().Split('\n')), quote.GetVersion(), this);
		}

		public IReconstructedSemanticOutline ComputeSemanticOutline(QuoteSnapshot quote, ITaskControl taskControl)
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
				// The snapshot is released from the request arguments here, in the constructor, so
				// Compute works from this copy.
				_Snapshot = ((ISourceQuoteSnapshotArgs)args).ReleaseQuoteSnapshot();
				_Parser = parser;
				_Mode = args.GetOpenMode();
			}

			public SemanticOutlineRequest.Result Compute(TaskControl taskControl)
			{
				var quote = new QuoteSnapshot(_Snapshot.Text, _Snapshot.Version);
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

			/// <summary>
			/// Names is null when the outline is null.
			/// </summary>
			public IndexableNameSet BuildNodes(IndexingContext context)
			{
				return new IndexableNameSet { Names = _Outline?.ToIndexableNames() };
			}
		}

		/// <summary>
		/// Once the enumerator has been exhausted, MoveNext is never called again, and every later
		/// TryGetNext returns false with a default item.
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

	private class CMakeEditorSession : IDocumentDriver, IDisposable
	{
		private ISourceContext _Context;
		private CMakeOutlineParser _Parser;

		public CMakeEditorSession(ISourceContext context, CMakeOutlineParser parser)
		{
			_Context = context;
			_Parser = parser;
		}

		public ILineTokenizer Tokenizer => _Parser.Tokenizer;

		public ICodeAnalyzer Analyzer => null;

		public ICodeParser Parser => _Parser;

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

		public virtual void ApplyEdit(IEditorView view, TextChange change, EditContext context)
		{
		}

		public virtual void OnCaretMoved(IEditorView view, CaretPosition position)
		{
		}
	}

	public class CMakeLineTokenizer : ILineTokenizer
	{
		private readonly TokenClassification[] _TokenClasses;
		private readonly CMakeTokenizer _LowLevelTokenizer = new CMakeTokenizer();

		/// <summary>
		/// The table is indexed by the enum's numeric value, so its size is the largest value plus
		/// one. Values that are not defined leave null slots.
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

			_TokenClasses = new TokenClassification[maxValue + 1];
			foreach (HighLevelCMakeTokenType value in values)
				_TokenClasses[(int)value] = TokenClassifications.FromEnum<HighLevelCMakeTokenType>(value);
		}

		private HighLevelCMakeTokenType ClassifyToken(CMakeTokenizer.TokenType type)
		{
			switch (type)
			{
				case CMakeTokenizer.TokenType.LineComment:
				case CMakeTokenizer.TokenType.BracketComment:
				case CMakeTokenizer.TokenType.OuterComment:
					return HighLevelCMakeTokenType.Comment;
				case CMakeTokenizer.TokenType.StringLiteral:
				case CMakeTokenizer.TokenType.BracketArgument:
					return HighLevelCMakeTokenType.Literal;
				case CMakeTokenizer.TokenType.VariableReference:
				case CMakeTokenizer.TokenType.EnvironmentVariableReference:
					return HighLevelCMakeTokenType.Variable;
				default:
					return HighLevelCMakeTokenType.Text;
			}
		}

		/// <summary>
		/// Parenthesis depth is carried across lines in the state object, so a command whose
		/// arguments span several lines is not mistaken for a new statement.
		/// </summary>
		public IEnumerable<TokenInfo> TokenizeLine(TokenizerInput input, ref ObsoleteTokenParserState rawState)
		{
			string fullText = input.Text;
			var rawCMakeState = (rawState as TokenizerState)?.Mode ?? default(CMakeTokenizer.TokenType);
			var parenLevel = (rawState as TokenizerState)?.Depth ?? 0;

			var st = rawCMakeState;
			var cmakeTokens =_LowLevelTokenizer.TokenizeLine(fullText, ref st);
			CMakeTokenizer.UnexpandedToken[] unexpected;
			// Variable expansion splits argument tokens into sub-tokens; lines with no '$' skip
			// that work.
			if (fullText.Contains('$'))
			{
				var filtered = new List<CMakeTokenizer.UnexpandedToken>();
				foreach (var t in cmakeTokens)
				{
					switch (t.Type)
					{
						case CMakeTokenizer.TokenType.UnquotedArgument:
						case CMakeTokenizer.TokenType.StringLiteral:
						case CMakeTokenizer.TokenType.BracketArgument:
							_LowLevelTokenizer.ExpandVariablesForToken(fullText, t, filtered);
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

			var filteredTokens = unexpected.ArrayWhere(token => token.Type != CMakeTokenizer.TokenType.WhiteSpace);

			List<TokenInfo> results = new List<TokenInfo>();
			bool seenNonCommentToken = false;

			for (int iToken = 0; iToken < filteredTokens.Length; iToken++)
			{
				var t = filteredTokens[iToken];

				HighLevelCMakeTokenType tokenType = ClassifyToken(t.Type);
				// A token counts as a command name only at depth zero, before any non-comment
				// token on the line, and only when it is directly followed by "(".
				if (t.Type == CMakeTokenizer.TokenType.UnquotedArgument && parenLevel == 0 && !seenNonCommentToken && iToken + 1 < filteredTokens.Length)
				{
					if (filteredTokens[iToken + 1].Type == CMakeTokenizer.TokenType.Parenthesis && filteredTokens[iToken + 1].Content(fullText) == "(")
						tokenType = HighLevelCMakeTokenType.Statement;
				}

				if (t.Type != CMakeTokenizer.TokenType.LineComment && t.Type != CMakeTokenizer.TokenType.BracketComment && t.Type != CMakeTokenizer.TokenType.OuterComment)
					seenNonCommentToken = true;

				if (t.Type == CMakeTokenizer.TokenType.Parenthesis)
				{
					string delim = t.Content(fullText);
					if (delim == "(")
						parenLevel++;
					else if (delim == ")" && parenLevel > 0)
						parenLevel--;
				}

				results.Add(new TokenInfo(_TokenClasses.TryGet((int)tokenType), t.Range, t.Location, fullText));
			}

			// The low-level tokenizer mode is saved as it stood after this line, for example
			// inside an unfinished bracket comment.
			rawState = new TokenizerState(st, parenLevel);
			return results;
		}

		private class TokenizerState : ObsoleteTokenParserState
		{
			public readonly CMakeTokenizer.TokenType Mode;
			public readonly int Depth;

			public TokenizerState(CMakeTokenizer.TokenType state, int parenLevel)
			{
				Mode = state;
				Depth = parenLevel;
			}

			/// <summary>
			/// The editor can stop retokenizing once a line's end state matches the one stored for
			/// it, so both mode and depth must be compared.
			/// </summary>
			public bool IsSameState(ObsoleteTokenParserState other)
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
