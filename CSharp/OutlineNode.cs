using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Tools;

partial class OutlineNode
{
	/// <summary>
	/// Queues the node's start, end and navigation offsets for conversion to coordinates once the
	/// whole file is parsed. With useParentNamespace the node's syntax children become its child
	/// nodes.
	/// </summary>
	public OutlineNode(ReconstructedOutline sc, SyntaxNode n, OutlineNode parent, List<ICounted> scatList, LocalVisitableNodeName name, GeneralizedSymbolType symbolType, int navigationCriteria = -1, bool useParentNamespace = true)
		: base(sc, parent)
	{
		m_SyntaxNode = n;
		m_Span = n.Span;
		m_Name = name;
		m_Icon = symbolType;
		m_RangeStart = m_RangeEnd = m_PrimaryLocation = SourceCoordinates.Invalid;
		scatList.Add(new PendingSourcePosition(n.SpanStart, c => m_RangeStart = c));
		scatList.Add(new PendingSourcePosition(n.Span.End, c => m_RangeEnd = c));
		if (navigationCriteria >= 0)
			scatList.Add(new PendingSourcePosition(navigationCriteria, c => m_PrimaryLocation = c));
		if (useParentNamespace)
			m_ChildNodes = sc.WrapNodes(n.ChildNodes().Select(c => CreateNode(sc, this, c, scatList)).Where(c => c != null).ToArray(), this);
	}
}

partial class MemberNode
{
	MemberNode(ReconstructedOutline sc, SyntaxNode n, OutlineNode parent, List<ICounted> scatList, string type, string name, BaseParameterListSyntax parameters, BlockSyntax body, int navigationCriteria)
		: base(sc, n, parent, scatList, new LocalVisitableNodeName(type, name, VisitableNameFlags.IsFunction, FormatParameters(sc, parameters?.Parameters)), GeneralizedSymbolType.Method,
			body?.OpenBraceToken ?? default(SyntaxToken), body?.CloseBraceToken ?? default(SyntaxToken), navigationCriteria)
	{
	}

	public MemberNode(ReconstructedOutline sc, MethodDeclarationSyntax n, OutlineNode parent, List<ICounted> scatList)
		: this(sc, n, parent, scatList, "method", n.Identifier.ToString(), n.ParameterList, n.Body, n.Identifier.SpanStart)
	{
	}

	public MemberNode(ReconstructedOutline sc, ConstructorDeclarationSyntax n, OutlineNode parent, List<ICounted> scatList)
		: this(sc, n, parent, scatList, "constructor", n.Identifier.ToString(), n.ParameterList, n.Body, n.Identifier.SpanStart)
	{
	}

	public MemberNode(ReconstructedOutline sc, DestructorDeclarationSyntax n, OutlineNode parent, List<ICounted> scatList)
		: this(sc, n, parent, scatList, "destructor", "~" + n.Identifier.ToString(), n.ParameterList, n.Body, n.Identifier.SpanStart)
	{
	}

	public MemberNode(ReconstructedOutline sc, OperatorDeclarationSyntax n, OutlineNode parent, List<ICounted> scatList)
		: this(sc, n, parent, scatList, "operator", "operator " + n.OperatorToken.ToString(), n.ParameterList, n.Body, n.OperatorToken.SpanStart)
	{
	}

	public MemberNode(ReconstructedOutline sc, ConversionOperatorDeclarationSyntax n, OutlineNode parent, List<ICounted> scatList)
		: this(sc, n, parent, scatList, "operator", "operator " + n.Type.ToString(), n.ParameterList, n.Body, n.Type.SpanStart)
	{
	}

	public MemberNode(ReconstructedOutline sc, LocalFunctionStatementSyntax n, OutlineNode parent, List<ICounted> scatList)
		: this(sc, n, parent, scatList, "function", n.Identifier.ToString(), n.ParameterList, n.Body, n.Identifier.SpanStart)
	{
	}

	public MemberNode(ReconstructedOutline sc, AccessorDeclarationSyntax n, OutlineNode parent, List<ICounted> scatList)
		: this(sc, n, parent, scatList, "accessor", n.Keyword.ToString(), null, n.Body, n.Keyword.SpanStart)
	{
	}
}
