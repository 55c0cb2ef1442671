/*
 * Parses C# text with Roslyn to build outlines, and passes editor lookups to a remote symbol
 * resolver reached through the session's TokenCache. A highlighting job reparses the document and
 * gathers declaration identifiers with local kinds plus name nodes for the resolver. It lays the
 * resolver's kinds over the local ones and stores the result in the token cache. Go-to-definition
 * and multi-target lookups turn line and column positions into character offsets, send grouped
 * requests to the resolver and map the returned offsets back to the entries that asked. Without a
 * TokenCache or resolver, highlighting still returns an outline marked not updated, and the
 * lookups return null or skip the target.
 */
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

public class CSharpOutlineParser : ParseProviderBase, ISemanticOutlineProvider, ISemanticOutlineParser, IPartitionSource
{
	private CSharpTokenizer m_tokenizer;
	private readonly string m_driverID;
	private readonly ILabelFormatter m_language = new NamedQuery("csharp", ".");

	public CSharpOutlineParser(CSharpTokenizer tokenizer, IDriverInfo descriptor)
	{
		m_tokenizer = tokenizer;
		// A null descriptor leaves DriverID null.
		m_driverID  = descriptor?.LanguageName;
	}

	/// <summary>
	/// Always the default segment.
	/// </summary>
	public ByteSegment Buffer => default(ByteSegment);

	public ILabelFormatter LabelFormatter => m_language;

	public string DriverID => m_driverID;

	public override IConverter3<EditorContracts.INodeHost> CreateMatcher(EditorContracts.IAnnotatedNode request)
	{
		return new HighlightingJob(this, request);
	}

	/// <summary>
	/// Any kind other than named type or method becomes None. Convert later drops None entries, so
	/// a resolver reply of another kind removes the local classification at that offset.
	/// </summary>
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

	public override DocumentPositions.IResultWithFlag CreateSource(DocumentPositions.IGoToRequest request)
	{
		return new DefinitionLocator(this, request);
	}

	/// <summary>
	/// Parses contents.Key afresh on each call; the cancellation flag is not consulted.
	/// </summary>
	public IReconstructedSemanticOutline ComputeSemanticOutline(LocatedReference contents, ICancellationFlag options)
	{
		var renderer = new SourceText(contents.Key);
		var root = CSharpSyntaxTree.ParseText(renderer.Text).GetCompilationUnitRoot();
		return new ReconstructedOutline(root, renderer, this, contents.Index);
	}

	/// <summary>
	/// Only diagnostics of Error severity make this throw; warnings pass.
	/// </summary>
	public static void ValidateSyntax(string contents)
	{
		if (CSharpSyntaxTree.ParseText(contents)
		                    .GetDiagnostics()
		                    .Where(k => k.Severity == DiagnosticSeverity.Error)
		                    .ToArray().Length > 0)
			throw new Exception("Found errors while parsing file");
	}

	public IEntityVisitor CreatePartition(MultipleSymbolLookupContext context, NodeBatch[] targets)
	{
		return new ReferenceFinder(context, targets);
	}

	private class HighlightingJob : IConverter3<EditorContracts.INodeHost>
	{
		private ParseLocation _document;
		private CSharpOutlineParser _parser;

		public HighlightingJob(CSharpOutlineParser parser, EditorContracts.IAnnotatedNode request)
		{
			_document = request.Details;
			_parser   = parser;
		}

		/// <summary>
		/// Recursive walk over every node, with depth equal to the tree depth. Declarations record
		/// their identifier's start offset with a local kind, and accessors record their keyword's
		/// offset. Every simple or generic name is recorded by start offset as a candidate for the
		/// resolver. Both maps are keyed by offset, so a later write at the same offset replaces an
		/// earlier one.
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
		/// Always reparses the current text and builds the outline first, so a result exists even
		/// when symbol resolution fails or is unavailable.
		/// </summary>
		public EditorContracts.INodeHost Convert(IPersistableNode context)
		{
			var renderer           = new SourceText(_document.Text);
			var root               = CSharpSyntaxTree.ParseText(renderer.Text).GetCompilationUnitRoot();
			var reconstructedModel = new ReconstructedOutline(root, renderer, _parser, _document.LineIndex);

			// Stays false unless the whole resolver round trip finishes.
			bool updated = false;
			if (_document.Source is SemanticEditorSession.TokenCache tokenCache)
			{
				var symbolService = tokenCache.RemoteService;
				// This if governs the whole try statement that follows.
				if (symbolService != null)

					try
					{
						//Identifying all potential symbols in the file
						var pendingSymbols = new Dictionary<int, SyntaxNode>();
						var symbolTypes = new Dictionary<int, CSharpTokenType>();
						CollectStuff(root, pendingSymbols, symbolTypes);
						// Sends one group holding every candidate offset; the reply's first group
						// is read as the answer to it.
						var groupedRequest = symbolService.ResolveSymbols(
							_document.Document.FullPath,
							new[]
							{
								new RemoteProjectRequest.SymbolRequestGroup(
									RemoteProjectRequest.ResolveSymbolRequestKind.LookupSymbolNamesAndKinds,
									pendingSymbols.Keys.ToArray())
							});

						// A null reply leaves symbols null, and the loop below then walks an empty
						// array.
						var symbols = groupedRequest?.FirstOrDefault().Symbols;
						List<SourceText.KeyedItem<int, CSharpTokenType>> relevantSymbols = new List<SourceText.KeyedItem<int, CSharpTokenType>>();
						foreach (var symbol in symbols ?? new RemoteProjectReply.ResolvedSymbol[0])
						{
							// Resolver kinds overwrite local ones at the same offset. For example,
							// a method declaration recorded locally as Method at offset 120 ends
							// as Type if the resolver reports NamedType at 120.
							symbolTypes[symbol.Offset] = SymbolKindToTokenType(symbol.Kind);
						}

						foreach (var sym in symbolTypes)
							relevantSymbols.Add(new SourceText.KeyedItem<int, CSharpTokenType>(sym.Key, sym.Value));

						Dictionary<SourceCoordinates, CSharpTokenType> classifications = new Dictionary<SourceCoordinates, CSharpTokenType>();
						// MapOffsets sorts the list by offset, so the service's offsets that come
						// after the declarations in symbolTypes still map in source order.
						foreach (var pair in renderer.MapOffsets(relevantSymbols, OffsetUnit.Characters, null))
						{
							// Entries mapped to None get no classification at all.
							if (pair.Value != CSharpTokenType.None)
								classifications[pair.Key.Coordinates] = pair.Value;
						}

						// Replaces the cache's whole map rather than merging into it.
						tokenCache.SetTokenTypes(classifications);
						// Set only after SetTokenTypes returns. Any exception in the block skips
						// it, leaving the cache's previous token types and updated false.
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

	private class DefinitionLocator : DocumentPositions.IResultWithFlag
	{
		private readonly CSharpOutlineParser _parser;
		private readonly DocumentPositions.IGoToRequest _request;

		public DefinitionLocator(CSharpOutlineParser parser, DocumentPositions.IGoToRequest request)
		{
			_parser  = parser;
			_request = request;
		}

		/// <summary>
		/// Final when the document has no source, the same case in which Convert finds no resolver
		/// and returns null.
		/// </summary>
		public bool IsFinal => _request.Details.Source == null;

		public DocumentPositions.IResult Convert(IPersistableNode context)
		{
			var document      = _request.Details;
			var symbolService = (document.Source as SemanticEditorSession.TokenCache)?.RemoteService;
			if (symbolService == null)
				return null;
			var renderer = new SourceText(document.Text);
			// The resolver is keyed by character offsets, so the cursor coordinates are converted
			// first.
			var index    = renderer.CoordinatesToCharOffset(document.Position);
			var defs = symbolService.ResolveSymbols(
				document.Document.FullPath,
				new[]
				{
					new RemoteProjectRequest.SymbolRequestGroup(
						RemoteProjectRequest.ResolveSymbolRequestKind.LocateSymbolDefinitions,
						new[] {index})
				});

			// A null reply gives an empty symbol array, so the method falls through to return
			// null.
			var symbols = defs?.FirstOrDefault().Symbols ?? new RemoteProjectReply.ResolvedSymbol[0];
			foreach (var symbol in symbols)
			{
				// The kind is checked again below because FirstOrDefault yields a default
				// reference when none matches.
				var reference = symbol.References?.FirstOrDefault(
					r => r.ReferenceKind == RemoteProjectReply.ReferenceKind.Definition);
				if (reference != null && reference.Value.ReferenceKind == RemoteProjectReply.ReferenceKind.Definition)
					return new DocumentPositions.DocumentPosition(
						new DocumentPath(reference.Value.Path),
						new SourceCoordinates(reference.Value.Line, reference.Value.CharOffset));
			}

			// Otherwise the first symbol with a definition reference wins; later symbols are not
			// examined.
			return null;
		}
	}

	/// <summary>
	/// Collects the offsets of one query kind. Each offset maps to the DocumentRequest that will
	/// receive the symbols resolved there.
	/// </summary>
	private class SymbolLookupRequest
	{
		private RemoteProjectRequest.ResolveSymbolRequestKind _requestKind;
		public readonly Dictionary<int, DocumentRequest> resultsByOffset = new Dictionary<int, DocumentRequest>();

		public SymbolLookupRequest(TokenKind kind)
		{
			// Kinds not listed fall back to a names-and-kinds lookup.
			switch (kind)
			{
				case TokenKind.Definition:
					_requestKind = RemoteProjectRequest.ResolveSymbolRequestKind.LocateSymbolDefinitions;
					break;
				case TokenKind.DefinitionWithBody:
					_requestKind = RemoteProjectRequest.ResolveSymbolRequestKind.LocateSymbolDefinitionsResolvingToFunctionBodies;
					break;
				case TokenKind.References:
					_requestKind = RemoteProjectRequest.ResolveSymbolRequestKind.LocateSymbolReferences;
					break;
				case TokenKind.Overrides:
					_requestKind = RemoteProjectRequest.ResolveSymbolRequestKind.LocateSymbolOverrides;
					break;
				case TokenKind.ChildClasses:
					_requestKind = RemoteProjectRequest.ResolveSymbolRequestKind.LocateChildClasses;
					break;
				case TokenKind.TypeDeclaration:
					_requestKind = RemoteProjectRequest.ResolveSymbolRequestKind.LocateSymbolTypeDeclaration;
					break;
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

	private class ReferenceFinder : IEntityVisitor
	{
		private readonly MultipleSymbolLookupContext _context;
		private readonly NodeBatch[] _targets;

		public ReferenceFinder(MultipleSymbolLookupContext context, NodeBatch[] targets)
		{
			_context = context;
			_targets = targets;
		}

		public void Visit(IPersistableNode context)
		{
			foreach (var target in _targets)
			{
				// Targets without a token cache or resolver are skipped silently, and their
				// queries get neither documents nor errors.
				var tokenCache = target.Session?.Outline.Resolver as SemanticEditorSession.TokenCache;
				if (tokenCache == null)
					continue;
				var symbolService = tokenCache.RemoteService;
				if (symbolService == null)
					continue;

				var reporter = new SourceText(tokenCache.Request.GetText());
				var lines    = reporter.GetLines().ToArray();
				var requests = new List<SymbolLookupRequest>();
				// One SymbolLookupRequest per query kind. Its position in requests matches its
				// group's position in the batch sent below, which OriginalIndex relies on.
				foreach (var group in target.Nodes.GroupBy(q => q.Kind))
				{
					var request = new SymbolLookupRequest(group.Key);
					requests.Add(request);
					foreach (var query in group)
					{
						try
						{
							// The message is one-based: a LineIndex of 10 is reported as "Invalid
							// line number: 11".
							if (query.LineIndex < 0 || query.LineIndex >= lines.Length)
								throw new Exception(string.Format("Invalid line number: {0}", query.LineIndex + 1));

							int column = query.FindTokenColumn(lines[query.LineIndex].Text);
							int offset = reporter.CoordinatesToCharOffset(new SourceCoordinates(query.LineIndex, column));
							var references = new DocumentRequest(query.Kind, query.Document, new SourceCoordinates(query.LineIndex, column), query.Hint);
							query.AddDocument(references);
							// Two queries resolving to the same offset both get a document, but
							// the later one replaces the earlier here, so only it receives
							// symbols.
							request.resultsByOffset[offset] = references;
						}
						catch (Exception ex)
						{
							// A failing query records its error while the rest of the group
							// continues.
							query.SetError(ex.Message);
						}
					}
				}

				// Empty only when the target has no nodes.
				if (requests.Count == 0)
					continue;

				// All kinds for one target go to the resolver in a single call.
				foreach (var resolvedGroup in symbolService.ResolveSymbols(target.ContextPath.FullPath, requests.ArraySelect(r => r.BuildRequestGroup())))
				{
					var request = requests[resolvedGroup.OriginalIndex];
					// Symbols at offsets this request did not ask about are skipped.
					foreach (var byOffset in resolvedGroup.Symbols.EnsureNotNull().GroupBy(s => s.Offset))
					{
						if (!request.resultsByOffset.TryGetValue(byOffset.Key, out var references))
							continue;

						// Symbols sharing a full name merge into one SymbolRequest, which uses
						// that name as both its canonical ID and its display name.
						foreach (var byName in byOffset.GroupBy(s => s.FullName))
						{
							var builder = new SymbolRequest(references.Kind, "csharp", new CanonicalSymbolID { Value = byName.Key }, byName.Key);
							foreach (var symbol in byName)
							{
								foreach (var reference in symbol.References ?? new RemoteProjectReply.SymbolReference[0])
									builder.AddLocation(new ResolvedLocation(new DocumentPath(reference.Path), new SourceCoordinates(reference.Line, reference.CharOffset), symbol.FullName));
							}

							// Symbols with no reference locations are not added.
							if (builder.HasLocations)
								references.AddSymbol(builder);
						}
					}
				}
			}
		}
	}

	private class HighlightingResult : EditorContracts.INodeHost
	{
		private CompilationUnitSyntax _root;
		private readonly ReconstructedOutline _reconstructedOutline;
		private readonly bool _updated;
		private readonly IOutlineSnapshot _details;

		public IOutlineSnapshot Snapshot => _details;

		public IOutlineRoot Root => _reconstructedOutline;

		public HighlightingResult(CompilationUnitSyntax root, ReconstructedOutline outline, bool updated)
		{
			_root                 = root;
			_reconstructedOutline = outline;
			_updated              = updated;
		}

		public SerializedState SaveState(IDocumentReference context)
		{
			// IsDirty tells whether this run stored new token types.
			return new SerializedState { Conditions = _reconstructedOutline.CollectEntries(), IsDirty = _updated };
		}
	}
}
