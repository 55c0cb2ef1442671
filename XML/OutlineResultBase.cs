/*
 * Holds one outline result: its parser, a start line value, the top-level nodes a subclass sets,
 * and the folds that nodes add while they are being built. GetElisions returns a copy of the fold
 * list.
 */
using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;

class OutlineResultBase : IVersionedOutline, IReconstructedSemanticOutline
{
	protected readonly OutlineParserBase parser;
	/// <summary>
	/// JsonOutlineBuilder passes its version number into this value.
	/// </summary>
	private readonly int _StartLine;
	private List<ElisionInfo> _Elisions = new List<ElisionInfo>();

	public OutlineResultBase(OutlineParserBase parser, int startLine)
	{
		this.parser = parser;
		_StartLine = startLine;
	}

	public int StartLine => _StartLine;

	public ISemanticOutlineNode[] TopLevelNodes { get; protected set; }

	public ISemanticOutlineParser Parser => parser;

	public string AILanguageHint => parser.languageHint;

	public virtual ElisionInfo[] GetElisions()
	{
		return _Elisions.ToArray();
	}

	public void AddElision(OutlineNodeBase node, SourceRange range)
	{
		// The check uses the node's whole range, not the fold range. An invalid or single-line
		// node, such as a one-line object, gets no fold.
		if (!node.EntireRange.IsValid || node.EntireRange.IsSameLine)
			return;

		_Elisions.Add(new ElisionInfo { Range = range, Node = node, Text = "..." });
	}
}
