/// <summary>
/// Registers a JSON language driver for ".json" files. Its outline parser is a single JsonDriver
/// instance, created with the driver and passed into every editor session.
/// </summary>
[LanguageIDMapping(JsonLanguageDriver.JsonKey, "JSON", "JSON", false)]
[ExtensionProbing(".json", 1000)]
public class JsonLanguageDriver : LanguageDriverBase
{
	public const string JsonKey = "json";
	private JsonDriver myParserFactory = new JsonDriver();
	protected override OutlineParserBase Parser => myParserFactory;
	public override string DisplayName => JsonKey;

	public JsonLanguageDriver(DriverInitArgs exports) : base(exports)
	{
	}

	public override ILanguageService2 CreateSession(SessionContext context, ScopeInfo scope)
	{
		return new DriverEditorSession(context, myParserFactory);
	}

	private static class JsonConstants
	{
		public const string DisplayName = "JSON";
		public const string LanguageKey = "json";
		public const string FileExtensions = ".json";
	}
}
