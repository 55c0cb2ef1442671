/// <summary>
/// The description of one entry.
/// </summary>
public class EntryInfo
{
}
