/*
 * Connects a C# language driver to one editor document through a TokenCache. The cache exposes the
 * resolver host's current remote resolver and the latest semantic token types produced by
 * highlighting. The cache exists only when the scope info is an IResolverHost; otherwise Tokens is
 * null and semantic lookups find no resolver. When the resolver is refreshed, the session asks its
 * host to prepare again. Most editing hooks do nothing or return default or invalid values.
 */
using System;
using System.Collections.Generic;
using Dravidor.LanguageDriver.CSharp;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Interfaces;

public class SemanticEditorSession : ILanguageService2, IDisposable
{
	private readonly CSharpLanguageDriver _driver;
	private IParseRequest _host;
	private ScopeInfo _subscription;
	private readonly TokenCache _tokens;

	public SemanticEditorSession(CSharpLanguageDriver driver, IParseRequest host, ScopeInfo subscription)
	{
		_driver       = driver;
		_host         = host;
		_subscription = subscription;
		// Dispose removes this handler under the same check, so the session must be disposed to
		// detach it from the resolver host.
		if (subscription is IResolverHost resolverHost)
		{
			_tokens = new TokenCache(host, resolverHost);
			resolverHost.ResolverRefreshed += OnResolverRefreshed;
		}
	}

	void OnResolverRefreshed()
	{
		_host?.Prepare();
	}

	public ITokenizer Tokenizer => _driver.Services;

	public IHasPosition Tokens => _tokens;

	public IServiceFactory Configuration => _driver.OutlineParser;

	public void Dispose()
	{
		if (_subscription is IResolverHost resolverHost)
			resolverHost.ResolverRefreshed -= OnResolverRefreshed;
	}

	public LookupResult<SymbolDefinition> Complete(IEditorDocument document, SourceCoordinates position, string hint, EditingParameters parameters)
	{
		return default(LookupResult<SymbolDefinition>);
	}

	public void OnCharTyped(IEditorDocument document, char ch)
	{
	}

	public void OnTextEdited(IEditorDocument document, TextEdit edit, ExtendedEditEventArgs change)
	{
	}

	public void OnCommandInvoked(IEditorDocument document, ClipboardData command)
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

	/// <summary>
	/// The editor tokenizes each line with a copy of this request, so the tokenizer finds the
	/// session's semantic classifications in it.
	/// </summary>
	public DocumentReference CreateTokenizationRequestTemplate()
	{
		// The cache passed here is null when the scope was not a resolver host.
		return new DocumentReference(null, -1, _tokens, null, LoadOptions2.None, default(DocumentPath));
	}

	public void HandleClickWithModifiers(KeyCommandEventArgs args)
	{
	}

	public class TokenCache : IHasPosition
	{
		private readonly IParseRequest _host;
		private readonly IResolverHost _resolverHost;

		/// <summary>
		/// Read through the host on each access, so a replaced resolver is seen without rebuilding
		/// the cache.
		/// </summary>
		public IRemoteSymbolResolver RemoteService => _resolverHost.Resolver;

		/// <summary>
		/// Null until the first highlighting run stores a map.
		/// </summary>
		public Dictionary<SourceCoordinates, CSharpTokenType> TokenTypes { get; private set; }

		internal TokenCache(IParseRequest host, IResolverHost resolverHost)
		{
			_host         = host;
			_resolverHost = resolverHost;
		}

		public IParseRequest Request => _host;

		/// <summary>
		/// Swaps the reference wholesale; readers holding the old map keep seeing it.
		/// </summary>
		internal void SetTokenTypes(Dictionary<SourceCoordinates, CSharpTokenType> tokenTypes)
		{
			TokenTypes = tokenTypes;
		}
	}
}
