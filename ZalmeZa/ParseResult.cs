/// <summary>
/// A result of a parse that a view factory shows: its entries and the kinds of its ranges.
/// </summary>
public class ParseResult
{
	public class Entry
	{
	}

	public enum Kind
	{
		None,
	}
}
