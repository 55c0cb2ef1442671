/// <summary>
/// Shorthand that writes a message through the logger with PrintFlags.Header.
/// </summary>
public static class LoggerExtensions
{
	public static void LogMessage(this ILogger2 logger, string message)
	{
		logger.Write(message, PrintFlags.Header);
	}
}
