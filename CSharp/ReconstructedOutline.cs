/*
 * Builds a C# outline snapshot from a Roslyn compilation unit. Each top-level member, or each
 * child of a top-level global statement, becomes an OutlineNode, and nodes for which creation
 * returns null are dropped. Adjacent using nodes are then grouped, and the functions gathered
 * during creation get positions from the source text. The snapshot also collects usable hover
 * entries from Candidates and slices span text with bounds checks.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using System.Collections.Generic;
using Microsoft.CodeAnalysis.Text;
using System.Linq;
using SemanticOutline=ZalmeZa.Parsing.SemanticOutline;
using Microsoft.CodeAnalysis.CSharp.Syntax;

public class ReconstructedOutline : IOutlineRoot,SemanticOutline.IReconstructedSemanticOutline, IOutlineSnapshot
{
	CompilationUnitSyntax root;
	SourceText reporter;

	private readonly SemanticOutline.ISemanticOutlineNode[] topLevelNodes;
	private readonly SemanticOutline.ISemanticOutlineParser parser;
	private readonly int order;

    internal List<OutlineNode> Candidates = new List<OutlineNode>();
    public ReconstructedOutline(CompilationUnitSyntax root, SourceText reporter, CSharpOutlineParser parser, int order)
	{
		this.root = root;
		this.reporter = reporter;
		this.parser = parser;
		this.order = order;
		var globalFuncs = new List<ICounted>();
		var nodes = new List<OutlineNode>();

        foreach (var node in root.ChildNodes())
        {
            // Top-level statements arrive wrapped in GlobalStatementSyntax, so their children are
            // outlined instead of the wrapper itself.
            if (node is GlobalStatementSyntax)
                foreach (var child in node.ChildNodes())
                {
                    var parsed = OutlineNode.CreateNode(this, null, child, globalFuncs);
                    if (parsed != null)
                        nodes.Add(parsed);
                }
            else
            {
                var parsed = OutlineNode.CreateNode(this, null, node, globalFuncs);
                if (parsed != null)
                    nodes.Add(parsed);
            }
		}
		topLevelNodes = WrapNodes(nodes.ToArray(), null);
		// This runs only after every node is created, so globalFuncs already holds all the
		// functions CreateNode gathered; offsets are counted in characters.
		reporter.ApplyPositions(globalFuncs, OffsetUnit.Characters);
    }

	/// <summary>
	/// Nodes matching the UsingNode predicate are handed to the lambda, which wraps each adjacent
	/// run in a UsingDirectiveGroupNode under the given parent.
	/// </summary>
	internal SemanticOutline.ISemanticOutlineNode[] WrapNodes(SemanticOutline.ISemanticOutlineNode[] nodes, SemanticOutline.ISemanticOutlineNode parent) =>
		ArrayFilter.WrapAdjacentRuns<SemanticOutline.ISemanticOutlineNode>(nodes, a => a is UsingNode, group => new UsingDirectiveGroupNode(this, parent, group));

	public SemanticOutline.ISemanticOutlineNode[] TopLevelNodes => topLevelNodes;
	public SemanticOutline.ISemanticOutlineParser Parser => parser;
	public string AILanguageHint => CSharpLanguageDriver.LanguageKey;

	public int Order => order;

	/// <summary>
	/// The version of the text that the outline was computed from (the outline pane's edit generation).
	/// </summary>
	int IOutlineSnapshot.NodeCount => order;

    public ConditionEntry[] CollectEntries() => Candidates.Select(d => d.GetHoverInfo()).Where(d => d.IsUsable).ToArray();

    internal string GetSpanText(TextSpan span) {
        var text = reporter.Text;
        // Rejects spans that extend past the text or are reversed. For example, with 10
        // characters, a span starting at 8 with length 5 ends at 13 and yields null.
        if (span.Start > text.Length || span.End > text.Length || span.End < span.Start)
            return null;
        return text.Substring(span.Start, span.Length);
    }
}
