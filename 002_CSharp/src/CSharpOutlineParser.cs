using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using MeldeTia.Tools;
using Dravidor.LanguageDriver.CSharp;
using Dravidor.LanguageDriver.CSharp.ProjectIntegration;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing;
using ZalmeZa.Parsing.SemanticOutline;

public class CSharpOutlineParser : SemanticParserBase, IHighlightingSource, ISemanticOutlineParser, IParserDriver
{
	private CSharpTokenizer m_tokenizer;
	private readonly string m_driverID;
	private readonly ILanguageSettings m_language = new CSharpLanguageSettings("csharp", ".");

	public CSharpOutlineParser(CSharpTokenizer tokenizer, DriverDescriptor descriptor)
	{
		m_tokenizer = tokenizer;
		m_driverID  = descriptor?.GetID();
	}

	public IEditorOptions FormattingOptions => default(IEditorOptions);

	public ILanguageSettings Language => m_language;

	public string DriverID => m_driverID;

	public override IJob<IHighlightingResult> CreateHighlightingJob(IHighlightingRequest request)
	{
		return new HighlightingJob(this, request);
	}

	static CSharpTokenType SymbolKindToTokenType(SymbolKind kind)
	{
		switch (kind)
		{
			case SymbolKind.NamedType:
				return CSharpTokenType.Type;
			case SymbolKind.Method:
				return CSharpTokenType.Method;
			default:
				return CSharpTokenType.None;
		}
	}

	public override IDefinitionLocator CreateDefinitionLocator(DefinitionRequest request)
	{
		return new DefinitionLocator(this, request);
	}

	public IReconstructedSemanticOutline ComputeSemanticOutline(LocatedReference contents, IHasFlag2 options)
	{
		var renderer = new SourceText(contents.Key);
		// The tree is parsed from the reporter's text rather than the raw contents, so offsets in
		// the tree line up with the reporter's coordinate mapping.
		var root = CSharpSyntaxTree.ParseText(renderer.Text).GetCompilationUnitRoot();
		return new ReconstructedOutline(root, renderer, this, contents.Index);
	}

	/// <summary>
	/// Throws on the first sign of any error-severity syntax diagnostic; warnings are ignored.
	/// </summary>
	public static void ValidateSyntax(string contents)
	{
		if (CSharpSyntaxTree.ParseText(contents)
		                    .GetDiagnostics()
		                    .Where(k => k.Severity == DiagnosticSeverity.Error)
		                    .ToArray().Length > 0)
			throw new Exception("Found errors while parsing file");
	}

	public IReferenceFinder CreateReferenceFinder(IReferenceContext context, ReferenceTarget[] targets)
	{
		return new ReferenceFinder(context, targets);
	}

	private class HighlightingJob : IJob<IHighlightingResult>
	{
		private EditorDocument _document;
		private CSharpOutlineParser _parser;

		public HighlightingJob(CSharpOutlineParser parser, IHighlightingRequest request)
		{
			_document = request.GetDocument();
			_parser   = parser;
		}

		/// <summary>
		/// Records declared types and methods by the start offset of their name (the keyword for
		/// accessors), and every simple or generic name as a candidate to resolve remotely.
		/// </summary>
		static void CollectStuff(
			SyntaxNode node,
			Dictionary<int, SyntaxNode> pendingSymbols,
			Dictionary<int, CSharpTokenType> symbolTypes)
		{
			if (node is BaseTypeDeclarationSyntax typeDecl)
				symbolTypes[typeDecl.Identifier.SpanStart] = CSharpTokenType.Type;
			else if (node is DelegateDeclarationSyntax delegateDecl)
				symbolTypes[delegateDecl.Identifier.SpanStart] = CSharpTokenType.Type;
			else if (node is MethodDeclarationSyntax methodDecl)
				symbolTypes[methodDecl.Identifier.SpanStart] = CSharpTokenType.Method;
			else if (node is ConstructorDeclarationSyntax ctorDecl)
				symbolTypes[ctorDecl.Identifier.SpanStart] = CSharpTokenType.Method;
			else if (node is DestructorDeclarationSyntax dtorDecl)
				symbolTypes[dtorDecl.Identifier.SpanStart] = CSharpTokenType.Method;
			else if (node is AccessorDeclarationSyntax accessorDecl)
				symbolTypes[accessorDecl.Keyword.SpanStart] = CSharpTokenType.Method;

			if (node is IdentifierNameSyntax || node is GenericNameSyntax)
				pendingSymbols[node.SpanStart] = node;

			foreach (var child in node.ChildNodes())
				CollectStuff(child, pendingSymbols, symbolTypes);
		}

		/// <summary>
		/// The outline is always built, even when there is no symbol service or the lookup fails.
		/// </summary>
		public IHighlightingResult Execute(IJobContext context)
		{
			var renderer           = new ParseReporter(_document.Text);
			var root               = CSharpSyntaxTree.ParseText(SourceText.From(renderer.FileContents)).GetCompilationUnitRoot();
			var reconstructedModel = new ReconstructedOutline(root, renderer, _parser, _document.DocumentPath);

			bool updated = false;
			// Semantic colouring only happens when the document's tokens are the C# session cache,
			// since that cache is what holds the symbol service.
			if (_document.Tokens is SemanticEditorSession.TokenCache tokenCache)
			{
				var symbolService = tokenCache.RemoteService;
				if (symbolService != null)

					try
					{
						//Identifying all potential symbols in the file
						var pendingSymbols = new Dictionary<int, SyntaxNode>();
						var symbolTypes = new Dictionary<int, CSharpTokenType>();
						CollectStuff(root, pendingSymbols, symbolTypes);
						var groupedRequest = symbolService.ResolveSymbols(
							_document.Project.FullPath,
							new[]
							{
								new RemoteProjectRequest.SymbolRequestGroup(
									RemoteProjectRequest.ResolveSymbolRequestKind.LookupSymbolNamesAndKinds,
									pendingSymbols.Keys.ToArray())
							});

						// FirstOrDefault on a null or empty reply yields a default group whose
						// Symbols is null, which the loop below replaces with an empty array.
						var symbols = groupedRequest?.FirstOrDefault().Symbols;
						List<ParseReporter.TokenPair<int, CSharpTokenType>> relevantSymbols = new List<ParseReporter.TokenPair<int, CSharpTokenType>>();
						foreach (var symbol in symbols ?? new RemoteProjectReply.ResolvedSymbol[0])
						{
							// Answers from the symbol service overwrite the kinds taken from
							// declarations at the same offset, so a remote None can clear a
							// declaration's colour.
							symbolTypes[symbol.Offset] = SymbolKindToTokenType(symbol.Kind);
						}

						foreach (var sym in symbolTypes)
							relevantSymbols.Add(new ParseReporter.TokenPair<int, CSharpTokenType>(sym.Key, sym.Value));

						Dictionary<SourceCoordinates, CSharpTokenType> classifications = new Dictionary<SourceCoordinates, CSharpTokenType>();
						// Passing symbolTypes in key order assumes the offsets come out ascending,
						// which holds when entries were only ever added and never removed, since
						// CollectStuff visits nodes depth-first in source order.
						foreach (var pair in renderer.MapSortedOffsetsToCoordinates(relevantSymbols, ReportLevel.Warning, null))
						{
							// Offsets whose kind is None are dropped here so they get no entry in
							// the classification map.
							if (pair.Second != CSharpTokenType.None)
								classifications[pair.First.Start] = pair.Second;
						}

						tokenCache.SetTokenTypes(classifications);
						updated = true;
					}
					catch
					{
						//Ignore failures
					}
			}

			return new HighlightingResult(root, reconstructedModel, updated);
		}
	}

	private class DefinitionLocator : IDefinitionLocator, IJob<DefinitionResult>
	{
		private readonly CSharpOutlineParser _parser;
		private readonly DefinitionRequest _request;

		public DefinitionLocator(CSharpOutlineParser parser, DefinitionRequest request)
		{
			_parser  = parser;
			_request = request;
		}

		/// <summary>
		/// Without a token cache the locator has no way to reach the symbol service.
		/// </summary>
		public bool IsUnavailable => _request.GetDocument().Tokens == null;

		public DefinitionResult Execute(IJobContext context)
		{
			var document      = _request.GetDocument();
			var symbolService = (document.Tokens as SemanticEditorSession.TokenCache)?.RemoteService;
			if (symbolService == null)
				return null;
			var renderer = new ParseReporter(document.Text);
			var index    = renderer.ComputeOffsetForCoordinates(document.CursorPosition);
			var defs = symbolService.ResolveSymbols(
				document.Project.FullPath,
				new[]
				{
					new RemoteProjectRequest.SymbolRequestGroup(
						RemoteProjectRequest.ResolveSymbolRequestKind.LocateSymbolDefinitions,
						new[] {index})
				});

			// Only the first group is read, because exactly one group was sent.
			var symbols = defs?.FirstOrDefault().Symbols ?? new RemoteProjectReply.ResolvedSymbol[0];
			foreach (var symbol in symbols)
			{
				// The symbol's first definition reference is used, and the first symbol that has
				// one wins.
				var reference = symbol.References?.FirstOrDefault(
					r => r.ReferenceKind == RemoteProjectReply.ReferenceKind.Definition);
				if (reference != null && reference.Value.ReferenceKind == RemoteProjectReply.ReferenceKind.Definition)
					return new DefinitionLocation(
						new DocumentPath(reference.Value.Path),
						new SourceCoordinates(reference.Value.Line, reference.Value.CharOffset));
			}

			return null;
		}
	}

	/// <summary>
	/// Gathers the queries of one reference kind keyed by source offset, so that each kind goes out
	/// as a single request group.
	/// </summary>
	private class SymbolLookupRequest
	{
		private RemoteProjectRequest.ResolveSymbolRequestKind _requestKind;
		public readonly Dictionary<int, SymbolReferences> resultsByOffset = new Dictionary<int, SymbolReferences>();

		public SymbolLookupRequest(ReferenceKind2 kind)
		{
			switch (kind)
			{
				case ReferenceKind2.Definition:
					_requestKind = RemoteProjectRequest.ResolveSymbolRequestKind.LocateSymbolDefinitions;
					break;
				case ReferenceKind2.DefinitionWithBody:
					_requestKind = RemoteProjectRequest.ResolveSymbolRequestKind.LocateSymbolDefinitionsResolvingToFunctionBodies;
					break;
				case ReferenceKind2.References:
					_requestKind = RemoteProjectRequest.ResolveSymbolRequestKind.LocateSymbolReferences;
					break;
				case ReferenceKind2.Overrides:
					_requestKind = RemoteProjectRequest.ResolveSymbolRequestKind.LocateSymbolOverrides;
					break;
				case ReferenceKind2.ChildClasses:
					_requestKind = RemoteProjectRequest.ResolveSymbolRequestKind.LocateChildClasses;
					break;
				case ReferenceKind2.TypeDeclaration:
					_requestKind = RemoteProjectRequest.ResolveSymbolRequestKind.LocateSymbolTypeDeclaration;
					break;
				// Kinds with no case above fall back to a plain name and kind lookup.
				default:
					_requestKind = RemoteProjectRequest.ResolveSymbolRequestKind.LookupSymbolNamesAndKinds;
					break;
			}
		}

		internal RemoteProjectRequest.SymbolRequestGroup BuildRequestGroup()
		{
			return new RemoteProjectRequest.SymbolRequestGroup(_requestKind, resultsByOffset.Keys.ToArray());
		}
	}

	private class ReferenceFinder : IReferenceFinder
	{
		private readonly IReferenceContext _context;
		private readonly ReferenceTarget[] _targets;

		public ReferenceFinder(IReferenceContext context, ReferenceTarget[] targets)
		{
			_context = context;
			_targets = targets;
		}

		public void Resolve(IJobContext context)
		{
			foreach (var target in _targets)
			{
				var tokenCache = target.Document?.GetSession().Tokens as SemanticEditorSession.TokenCache;
				if (tokenCache == null)
					continue;
				var symbolService = tokenCache.RemoteService;
				if (symbolService == null)
					continue;

				var reporter = new ParseReporter(target.Document.GetText());
				var lines    = reporter.GetLines().ToArray();
				var requests = new List<SymbolLookupRequest>();
				foreach (var group in target.Queries.GroupBy(q => q.Kind))
				{
					var request = new SymbolLookupRequest(group.Key);
					requests.Add(request);
					foreach (var query in group)
					{
						try
						{
							// Lines are zero-based here, but the message reports them one-based,
							// so line 0 is shown as "1".
							if (query.Line < 0 || query.Line >= lines.Length)
								throw new Exception(string.Format("Invalid line number: {0}", query.Line + 1));

							int column = query.FindColumn(lines[query.Line].Text);
							int offset = reporter.ComputeOffsetForCoordinates(new SourceCoordinates(query.Line, column));
							var references = new SymbolReferences(query.Kind, query.SymbolName, new SourceCoordinates(query.Line, column), query.Tag);
							query.SetResult(references);
							// Two queries of the same kind that resolve to the same offset share
							// one slot, and the later one's references replace the earlier one's.
							request.resultsByOffset[offset] = references;
						}
						catch (Exception ex)
						{
							// A failing query reports its own error and is left out of the
							// request, while the other queries in the target still run.
							query.ReportError(ex.Message);
						}
					}
				}

				if (requests.Count == 0)
					continue;

				foreach (var resolvedGroup in symbolService.ResolveSymbols(target.GetProject().FullPath, requests.ArraySelect(r => r.BuildRequestGroup())))
				{
					// OriginalIndex points back into requests, whose order matches the groups
					// passed to ResolveSymbols.
					var request = requests[resolvedGroup.OriginalIndex];
					foreach (var byOffset in resolvedGroup.Symbols.EnsureNotNull().GroupBy(s => s.Offset))
					{
						// Symbols at offsets this request never asked for are skipped.
						if (!request.resultsByOffset.TryGetValue(byOffset.Key, out var references))
							continue;

						// One builder is made per full name, so several symbols at the same offset
						// that share a name merge their locations into a single entry.
						foreach (var byName in byOffset.GroupBy(s => s.FullName))
						{
							var builder = new SymbolReferenceBuilder(references.GetKind(), "csharp", new CanonicalSymbolID { Value = byName.Key }, byName.Key);
							foreach (var symbol in byName)
							{
								foreach (var reference in symbol.References ?? new RemoteProjectReply.SymbolReference[0])
									builder.AddLocation(new ReferenceLocation(new DocumentPath(reference.Path), new SourceCoordinates(reference.Line, reference.CharOffset), symbol.FullName));
							}

							// Symbols the service returned with no references are not added to the
							// result.
							if (builder.HasLocations())
								references.AddSymbol(builder);
						}
					}
				}
			}
		}
	}

	private class HighlightingResult : IHighlightingResult
	{
		private CompilationUnitSyntax _root;
		private readonly ReconstructedOutline _reconstructedOutline;
		private readonly bool _updated;
		private readonly ITokenDetails _details;

		public ITokenDetails Details => _details;

		public IOutline Outline => _reconstructedOutline;

		public HighlightingResult(CompilationUnitSyntax root, ReconstructedOutline outline, bool updated)
		{
			_root                 = root;
			_reconstructedOutline = outline;
			_updated              = updated;
		}

		public OutlineResponse BuildResult(IOutlineContext context)
		{
			return new OutlineResponse { Entries = _reconstructedOutline.CollectEntries(), SemanticColoringApplied = _updated };
		}
	}
}
