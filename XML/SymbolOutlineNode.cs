using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Tools;

/// <summary>
/// An element of the XML outline, named by its tag; its children are the entries its tag encloses.
/// </summary>
partial class SymbolOutlineNode
{
	public SymbolOutlineNode(ParsedOutline outline, SourceRange location, LocalVisitableNodeName name, DeclarativeOutlineNodeBase parent, OutlineBuilder.OutlineEntry entry, ParsedOutline.OutlineSource source)
		: base(outline, location, name, GeneralizedSymbolType.CodeBlock, parent)
	{
		PrimaryLocation = location.InclusiveStart;
		ChildNodes = entry.Children?.ArraySelect(x => outline.CreateNode(x, source, this));
	}
}
