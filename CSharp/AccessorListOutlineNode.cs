/*
 * Builds outline nodes for C# properties, indexers and events. Each public constructor supplies
 * the private constructor with a display name, a symbol type, a navigation position and any
 * expression body. The private constructor then stores the type text and accessor list, creates a
 * child MemberNode for each block-bodied accessor, and computes flags from those bodies and from
 * the parent. In the Dark scheme, BuildQuote shortens the declaration to its header followed by
 * bare accessor keywords.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Dravidor.LanguageDriver.CSharp.ProjectIntegration;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.SymbolIndexes;
using ZalmeZa.Tools;
using System.Collections.Generic;
using System.Linq;

internal class AccessorListOutlineNode : ScopedOutlineNode
{
	string _TypeString;
	AccessorListSyntax AccessorList;

	/// <summary>
	/// When an expression-bodied property has no accessor list, the base receives default brace
	/// tokens. ChildNodes is assigned before the flags are computed because MakeChildNodes depends
	/// on the accessor list set just above.
	/// </summary>
	AccessorListOutlineNode(ReconstructedOutline sc, BasePropertyDeclarationSyntax n, OutlineNode parent, List<ICounted> scatList, LocalVisitableNodeName name, GeneralizedSymbolType symbolType, int navigationCriteria, ArrowExpressionClauseSyntax arrow)
		: base(sc, n, parent, scatList, name, symbolType, n.AccessorList?.OpenBraceToken ?? default(SyntaxToken), n.AccessorList?.CloseBraceToken ?? default(SyntaxToken), navigationCriteria, false)
	{
		_TypeString = n.Type.ToString();
		AccessorList = n.AccessorList;
		ChildNodes = MakeChildNodes(scatList);
		Flags |= GetPropertyFlags(parent, AccessorList, ChildNodes, arrow);
	}

	public AccessorListOutlineNode(ReconstructedOutline sc, PropertyDeclarationSyntax n, OutlineNode parent, List<ICounted> scatList)
		: this(sc, n, parent, scatList, new LocalVisitableNodeName("property", n.Identifier.ToString()), GeneralizedSymbolType.Field, n.Identifier.SpanStart, n.ExpressionBody)
	{
	}

	/// <summary>
	/// An indexer is named "this", with its parameters formatted as the name's extra part.
	/// </summary>
	public AccessorListOutlineNode(ReconstructedOutline sc, IndexerDeclarationSyntax n, OutlineNode parent, List<ICounted> scatList)
		: this(sc, n, parent, scatList, new LocalVisitableNodeName("indexer", "this", VisitableNameFlags.None, FormatParameters(sc, n.ParameterList.Parameters)), GeneralizedSymbolType.Field, n.ThisKeyword.SpanStart, n.ExpressionBody)
	{
	}

	/// <summary>
	/// Events pass a null arrow, so HasBody depends only on the accessor bodies.
	/// </summary>
	public AccessorListOutlineNode(ReconstructedOutline sc, EventDeclarationSyntax n, OutlineNode parent, List<ICounted> scatList)
		: this(sc, n, parent, scatList, new LocalVisitableNodeName("event", n.Identifier.ToString()), GeneralizedSymbolType.Event, n.Identifier.SpanStart, null)
	{
	}

	static SemanticOutlineNodeFlags GetPropertyFlags(OutlineNode p, AccessorListSyntax acl, ISemanticOutlineNode[] childNodes, ArrowExpressionClauseSyntax arrow)
	{
		SemanticOutlineNodeFlags ret = SemanticOutlineNodeFlags.Visitable | SemanticOutlineNodeFlags.IsGetterSetter;

		// For example, `int X { get; set; }` has no bodies and becomes Prototype, while `int X =>
		// 1` or `get => 1` sets HasBody.
		if (arrow != null || (acl != null && acl.Accessors.Any(x => x.Body != null || x.ExpressionBody != null)))
			ret |= SemanticOutlineNodeFlags.HasBody;
		else
			ret |= SemanticOutlineNodeFlags.Prototype;


		var st = p as TypeNode;
		// Override is added whenever the parent is not a TypeNode or is a non-interface type. Only
		// interface members omit it.
		if (null == st || !st.IsInterface)
			ret |= SemanticOutlineNodeFlags.Override;
		return ret;
	}
	public override bool ComputeIndexableName(ref SymbolPath qsr)
	{
		return ComputeIndexableNameWithParent(ref qsr, IndexableNameSubtype.CSharpProperty, false);
	}

	public override IndexableNameSubtype FilterableKind => IndexableNameSubtype.CSharpProperty;

	/// <summary>
	/// Returns null, not an empty array, when there is no accessor list or no accessor has a block
	/// body.
	/// </summary>
	ISemanticOutlineNode[] MakeChildNodes(List<ICounted> statementQueue)
	{
		List<MemberNode> children = null;
		if (AccessorList != null)
			foreach (AccessorDeclarationSyntax syn in AccessorList.Accessors)
			{
				// Expression-bodied accessors such as `get => x;` have a null Body and produce no
				// child node, although they still count toward HasBody.
				if (syn.Body == null)
					continue;
				var m = new MemberNode(context, syn, this, statementQueue);
				if (children == null)
					children = new List<MemberNode>();
				children.Add(m);
			}
		return children?.ToArray();
	}


	public override ExportSnippet BuildQuote(ColorScheme flags)
	{
		if (flags == ColorScheme.Dark)
		{
			// An expression-bodied property has no accessor list, and without a valid headerEnd
			// the header range cannot be formed. In either case the node falls back to the base
			// quote in HighContrast.
			if (AccessorList == null || !headerEnd.Valid)
				return base.BuildQuote(ColorScheme.HighContrast);
			// Produces the header text from the declaration start to headerEnd, followed by the
			// formatted accessors, for example " { get; private set; }".
			return new ExportSnippet(new SourceRange(EntireRange.InclusiveStart, headerEnd), " { " + string.Join(" ", AccessorList.Accessors.Select(FormatAccessor)) + " }");
		}

		return base.BuildQuote(flags);
	}

	string FormatAccessor(AccessorDeclarationSyntax accessor)
	{
		// The accessor body is dropped, so `private set { v = value; }` becomes "private set;".
		string text = accessor.Keyword.ToString() + ";";
		if (accessor.Modifiers.Count > 0)
			text = accessor.Modifiers.ToString() + " " + text;
		return text;
	}
}
