/// <summary>
/// What the component registry hands to a language driver's constructor.
/// </summary>
public class DriverInitArgs
{
	public readonly object Host;
	/// <summary>
	/// Gives the parsers of other languages, e.g. for script and style bodies in HTML; may be null.
	/// </summary>
	public readonly IConnector ParserFactory;

	public DriverInitArgs(object host, IConnector parserFactory)
	{
		Host = host;
		ParserFactory = parserFactory;
	}
}
