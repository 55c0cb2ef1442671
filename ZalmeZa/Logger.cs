/// <summary>
/// An ILogger2 that discards everything: IsVerbose is always false, writes and error reports do
/// nothing, and BeginScope returns null.
/// </summary>
public class Logger : ILogger2
{
	public bool IsVerbose
	{
		get
		{
			return false;
		}
	}

	public void ReportError(System.Exception exception, string message, LineFlags flags = LineFlags.Default)
	{
	}

	public void Write(string text, PrintFlags flags = PrintFlags.None)
	{
	}

	public ProgressLogger BeginScope(string name, int level = -1, SymbolFlags flags = SymbolFlags.None)
	{
		return null;
	}
}
