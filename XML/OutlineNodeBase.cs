/*
 * Holds the data that outline nodes share: name, icon, range, parent, flags, primary location and
 * children. Flags, range, primary location and children have protected setters, so a subclass
 * fills them in its constructor after this base constructor runs. Indexable-name computation and
 * scope editing return false or null.
 */
using System;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.SymbolIndexes;
using ZalmeZa.Tools;

class OutlineNodeBase : ISemanticOutlineNode
{
	protected readonly OutlineResultBase outline;
	private readonly IndexableNameSubtype _SubType;
	private readonly Enum _Icon;
	private readonly LocalVisitableNodeName _Name;

	public OutlineNodeBase Parent { get; private set; }

	public OutlineNodeBase(OutlineResultBase outline, SourceRange range, LocalVisitableNodeName name, GeneralizedSymbolType icon, OutlineNodeBase parent, IndexableNameSubtype subType)
	{
		this.outline = outline;
		_SubType = subType;
		_Name = name;
		_Icon = icon;
		EntireRange = range;
		Parent = parent;
	}

	public Enum Icon => _Icon;

	public SemanticOutlineNodeFlags Flags { get; protected set; }

	public LocalVisitableNodeName Name => _Name;

	public SourceRange EntireRange { get; protected set; }

	public SourceCoordinates PrimaryLocation { get; protected set; }

	public ISemanticOutlineNode[] ChildNodes { get; protected set; }

	public virtual ExportSnippet BuildQuote(ColorScheme options)
	{
		var range = EntireRange;
		return new ExportSnippet(new SourceRange(new SourceCoordinates(range.InclusiveStart.Line, 0), new SourceCoordinates(range.ExclusiveEnd.Line, int.MaxValue)), null);
	}

	/// <summary>
	/// Leaves name unchanged and reports that no indexable name was produced.
	/// </summary>
	public bool ComputeIndexableName(ref SymbolPath name)
	{
		return false;
	}

	public IndexableNameSubtype FilterableKind => default(IndexableNameSubtype);

	public IQuoteFormatter CreateScopeEditor()
	{
		return null;
	}
}
