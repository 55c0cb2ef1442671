/*
 * Builds an outline tree from Roslyn C# syntax nodes. CreateNode picks a node class for each
 * syntax kind, skips pieces of declarations by returning null, and wraps any other kind in a
 * greyed-out generic node. Braced nodes register source offsets with callbacks in the shared
 * scatList, so their brace coordinates stay Invalid until those callbacks run. Indexable names are
 * built into a SymbolPath: namespaces reset it from their dotted name, and types, members, enum
 * constants and variables push their own name after the path their enclosing node produced. Field
 * declarations get one child node per declarator.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.SymbolIndexes;
using ZalmeZa.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

partial class OutlineNode : UsingScopeNode, ISemanticOutlineNode
{
	private readonly SyntaxNode m_SyntaxNode;
	private readonly TextSpan m_Span;
	/// <summary>
	/// PrimaryLocation falls back to m_RangeStart while m_PrimaryLocation is not Valid.
	/// </summary>
	private SourceCoordinates m_RangeStart, m_RangeEnd, m_PrimaryLocation;
	private readonly LocalVisitableNodeName m_Name;
	private readonly Enum m_Icon;
	private SemanticOutlineNodeFlags m_Flags;
	private ISemanticOutlineNode[] m_ChildNodes;

	public LocalVisitableNodeName Name => m_Name;

	/// <summary>
	/// Only the parameter types are kept, taken as source text and joined without spaces, so "(int
	/// x, string s)" becomes "(int,string)". A null sequence gives "" rather than "()".
	/// </summary>
	protected static string FormatParameters(ReconstructedOutline sc, IEnumerable<ParameterSyntax> ps)
	{
		if (ps == null)
			return "";
		return "(" + string.Join(",", ps.Select(p => sc.GetSpanText(p.Type.Span)).ToArray()) + ")";
	}

	/// <summary>
	/// Succeeds only if the enclosing node exists and itself produces a name; this node's name is
	/// then pushed after it. For example, if the chain yields A, B, then Color, an enum constant
	/// Red adds Red as a Constant. The result is A.B.Color.Red.
	/// </summary>
	protected bool ComputeIndexableNameWithParent(ref SymbolPath nameBuilder, IndexableNameSubtype nameSubtype, bool useParentType = false)
	{
		ISemanticOutlineNode parent = node;
		// With useParentType the lookup goes one more level up, through the enclosing node's own
		// Node.
		if (useParentType)
			parent = (parent as UsingScopeNode)?.Node;

		// The "!= true" check treats a null parent and a false result the same, so the name is not
		// pushed.
		if (parent?.ComputeIndexableName(ref nameBuilder) != true)
			return false;

		nameBuilder.Push(Name.PrimaryName, nameSubtype, Name.Disambiguation);
		return true;
	}

	/// <summary>
	/// Maps a syntax node to an outline node. The caller must handle a null result. The checks test
	/// distinct, unrelated syntax classes, so their order does not change the result.
	/// </summary>
	public static OutlineNode CreateNode(ReconstructedOutline sc, OutlineNode parent, SyntaxNode n, List<ICounted> scatList)
	{
		if (n is UsingDirectiveSyntax)
			return new UsingNode(sc, (UsingDirectiveSyntax)n, parent, scatList);
		else if (n is NamespaceDeclarationSyntax)
			return new NamespaceNode(sc, (NamespaceDeclarationSyntax)n, parent, scatList);
		else if (n is InterfaceDeclarationSyntax)
		{
			var ids = (InterfaceDeclarationSyntax)n;
			// For type declarations, the keyword becomes the node type, and the identifier's start
			// offset is passed as navigationCriteria.
			return new TypeNode(sc, ids, parent, "interface", ids.Identifier.ToString(), scatList, ids.OpenBraceToken, ids.CloseBraceToken, ids.Identifier.SpanStart);
		}
		else if (n is ClassDeclarationSyntax)
		{
			var ids = (ClassDeclarationSyntax)n;
			return new TypeNode(sc, ids, parent, "class", ids.Identifier.ToString(), scatList, ids.OpenBraceToken, ids.CloseBraceToken, ids.Identifier.SpanStart);
		}
		else if (n is StructDeclarationSyntax)
		{
			var ids = (StructDeclarationSyntax)n;
			return new TypeNode(sc, ids, parent, "struct", ids.Identifier.ToString(), scatList, ids.OpenBraceToken, ids.CloseBraceToken, ids.Identifier.SpanStart);
		}
		else if (n is RecordDeclarationSyntax)
		{
			var ids = (RecordDeclarationSyntax)n;
			return new TypeNode(sc, ids, parent, "record", ids.Identifier.ToString(), scatList, ids.OpenBraceToken, ids.CloseBraceToken, ids.Identifier.SpanStart);
		}
		else if (n is MethodDeclarationSyntax)
			return new MemberNode(sc, (MethodDeclarationSyntax)n, parent, scatList);
		else if (n is ConstructorDeclarationSyntax)
			return new MemberNode(sc, (ConstructorDeclarationSyntax)n, parent, scatList);
		else if (n is DestructorDeclarationSyntax)
			return new MemberNode(sc, (DestructorDeclarationSyntax)n, parent, scatList);
		else if (n is OperatorDeclarationSyntax)
			return new MemberNode(sc, (OperatorDeclarationSyntax)n, parent, scatList);
		else if (n is ConversionOperatorDeclarationSyntax)
			return new MemberNode(sc, (ConversionOperatorDeclarationSyntax)n, parent, scatList);
		else if (n is LocalFunctionStatementSyntax)
			return new MemberNode(sc, (LocalFunctionStatementSyntax)n, parent, scatList);
		else if (n is FieldDeclarationSyntax)
			return new FieldNode(sc, (FieldDeclarationSyntax)n, parent, scatList);
		else if (n is EventFieldDeclarationSyntax)
			return new FieldNode(sc, (EventFieldDeclarationSyntax)n, parent, scatList);
		else if (n is EventDeclarationSyntax)
			return new AccessorListOutlineNode(sc, (EventDeclarationSyntax)n, parent, scatList);
		else if (n is PropertyDeclarationSyntax)
			return new AccessorListOutlineNode(sc, (PropertyDeclarationSyntax)n, parent, scatList);
		else if (n is IndexerDeclarationSyntax)
			return new AccessorListOutlineNode(sc, (IndexerDeclarationSyntax)n, parent, scatList);
		else if (n is DelegateDeclarationSyntax)
			return new DelegateOutlineNode(sc, (DelegateDeclarationSyntax)n, parent, scatList);
		else if (n is EnumDeclarationSyntax)
		{
			var ids = (EnumDeclarationSyntax) n;
			return new TypeNode(sc, ids, parent, "enum", ids.Identifier.ToString(), scatList, ids.OpenBraceToken, ids.CloseBraceToken, ids.Identifier.SpanStart);
		}
		else if (n is EnumMemberDeclarationSyntax)
			return new EnumMemberNode(sc, (EnumMemberDeclarationSyntax)n, parent, scatList);
		else if (n is QualifiedNameSyntax || n is BaseListSyntax || n is AttributeListSyntax || n is IdentifierNameSyntax || n is TypeParameterListSyntax || n is TypeParameterConstraintClauseSyntax || n is ParameterListSyntax)
			return null;
		else
			return new OutlineNode(sc, n, parent, scatList, new LocalVisitableNodeName(n.Kind().ToString(), null), GeneralizedSymbolType.Unknown, -1, true)
			{ Flags = SemanticOutlineNodeFlags.GreyedOutInTooltip };
	}

	public Enum Icon => m_Icon;

	public override string ToString()
	{
		return Name.ToString();
	}

	public SemanticOutlineNodeFlags Flags
	{
		get { return m_Flags; }
		protected set { m_Flags = value; }
	}

	public SourceRange EntireRange => new SourceRange(m_RangeStart, m_RangeEnd);

	public SourceCoordinates PrimaryLocation
	{
		get
		{
			if (!m_PrimaryLocation.Valid)
				return m_RangeStart;
			return m_PrimaryLocation;
		}
	}

	public virtual ISemanticOutlineNode[] ChildNodes
	{
		get { return m_ChildNodes; }
		protected set { m_ChildNodes = value; }
	}

	/// <summary>
	/// The base node offers no hover entry; braced nodes override this.
	/// </summary>
	public virtual ConditionEntry GetHoverInfo()
	{
		return default(ConditionEntry);
	}

	public virtual ExportSnippet BuildQuote(ColorScheme kind)
	{
		return ExportSnippet.CreateWholeNode(this, kind);
	}

	/// <summary>
	/// Returns false by default. An ancestor that keeps this stops ComputeIndexableNameWithParent
	/// for everything below it.
	/// </summary>
	public virtual bool ComputeIndexableName(ref SymbolPath nameBuilder)
	{
		return false;
	}

	public virtual IndexableNameSubtype FilterableKind => default(IndexableNameSubtype);
}

sealed class EnumMemberNode : OutlineNode
{
	public EnumMemberNode(ReconstructedOutline sc, EnumMemberDeclarationSyntax n, OutlineNode parent, List<ICounted> scatList) :
		base(sc, n, parent, scatList, new LocalVisitableNodeName("enumconst", n.Identifier.ToString()), GeneralizedSymbolType.Constant, -1, false)
	{
	}

	public override bool ComputeIndexableName(ref SymbolPath nameBuilder)
	{
		return ComputeIndexableNameWithParent(ref nameBuilder, IndexableNameSubtype.Constant);
	}

	public override IndexableNameSubtype FilterableKind => IndexableNameSubtype.Constant;

	/// <summary>
	/// Dark is swapped for HighContrast before the snippet is built; other schemes pass through
	/// unchanged.
	/// </summary>
	public override ExportSnippet BuildQuote(ColorScheme kind)
	{
		if (kind == ColorScheme.Dark)
			kind = ColorScheme.HighContrast;
		return base.BuildQuote(kind);
	}
}

abstract class ScopedOutlineNode : OutlineNode, IBracedNode
{
	protected SyntaxToken openBraceToken, closeBraceToken;
	/// <summary>
	/// These stay Invalid until the pending positions registered in the constructor call the
	/// setters below.
	/// </summary>
	protected SourceCoordinates openBraceStart = SourceCoordinates.Invalid, closeBraceStart = SourceCoordinates.Invalid, headerEnd = SourceCoordinates.Invalid;

	public ScopedOutlineNode(ReconstructedOutline sc, SyntaxNode n, OutlineNode parent, List<ICounted> scatList, LocalVisitableNodeName name, GeneralizedSymbolType symbolType, SyntaxToken openBraceToken, SyntaxToken closeBraceToken, int navigationCriteria = -1, bool useParentNamespace = true)
		: base(sc, n, parent, scatList, name, symbolType, navigationCriteria, useParentNamespace)
	{
		this.openBraceToken = openBraceToken;
		this.closeBraceToken = closeBraceToken;

		// A brace missing from malformed source has an empty span. Such a node registers no
		// positions, is not added to Candidates, and is flagged NoChildren.
		if (!this.openBraceToken.Span.IsEmpty && !this.closeBraceToken.Span.IsEmpty)
		{
			// headerEnd is placed at the end of the token before the open brace, so "class A {"
			// ends its header right after "A". If that token is empty, headerEnd falls back to the
			// brace itself.
			var innerCoordPos = this.openBraceToken.SpanStart;
			var prev = this.openBraceToken.GetPreviousToken();
			if (!prev.Span.IsEmpty)
				innerCoordPos = prev.Span.End;

			// Three offsets are queued: the open brace, the header end and the close brace. The
			// callbacks fill openBraceStart, headerEnd and closeBraceStart respectively.
			scatList.Add(new PendingSourcePosition(this.openBraceToken.SpanStart, SetStartCoords));
			scatList.Add(new PendingSourcePosition(innerCoordPos, SetStartBraceCoord));
			scatList.Add(new PendingSourcePosition(this.closeBraceToken.SpanStart, SetEndCoords));

			sc.Candidates.Add(this);
		}
		else
			Flags |= SemanticOutlineNodeFlags.NoChildren;
	}

	public override ExportSnippet BuildQuote(ColorScheme kind)
	{
		// Uses the brace and header coordinates when a snippet can be made from them. Otherwise it
		// falls back to quoting the whole node.
		var r = ExportSnippet.TryCreateFromCoordinates(this, kind, openBraceStart, closeBraceStart, headerEnd);
		return r != null ? r.Value : base.BuildQuote(kind);
	}

	public override ConditionEntry GetHoverInfo()
	{
		// Both coordinates must have been resolved. Before that, or for nodes without braces, no
		// hover entry is given.
		if (!headerEnd.Valid || !closeBraceStart.Valid)
			return default(ConditionEntry);
		// The range starts at the header end and ends one character past the close brace's start,
		// so it includes the "}".
		return new ConditionEntry { Caption = Name.NameWithType, Expression = "{...}", Range = new SourceRange(headerEnd, closeBraceStart.WithCharDelta(1)), Origin = this };
	}

	private void SetStartCoords(SourceCoordinates coords)
	{
		openBraceStart = coords;
	}

	private void SetStartBraceCoord(SourceCoordinates coords)
	{
		headerEnd = coords;
	}

	private void SetEndCoords(SourceCoordinates coords)
	{
		closeBraceStart = coords;
	}
}

sealed class NamespaceNode : ScopedOutlineNode
{
	public NamespaceNode(ReconstructedOutline sc, NamespaceDeclarationSyntax n, OutlineNode parent, List<ICounted> scatList) :
		base(sc, n, parent, scatList, new LocalVisitableNodeName("namespace", n.Name.ToString(), VisitableNameFlags.DisambiguationGreyedOutInSquirrel),
			GeneralizedSymbolType.Namespace, n.OpenBraceToken, n.CloseBraceToken)
	{
		Flags |= SemanticOutlineNodeFlags.DefaultExpanded | SemanticOutlineNodeFlags.CanAutoSelectFromRange | SemanticOutlineNodeFlags.ChildrenMayHaveAnnotations;
	}

	public override IndexableNameSubtype FilterableKind => IndexableNameSubtype.Namespace;

	/// <summary>
	/// The path is rebuilt from the declared name alone after Clear, so any enclosing namespace is
	/// not included. For example, "A.B" pushes A, then B.
	/// </summary>
	public override bool ComputeIndexableName(ref SymbolPath nameBuilder)
	{
		var parts = Name.PrimaryName.Split('.');

		nameBuilder.Clear();
		foreach (var x in parts)
			nameBuilder.Push(x, IndexableNameSubtype.Namespace, null);
		return true;
	}
}

sealed class TypeNode : ScopedOutlineNode
{
	/// <summary>
	/// Relies on CreateNode passing the literal "interface" as the node type.
	/// </summary>
	public bool IsInterface => Name.NodeType == "interface";
	public TypeNode(ReconstructedOutline sc, SyntaxNode n, OutlineNode parent, string type, string name, List<ICounted> scatList, SyntaxToken openBrace, SyntaxToken closeBrace, int navigationCriteria)
		: base(sc, n, parent, scatList, new LocalVisitableNodeName(type, name, VisitableNameFlags.DisambiguationGreyedOutInSquirrel), GeneralizedSymbolType.Type, openBrace, closeBrace, navigationCriteria)
	{
		Flags |= SemanticOutlineNodeFlags.CanAutoSelectFromRange | SemanticOutlineNodeFlags.SuggestEditingScope |
			SemanticOutlineNodeFlags.CreateNavigationAnnotation | SemanticOutlineNodeFlags.CreateAuxiliaryScopeAnnotation |
			SemanticOutlineNodeFlags.ChildrenMayHaveAnnotations;
	}

	public override IndexableNameSubtype FilterableKind => IndexableNameSubtype.Class;

	/// <summary>
	/// If the enclosing chain yields no name, the type becomes the root of the path. Its dotted
	/// name parts are pushed as Namespace entries.
	/// </summary>
	public override bool ComputeIndexableName(ref SymbolPath nameBuilder)
	{
		if (ComputeIndexableNameWithParent(ref nameBuilder, IndexableNameSubtype.Class))
			return true;

		var parts = Name.PrimaryName.Split('.');
		nameBuilder.Clear();
		foreach (var x in parts)
			nameBuilder.Push(x, IndexableNameSubtype.Namespace, null);
		return true;
	}
}

sealed class UsingNode : OutlineNode
{
	public UsingNode(ReconstructedOutline sc, UsingDirectiveSyntax n, OutlineNode parent, List<ICounted> scatList) :
		base(sc, n, parent, scatList, new LocalVisitableNodeName("using", n.Name.ToString(), VisitableNameFlags.DisambiguationGreyedOutInSquirrel), GeneralizedSymbolType.Include, -1, true)
	{
		Flags |= SemanticOutlineNodeFlags.CanAutoSelectFromRange;
	}
}

partial class MemberNode : ScopedOutlineNode
{
	public override bool ComputeIndexableName(ref SymbolPath nameBuilder)
	{
		return ComputeIndexableNameWithParent(ref nameBuilder, IndexableNameSubtype.Function);
	}

	public override ISemanticOutlineNode[] ChildNodes => base.ChildNodes;
}

//fields
sealed class FieldNode : OutlineNode
{
	/// <summary>
	/// Field nodes are named by listing their declarators in angle brackets, with no node type;
	/// "int a, b;" gives "&lt;a,b&gt;".
	/// </summary>
	static LocalVisitableNodeName GetFieldNames(IEnumerable<VariableDeclaratorSyntax> l)
	{
		return new LocalVisitableNodeName(null, "<" + string.Join(",", l.Select(z => z.Identifier.ToString())) + ">");
	}

	public FieldNode(ReconstructedOutline sc, FieldDeclarationSyntax n, OutlineNode parent, List<ICounted> scatList) :
		base(sc, n, parent, scatList, GetFieldNames(n.Declaration.Variables), GeneralizedSymbolType.Field, -1, true)
	{
		// Each declarator becomes a VariableNode child marked as a field. The null filter keeps
		// the array free of nulls.
		ChildNodes = n.Declaration.Variables.Select(v => new VariableNode(sc, v, this, scatList, false)).Where(x => x != null).ToArray();
		Flags |= SemanticOutlineNodeFlags.CanAutoSelectFromRange;
	}

	public FieldNode(ReconstructedOutline sc, EventFieldDeclarationSyntax n, OutlineNode parent, List<ICounted> scatList) : base(sc, n, parent, scatList, GetFieldNames(n.Declaration.Variables), GeneralizedSymbolType.Field, -1, true)
	{
		// Same as the field constructor, except each variable is typed as an Event.
		ChildNodes = n.Declaration.Variables.Select(v => new VariableNode(sc, v, this, scatList, true)).Where(x => x != null).ToArray();
		Flags |= SemanticOutlineNodeFlags.CanAutoSelectFromRange;
	}

	/// <summary>
	/// Like EnumMemberNode, Dark is mapped to HighContrast before quoting.
	/// </summary>
	public override ExportSnippet BuildQuote(ColorScheme kind)
	{
		if (kind == ColorScheme.Dark)
			kind = ColorScheme.HighContrast;
		return base.BuildQuote(kind);
	}
}

//field (one item from generic field declaration)
sealed class VariableNode : OutlineNode
{
	public VariableNode(ReconstructedOutline sc, VariableDeclaratorSyntax n, OutlineNode parent, List<ICounted> scatList, bool isEvent) :
		base(sc, n, parent, scatList, new LocalVisitableNodeName(null, n.Identifier.ToString()), isEvent ? GeneralizedSymbolType.Event : GeneralizedSymbolType.Field, -1, true)
	{
		Flags |= SemanticOutlineNodeFlags.CanAutoSelectFromRange;
	}

	public override bool ComputeIndexableName(ref SymbolPath nameBuilder)
	{
		// Passes useParentType so the path is taken from one level further up. FieldNode keeps the
		// base ComputeIndexableName, which returns false.
		return ComputeIndexableNameWithParent(ref nameBuilder, IndexableNameSubtype.Variable, true);
	}

	public override IndexableNameSubtype FilterableKind => IndexableNameSubtype.Variable;
}
