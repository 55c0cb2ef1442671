using System;
using System.Collections.Generic;
using Dravidor.LanguageDriver.CSharp;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;

public class SemanticEditorSession : EditorSessionBase, IDisposable
{
	private readonly CSharpLanguageDriver _driver;
	private IDriverHost _host;
	private IOutlineSubscription _subscription;
	private readonly TokenCache _tokens;

	public SemanticEditorSession(CSharpLanguageDriver driver, IDriverHost host, IOutlineSubscription subscription)
	{
		_driver       = driver;
		_host         = host;
		_subscription = subscription;
		// Only subscriptions that also host a resolver get a token cache; otherwise Tokens stays
		// null and definition lookup reports itself unavailable.
		if (subscription is IResolverHost resolverHost)
		{
			_tokens = new TokenCache(host, resolverHost);
			resolverHost.ResolverRefreshed += OnResolverRefreshed;
		}
	}

	void OnResolverRefreshed()
	{
		// Asks the host to re-run highlighting when the symbol service changes, so colours pick up
		// the new semantic data.
		_host.Refresh(RefreshReason.SemanticDataChanged);
	}

	public IEditorServices Services => _driver.Services;

	public ITokenData Tokens => _tokens;

	public IEditorConfiguration Configuration => _driver.OutlineParser;

	/// <summary>
	/// Unhooks the handler so the resolver host no longer keeps this session alive or calls into it
	/// after it is gone.
	/// </summary>
	public void Dispose()
	{
		if (_subscription is IResolverHost resolverHost)
			resolverHost.ResolverRefreshed -= OnResolverRefreshed;
	}

	public ICompletionResult<CompletionItem> Complete(IEditorDocument document, SourceCoordinates position, string hint, EditingParameters parameters)
	{
		return default(ICompletionResult<CompletionItem>);
	}

	public void OnCharTyped(IEditorDocument document, char ch)
	{
	}

	public void OnTextEdited(IEditorDocument document, TextEdit edit, ITextChange change)
	{
	}

	public void OnCommandInvoked(IEditorDocument document, IEditorCommand command)
	{
	}

	public class TokenCache : ITokenData
	{
		private readonly IDriverHost _host;
		private readonly IResolverHost _resolverHost;

		/// <summary>
		/// This is read again on every access, so callers pick up a resolver that has been replaced
		/// by a refresh.
		/// </summary>
		public IRemoteSymbolResolver RemoteService => _resolverHost.Resolver;

		public Dictionary<SourceCoordinates, CSharpTokenType> TokenTypes { get; private set; }

		internal TokenCache(IDriverHost host, IResolverHost resolverHost)
		{
			_host         = host;
			_resolverHost = resolverHost;
		}

		public IDriverHost HostContext => _host;

		/// <summary>
		/// Replaces the whole map rather than merging, so offsets missing from the latest pass lose
		/// their colour.
		/// </summary>
		internal void SetTokenTypes(Dictionary<SourceCoordinates, CSharpTokenType> tokenTypes)
		{
			TokenTypes = tokenTypes;
		}
	}
}
