using ZalmeZa.Building;
using ZalmeZa.Commands;

/// <summary>
/// Provides convenience methods to log build commands (primarily used to dump commands when they produce no output).
/// </summary>
public static class BuildLogExtensions
{
    /// <summary>
    /// Stores a textual line with no completed message.
    /// </summary>
    public static void AppendTextLine(this IBuildCoordinator logger, string text, CommandLineAction action = null)
    {
        // The line carries no message or scope, so the log commits it at once.
        logger.StoreLogLine(new OutputLineData(new MessageSpan(text, LogLineKind.NonParsedRegular, default(SourceLocation)), null, null, action));
    }

    /// <summary>
    /// Stores a raw output line, marking it as coming from stderr when applicable.
    /// </summary>
    public static void AppendRawOutput(this BuildOutputSession session, string text, OutputStreamKind kind, IBuildScope scope = null)
    {
        // Only stderr output is tagged separately. Every other kind is stored as plain raw output.
        if (kind == OutputStreamKind.Stderr)
        {
            session.AddLine(text, OutputLineType.RawStderr, scope, null);
            return;
        }
        session.AddLine(text, OutputLineType.Raw, scope, null);
    }
}
