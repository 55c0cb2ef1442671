/// <summary>
/// Reads the debug info of one unit through a DwarfReader; the locator gets its errors.
/// </summary>
public class DebugInfoParser
{
	public readonly DwarfSymbolLocator Locator;
	public readonly DwarfReader Reader;

	public DebugInfoParser(DwarfSymbolLocator locator, DwarfReader reader)
	{
		Locator = locator;
		Reader = reader;
	}
}
