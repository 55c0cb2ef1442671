/*
 * Supplies editor services for a language by returning converters that run later. The base class
 * returns null for every service, while the derived class answers navigation, go-to and completion
 * requests by re-tokenizing the whole text line by line with its own tokenizer. Subclasses decide
 * which tokens count through IsMatchingToken, and each converter keeps the provider, tokenizer and
 * request text so its Convert can rescan without further input. The results are a symbol holding
 * all matching ranges, a fixed go-to result, or a sorted completion list of distinct matching
 * names.
 */
using System;
using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Documents;
using ZalmeZa.Tools;

public abstract class ParseProviderBase : IServiceFactory
{
	public virtual IConverter3<HandleContracts.IHasHandle> CreateReader(HandleContracts.IDescribedLocation location)
	{
		return null;
	}

	public virtual IConverter3<EditorContracts.INodeHost> CreateMatcher(EditorContracts.IAnnotatedNode node)
	{
		return null;
	}

	public virtual IConverter3<SymbolItem> CreateRenderer(NavigationTypes.NavigationRequest request)
	{
		return null;
	}

	public virtual IConverter3<IPackageIndex> CreateWriter(MethodTipTypes.MethodTipRequest request)
	{
		return null;
	}

	public virtual IConverter3<ILocationFinder> CreateResolver(Wrappers.IPermissionSet request)
	{
		return null;
	}

	public virtual DocumentPositions.IResultWithFlag CreateSource(DocumentPositions.IGoToRequest request)
	{
		return null;
	}

	/// <summary>
	/// Every Convert call returns the value given at construction, whatever node is passed.
	/// </summary>
	protected class ResultHolder<T1> : IConverter3<T1>
	{
		private readonly T1 m_Value;
		public ResultHolder(T1 value)
		{
			m_Value = value;
		}

		public T1 Convert(IPersistableNode node)
		{
			return m_Value;
		}
	}
}

public abstract class ParseProvider : ParseProviderBase
{
	protected abstract bool IsMatchingToken(IPresentable type, string text);
	protected abstract ITokenizer CreateTokenizer();

	public override IConverter3<SymbolItem> CreateRenderer(NavigationTypes.NavigationRequest request)
	{
		ParseLocation location = request.Details;
		// Nothing is offered unless the token under the caret passes IsMatchingToken.
		if (!IsMatchingToken(location.Token.Type, location.TokenText))
			return null;
		ITokenizer tokenizer = CreateTokenizer();
		return new NavigationProvider(this, tokenizer, location.Text, location.TokenText);
	}

	public override DocumentPositions.IResultWithFlag CreateSource(DocumentPositions.IGoToRequest request)
	{
		if (!IsMatchingToken(request.Details.Token.Type, request.Details.TokenText))
			return null;
		// A matching token always gets a final go-to result holding an empty declaration.
		return new GoToResultHolder(new EmptyDeclaration());
	}

	public override IConverter3<ILocationFinder> CreateResolver(Wrappers.IPermissionSet request)
	{
		ITokenizer tokenizer = CreateTokenizer();
		IPresentable type = request.Details.Token.Type;
		// A missing token type is treated as flags 8; for example, with type null, 8 & 32 is 0, so
		// a completion provider is still returned.
		int flags = type == null ? 8 : (int)type.Flags;
		if ((flags & 32) != 0)
			return null;
		return new CodeCompletionProvider(this, request, tokenizer);
	}

	private class EmptyDeclaration : DocumentPositions.IDeclaration, DocumentPositions.IResult
	{
	}

	private class NavigationProvider : IConverter3<SymbolItem>
	{
		private readonly ITokenizer m_Tokenizer;
		private readonly string m_Text;
		private readonly string m_TokenText;
		private readonly ParseProvider m_Provider;

		public NavigationProvider(ParseProvider provider, ITokenizer tokenizer, string text, string tokenText)
		{
			m_Tokenizer = tokenizer;
			m_Text = text;
			m_TokenText = tokenText;
			m_Provider = provider;
		}

		public SymbolItem Convert(IPersistableNode node)
		{
			List<SourceRange> ranges = new List<SourceRange>();
			int lineIndex = 0;
			IMatchableNode state = null;
			// Lexer state is passed by ref from line to line, so constructs that span lines keep
			// their state.
			foreach (string line in m_Text.Split('\n'))
			{
				DocumentReference reference = new DocumentReference(line, lineIndex++, null, null, LoadOptions2.None, default(DocumentPath));
				foreach (LexToken token in m_Tokenizer.TokenizeLine(reference, ref state))
				{
					string text = token.GetText(line);
					// A range is kept only when the token passes IsMatchingToken and its text
					// equals the requested token text exactly, including case.
					if (m_Provider.IsMatchingToken(token.Type, text) && text == m_TokenText)
						ranges.Add(SourceRange.MakeSingleLine(reference.Position, token.Start, token.End));
				}
			}
			return new SymbolItem(GeneralizedSymbolType.Unknown, m_TokenText, ranges.ToArray());
		}
	}

	private class GoToResultHolder : ResultHolder<DocumentPositions.IResult>, DocumentPositions.IResultWithFlag
	{
		public GoToResultHolder(DocumentPositions.IResult value) : base(value)
		{
		}

		public bool IsFinal
		{
			get { return true; }
		}
	}

	private class CodeCompletionProvider : IConverter3<ILocationFinder>
	{
		private readonly string m_Text;
		private readonly ParseProvider m_Provider;
		private readonly ITokenizer m_Tokenizer;
		private readonly SourceCoordinates m_Position;

		public CodeCompletionProvider(ParseProvider provider, Wrappers.IPermissionSet request, ITokenizer tokenizer)
		{
			m_Text = request.Details.Text;
			m_Provider = provider;
			m_Tokenizer = tokenizer;
			IPresentable type = request.Details.Token.Type;
			// With no token type, or with ReplaceWholeToken set, completion anchors at the start
			// of the token rather than at the request position.
			if (type == null || (type.Flags & ViewOptions.ReplaceWholeToken) != 0)
				m_Position = new SourceCoordinates(request.Details.Position.Line, request.Details.Token.Start);
			else
				m_Position = request.Details.Position;
		}

		public ILocationFinder Convert(IPersistableNode node)
		{
			// The set drops duplicates, so each name appears once however often it occurs in the
			// text.
			HashSet<string> names = new HashSet<string>();
			int lineIndex = 0;
			IMatchableNode state = null;
			string[] lines = m_Text.Split('\n');
			for (int i = 0; i < lines.Length; i++)
			{
				string line = lines[i];
				DocumentReference reference = new DocumentReference(line, lineIndex++, null, null, LoadOptions2.None, default(DocumentPath));
				foreach (LexToken token in m_Tokenizer.TokenizeLine(reference, ref state))
				{
					if (m_Provider.IsMatchingToken(token.Type, token.GetText(line)))
					{
						if (i != m_Position.Line || token.Start != m_Position.CharOffset)
							names.Add(token.GetText(line));
					}
				}
			}
			return new CompletionList(names, m_Position);
		}

		private class CompletionList : ILocationFinder
		{
			private readonly SourceCoordinates m_Position;
			private readonly List<IRecordInfo> m_Items = new List<IRecordInfo>();

			public CompletionList(HashSet<string> names, SourceCoordinates position)
			{
				foreach (string name in names)
					m_Items.Add(new EnumCompletionItem(name, null));
				// Sorted ordinally ignoring case, so for example "abc" comes before "Abd".
				m_Items.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.DisplayText, b.DisplayText));
				m_Position = position;
			}

			public EditContext GetLocation(IOutlineNode node, SourceCoordinates position)
			{
				// Both arguments are ignored, and the list and anchor fixed at construction are
				// always returned.
				return new EditContext(new CompletionSource(m_Items), m_Position, null, null, null, default(TextReplacement));
			}
		}
	}
}
