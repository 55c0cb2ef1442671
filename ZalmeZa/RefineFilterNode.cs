/*
 * Placeholder tree node whose label asks the user to refine the filter.
 */
using ZalmeZa.SymbolIndexes;

public class RefineFilterNode : DiscoveredGlobalSymbolNodeBase
{
	static SymbolPath CreateName(string name)
	{
		// Builds a path with one segment holding the label, no subtype and a null final argument.
		SymbolPath path = default(SymbolPath);
		path.Push(name, IndexableNameSubtype.None, null);
		return path;
	}

	public RefineFilterNode() : base(CreateName("(refine filter for more results)"))
	{ }
}
