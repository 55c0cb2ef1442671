/// <summary>
/// The key that a source range is looked up by.
/// </summary>
public class SourceLookupKey
{
}
