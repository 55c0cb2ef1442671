/*
 * Immutable bundle passed to editing code. The document and position are required, while the
 * matcher, packet writer and logger default to null and the text change defaults to an empty
 * replacement.
 */
using ZalmeZa.Editor.Coordinates;

public struct EditContext
{
    public readonly SourceCoordinates Coordinates;
    public readonly IRowCollection Document;
    public readonly ILogger2 Logger;
    public readonly ICharMatcher Completer;
    public readonly IPacketWriter Sink;
    public readonly TextReplacement Change;

    public EditContext(IRowCollection document, SourceCoordinates coordinates, ICharMatcher completer = null, IPacketWriter sink = null, ILogger2 logger = null, TextReplacement change = default(TextReplacement))
    {
        Coordinates = coordinates;
        Document = document;
        Logger = logger;
        Completer = completer;
        Sink = sink;
        Change = change;
    }
}
