/*
 * Registers an XML language driver and turns OutlineBuilder entries into semantic outline nodes.
 * XmlLanguage builds one XmlTokenizer and hands it both to the outline machinery and to every
 * editor session it creates. ParsedOutline converts each top-level entry: an entry whose start tag
 * carries raw text becomes an EmbeddedObjectNode, and any other entry becomes a SymbolOutlineNode
 * named after its tag's name token. OutlineSource keeps the split lines with their line offset, so
 * an embedded node can pull out its own lines and pass them to XmlTokenizer.ParseEmbedded.
 */
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.SymbolIndexes;
using ZalmeZa.Tools;

[LanguageIDMapping("xml", "XML", "XML", false)]
[ExtensionProbing(".xml", 1000)]
public class XmlLanguage : LanguageDriverBase
{
	XmlTokenizer MySharedParser;
	public const string LanguageId = "xml";
	static class LanguageConstants { public const string DisplayName = "XML", Identifier = "xml", FileExtension = ".xml"; }
	protected override OutlineParserBase Parser => MySharedParser;
	public override string DisplayName => LanguageId;
	public XmlLanguage(DriverInitArgs ctx) : base(ctx) { MySharedParser = new XmlTokenizer(ctx.ParserFactory); }
	public override ILanguageService2 CreateSession(SessionContext ctx, ScopeInfo scope) => new DriverEditorSession(ctx, MySharedParser);
}

class ParsedOutline : OutlineResultBase
{
	internal readonly XmlTokenizer Parser;
	readonly SourceCoordinates MyEntireFileEnd;
	public ParsedOutline(XmlTokenizer Parser, int linesToAdd, OutlineBuilder.OutlineEntry[] allTags, SourceCoordinates fileEnd, OutlineSource source) : base(Parser, linesToAdd)
	{
		this.Parser = Parser;
		this.MyEntireFileEnd = fileEnd;
		TopLevelNodes = allTags.ArraySelect(x => CreateNode(x, source, null));
	}
	internal ISemanticOutlineNode CreateNode(OutlineBuilder.OutlineEntry entry, OutlineSource source, DeclarativeOutlineNodeBase parent)
	{
		// The range runs from the start tag's opening token to the end of the closing tag's
		// ContentToken, which for tags from TagBuilder.Finish is the terminating keyword token and
		// for a text run is its last token; an unclosed or self-closing entry has an empty EndTag,
		// so the range collapses to its start.
		var start = entry.StartTag.StartToken.StartPosition;
		var end = start;
		if (entry.EndTag.HasContent)
			end = entry.EndTag.ContentToken.EndPosition;
		// Name is the start token's Text, which text runs recorded by OutlineBuilder.AddElement
		// carry, so those runs become embedded objects instead of tag nodes.
		if (entry.Name != null)
			return new EmbeddedObjectNode(this, entry, new SourceRange(start, end), parent, source);
		// TerminatorToken holds the tag's name token, because TagBuilder.Finish passes the name
		// into that slot.
		var name = new LocalVisitableNodeName("node", entry.StartTag.TerminatorToken.Value);

		return new SymbolOutlineNode(this, new SourceRange(start, end), name, parent, entry, source);
	}
	public SourceCoordinates EndCoordinates => MyEntireFileEnd;
	public class OutlineSource
	{
		public readonly string[] Lines;
		public readonly int LineOffset;
		public OutlineSource(string[] v, int l)
		{
			Lines = v;
			LineOffset = l;
		}
		public string[] GetLinesInRange(SourceRange range, bool trimEmptyLines = true)
		{
			if (LineOffset > 0)
				range = new SourceRange(new SourceCoordinates(range.InclusiveStart.Line - LineOffset, range.InclusiveStart.CharOffset), new SourceCoordinates(range.ExclusiveEnd.Line - LineOffset, range.ExclusiveEnd.CharOffset));
			return Lines.GetLines(range, trimEmptyLines);
		}
	}
}

class DeclarativeOutlineNodeBase : OutlineNodeBase
{
	public DeclarativeOutlineNodeBase(ParsedOutline outline, SourceRange location, LocalVisitableNodeName name, GeneralizedSymbolType type, OutlineNodeBase parent) : base(outline, location, name, type, parent, default(IndexableNameSubtype))
	{
	}
}

partial class SymbolOutlineNode : DeclarativeOutlineNodeBase
{
	int firstQuoteLine;
	int lastQuoteLine;
	public override ExportSnippet BuildQuote(ColorScheme result) => ExportSnippet.TryCreateFromLineCount(this, result, firstQuoteLine, lastQuoteLine) ?? base.BuildQuote(result);
}

class EmbeddedObjectNode : DeclarativeOutlineNodeBase
{
	int firstQuoteLine;
	int lastQuoteLine;
	public readonly string ObjectValue;
	public EmbeddedObjectNode(ParsedOutline outline, OutlineBuilder.OutlineEntry entry, SourceRange location, OutlineNodeBase parent, ParsedOutline.OutlineSource source) : base(outline, location, new LocalVisitableNodeName("embedded object", null), GeneralizedSymbolType.CodeBlock, parent)
	{
		ObjectValue = entry.Name;
		Flags |= SemanticOutlineNodeFlags.ChildrenMayHaveAnnotations | SemanticOutlineNodeFlags.InlineChildren;
		try
		{
			// The node's own lines are parsed again with its first line as offset, so child
			// coordinates match the whole file; the base ParseEmbedded returns null, leaving
			// ChildNodes null, and any exception leaves the node built without children.
			var lines = source.GetLinesInRange(EntireRange, true);
			var rc = outline.Parser.ParseEmbedded(this, lines, EntireRange.InclusiveStart.Line);
			this.ChildNodes = rc?.TopLevelNodes;
		}
		catch
		{
		}
	}
	public override ExportSnippet BuildQuote(ColorScheme result) => ExportSnippet.TryCreateFromLineCount(this, result, firstQuoteLine, lastQuoteLine) ?? base.BuildQuote(result);
}
