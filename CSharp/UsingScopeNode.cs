/*
 * Pairs a semantic outline node with the reconstructed outline that holds it, and turns that node
 * into a quote formatter for 'using' statements, tagged with the preprocessor-macro symbol type.
 */
using Microsoft.CodeAnalysis.Text;
using Dravidor.LanguageDriver.CSharp.ProjectIntegration;
using ZalmeZa.Parsing;
using ZalmeZa.Tools;

internal class UsingScopeNode : SourceOrigin
{
	protected readonly ReconstructedOutline context;

	protected readonly ZalmeZa.Parsing.SemanticOutline.ISemanticOutlineNode node;

	internal ZalmeZa.Parsing.SemanticOutline.ISemanticOutlineNode Node
	{
		get
		{
			return node;
		}
	}


	public UsingScopeNode(ReconstructedOutline outline, ZalmeZa.Parsing.SemanticOutline.ISemanticOutlineNode outlineNode)
	{
		context = outline;
		node = outlineNode;
	}

	public IQuoteFormatter CreateScopeEditor()
	{
		ZalmeZa.Parsing.SemanticOutline.ISemanticOutlineNode outlineNode = null;
		// Only scoped nodes that are not namespaces get passed on; for namespaces and every other
		// node, outlineNode stays null.
		if ((node is ScopedOutlineNode) && (!(node is NamespaceNode)))
			outlineNode = node;
		return new ReferencedNodeQuotingOptions("'using' statements", GeneralizedSymbolType.PreprocessorMacro, outlineNode);
	}
}
