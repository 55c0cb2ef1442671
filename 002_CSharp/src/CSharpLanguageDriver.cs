using System;
using Dravidor.LanguageDriver.CSharp;

/// <summary>
/// Registers the driver under the key "csharp" with the display names shown; the key must match
/// LanguageKey so both lookups agree.
/// </summary>
[Language("csharp", "CSharp", "C#", true)]
[FileExtension(".cs", 1000)]
public class CSharpLanguageDriver : LanguageDriverBase, DriverDescriptor, ISemanticLanguage, IDisposable
{
    public readonly CSharpOutlineParser OutlineParser;

	public CSharpLanguageDriver(DriverContext context) :
		base(context.jwb2)
	{
		context.kqs1("System.Runtime.CompilerServices.Unsafe");
		// Services is a field initializer, so it already exists here and the parser receives a
		// constructed tokenizer.
		OutlineParser = new CSharpOutlineParser(Services, this);
	}

    public ZalmeZa.Parsing.SemanticOutline.ISemanticOutlineParser SemanticParser => OutlineParser;

    public IOutlineTemplate Formatter => null;

	public Type TokenType => typeof(CSharpTokenType);

	public string DisplayName { get { return "C#"; } }

	public const string LanguageKey = "csharp";

    public readonly CSharpTokenizer Services = new CSharpTokenizer();

    public string Key => LanguageKey;
	/// <summary>
	/// Each call builds a new session; nothing is shared between outline builders.
	/// </summary>
	public EditorSessionBase CreateOutlineBuilder(IDriverHost host, IOutlineSubscription subscription) => new SemanticEditorSession(this, host, subscription);

    class OutlineSubscription : IOutlineSubscription, IDisposable, IOutlineObserver<IRemoteSymbolResolver, ProjectIntegrationPlaceholder>, IResolverHost
    {
        CSharpLanguageDriver driver;
        IEditorContext2 context;
        IOutlineSource<IRemoteSymbolResolver, ProjectIntegrationPlaceholder> source;
        public OutlineSubscription(CSharpLanguageDriver driver, IEditorContext2 context, IOutlineSource<IRemoteSymbolResolver, ProjectIntegrationPlaceholder> source)
        {
            this.driver = driver;
            this.context = context;
            this.source = source;
            // Registers this object with the source so later resolver updates reach Publish.
            source.lq6(this);
        }
        IRemoteSymbolResolver _outline;
        public IRemoteSymbolResolver Resolver
        {
            get => _outline;
            private set => _outline = value;
        }
        public event Action ResolverRefreshed;
        /// <summary>
        /// The resolver is stored before the event fires, so handlers reading Resolver see the new
        /// value.
        /// </summary>
        public void Publish(IRemoteSymbolResolver outline) { Resolver = outline; ResolverRefreshed?.Invoke(); }
        /// <summary>
        /// Errors from the source are ignored; Resolver keeps its last published value.
        /// </summary>
        public void HandleError(ProjectIntegrationPlaceholder ex) { }
        public void Dispose()
        {
        }
    }

	/// <summary>
	/// Returns null when the document is null or supplies no matching outline source, so callers
	/// must handle a missing subscription.
	/// </summary>
	public IOutlineSubscription Subscribe(IEditorContext2 context, ISourceDocument document) =>
		document?.fc4<IRemoteSymbolResolver, ProjectIntegrationPlaceholder>() is IOutlineSource<IRemoteSymbolResolver, ProjectIntegrationPlaceholder> o ? new OutlineSubscription(this, context, o) : null;
}
