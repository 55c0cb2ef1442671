/// <summary>
/// A parsed document, handed from Parse to Build.
/// </summary>
public class ParsedDocument
{
}
