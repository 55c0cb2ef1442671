/*
 * Represents a delegate declaration as an outline node, named by its identifier with the Type
 * symbol kind. The node is flagged for indexing outside the visitable tree.
 */
using System;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Dravidor.LanguageDriver.CSharp.ProjectIntegration;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.SymbolIndexes;
using ZalmeZa.Tools;


internal class DelegateOutlineNode : OutlineNode
{
	public DelegateOutlineNode(ReconstructedOutline wf, DelegateDeclarationSyntax statement, OutlineNode anchorStatement, List<ICounted> statementQueue)
		: base(wf, statement, anchorStatement, statementQueue, new LocalVisitableNodeName(null, statement.Identifier.ToString()), GeneralizedSymbolType.Type)
	{
		Flags |= SemanticOutlineNodeFlags.IndexOutsideOfVisitableTree;
	}

	public override ExportSnippet BuildQuote(ColorScheme flags)
	{
		// A Dark-scheme quote is produced with HighContrast instead, and other schemes pass
		// through unchanged.
		if (flags == ColorScheme.Dark)
			flags = ColorScheme.HighContrast;
		return base.BuildQuote(flags);
	}

	public override bool ComputeIndexableName(ref SymbolPath qsr)
	{
		// Indexes the delegate under the CSharpDelegate subtype, with its name built relative to
		// the parent.
		return ComputeIndexableNameWithParent(ref qsr, IndexableNameSubtype.CSharpDelegate, false);
	}

	public override IndexableNameSubtype FilterableKind => IndexableNameSubtype.CSharpDelegate;
}
