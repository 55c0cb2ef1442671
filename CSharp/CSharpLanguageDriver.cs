/*
 * Registers a C# language driver for the csharp ID and .cs files. It builds one
 * CSharpOutlineParser over a shared CSharpTokenizer and exposes that same parser through both the
 * SemanticParser property and the IDriverInfo interface. Editor sessions are created per request.
 * Subscribe wraps a document factory's resolver subscription in an OutlineSubscription, which
 * stores each incoming resolver and raises ResolverRefreshed.
 */
using System;
using Dravidor.LanguageDriver.CSharp;
using ZalmeZa.Parsing.SemanticOutline;

[LanguageIDMapping("csharp", "CSharp", "C#", true)]
[ExtensionProbing(".cs", 1000)]
public class CSharpLanguageDriver : LanguageDriverBase, IDriverInfo, IScopeProvider, IDisposable
{
    public readonly CSharpOutlineParser OutlineParser;

	public CSharpLanguageDriver(DriverInitArgs context) :
		base(context)
	{
		new AssemblyLocator().RegisterAssemblyDirectory("System.Runtime.CompilerServices.Unsafe", GetType().Assembly);
		// Services already holds a tokenizer at this point because field initializers run before
		// the base constructor call, so the parser never sees a null tokenizer here.
		OutlineParser = new CSharpOutlineParser(Services, this);
	}

    public ZalmeZa.Parsing.SemanticOutline.ISemanticOutlineParser SemanticParser => OutlineParser;

    public IQuoteFormatter Formatter => null;

	public Type TokenType => typeof(CSharpTokenType);

	public override string DisplayName { get { return "C#"; } }

	public const string LanguageKey = "csharp";

    public readonly CSharpTokenizer Services = new CSharpTokenizer();

    public string Key => LanguageKey;
	/// <summary>
	/// The as-cast means a host that is not an IParseRequest reaches the session as null rather
	/// than throwing.
	/// </summary>
	public override ILanguageService2 CreateSession(SessionContext host, ScopeInfo subscription) => new SemanticEditorSession(this, host as IParseRequest, subscription);

	/// <summary>
	/// The C# parser is not a line-outline parser, so the driver answers IDriverInfo itself.
	/// </summary>
	protected override OutlineParserBase Parser => null;

	public new string LanguageName => LanguageKey;

	ISemanticOutlineParser IDriverInfo.OutlineParser => OutlineParser;

    class OutlineSubscription : ScopeInfo, IDisposable, IPairHandler2<IRemoteSymbolResolver, ProjectIntegrationPlaceholder>, IResolverHost
    {
        CSharpLanguageDriver driver;
        IPathTagged context;
        ISubscriber<IRemoteSymbolResolver, ProjectIntegrationPlaceholder> source;
        public OutlineSubscription(CSharpLanguageDriver driver, IPathTagged context, ISubscriber<IRemoteSymbolResolver, ProjectIntegrationPlaceholder> source)
        {
            this.driver = driver;
            this.context = context;
            this.source = source;
            // Registers this object with the source so later resolver updates reach HandleFirst.
            source.Subscribe(this);
        }
        IRemoteSymbolResolver _outline;
        public IRemoteSymbolResolver Resolver
        {
            get => _outline;
            private set => _outline = value;
        }
        public event Action ResolverRefreshed;
        /// <summary>
        /// The resolver is stored before the event is raised, so handlers that read Resolver see
        /// the new value.
        /// </summary>
        public void HandleFirst(IRemoteSymbolResolver outline) { Resolver = outline; ResolverRefreshed?.Invoke(); }
        public void HandleSecond(ProjectIntegrationPlaceholder ex) { }
        public void Dispose()
        {
        }
    }

	/// <summary>
	/// Returns null, and creates no subscription, when document is null or when its factory result
	/// is not a subscriber for this resolver and placeholder pair.
	/// </summary>
	public ScopeInfo Subscribe(IPathTagged context, IFactory document) =>
		document?.Create<IRemoteSymbolResolver, ProjectIntegrationPlaceholder>() is ISubscriber<IRemoteSymbolResolver, ProjectIntegrationPlaceholder> o ? new OutlineSubscription(this, context, o) : null;
}
