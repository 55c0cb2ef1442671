/*
 * Supports outline-based edits. OutlineDocument pairs a document path with an optional outline
 * root and derives lookup keys and persistent scopes from it. ReferenceBuilder resolves each
 * referenced scope in an outline, sets quote detail levels for it, its siblings and its ancestors,
 * and merges the result into a snippet. PatchBuilder collects the patcher's coarse edits grouped
 * by file, along with pending snippet replacements and restored scopes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Editor;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Parsing.SemanticOutline.Patcher;
using ZalmeZa.Tools;

public class OutlineDocument
{
	public readonly DocumentPath Document;
	public readonly RootedSemanticOutlineNode Root;
	public PersistentScopeOrigin Origin;
	public OutlineDocument(DocumentPath document, RootedSemanticOutlineNode root)
	{
		Document = document;
		Root = root;
	}

	/// <summary>
	/// Without a root the file name is shown.
	/// </summary>
	public string DisplayName => Root?.Name.UserFriendlyName ?? Document.FileName;

	public PersistentScopeKey Lookup =>
		new PersistentScopeKey(Document, Root?.ToLookup() ?? default(VisitableNodeReference));

	public PersistentScope CreateScope(ReferencedNodeQuotingMode mode, int compactMinifyingIndex) =>
		new PersistentScope(Document, compactMinifyingIndex,
				Root?.ToLookup() ?? default(VisitableNodeReference), mode)
		{ Origin = Origin };
}

static class ReferenceBuilder
{
	/// <summary>
	/// Brief mode quotes the scope at Expanded with its siblings at Condensed unless the scope is exported
	/// atomically; otherwise the scope alone is Whole. Every ancestor is quoted at Expanded.
	/// </summary>
	static void AddScope(OutlineSnippetBuilder t, RootedSemanticOutlineNode scope, ReferencedNodeQuotingMode mode)
	{
		if (mode is ReferencedNodeQuotingMode.Brief && (scope.Flags & SemanticOutlineNodeFlags.ExportedAtomically) == 0)
		{
			t.SetQuoteDetail(scope, QuoteDetail.Expanded);

			foreach (var sibling in scope.ChildNodes.AllNodes)
				if ((sibling.Flags & SemanticOutlineNodeFlags.NoAutoSibling) == 0)
					t.SetQuoteDetail(sibling, QuoteDetail.Condensed);
		}
		else
		{
			t.SetQuoteDetail(scope, QuoteDetail.Whole);
		}

		// Counts ancestors climbed since the current scope; siblings are condensed only while it
		// is zero.
		var distance = 0;

		for (var p = scope.Parent; p != null; p = p.Parent)
		{
			if (mode is ReferencedNodeQuotingMode.Full full && full.Parameters.IncludeCondensedSiblings)
			{
				// Setting scope to p and decrementing keeps distance at zero after the increment
				// below, so the next ancestor is treated like the first; this repeats through
				// every NonAutoSiblingScope or PassThroughSiblingWise parent.
				if (distance == 0 && (p.Flags & SemanticOutlineNodeFlags.NonAutoSiblingScope) != 0)
				{
					scope = p;
					--distance;
				}
				else if (distance == 0)
				{
					foreach (var sibling in p.ChildNodes.AllNodes)
						if ((sibling.Flags & SemanticOutlineNodeFlags.NoAutoSibling) == 0 && sibling != scope)
							t.SetQuoteDetail(sibling, QuoteDetail.Condensed);

					if ((p.Flags & SemanticOutlineNodeFlags.PassThroughSiblingWise) != 0)
					{
						--distance;
						scope = p;
					}
				}
			}

			// Every ancestor is expanded, whatever the mode.
			t.SetQuoteDetail(p, QuoteDetail.Expanded);
			++distance;
		}

		if (mode is ReferencedNodeQuotingMode.Full full2 && full2.Parameters.IncludeImportStatements)
			t.EnableImportExclusion();
	}

	public static Snippet Build(MergeRequest request, WrappedSemanticOutline outline,
		params PersistentScope[] referencedScopes)
	{
		var t = new OutlineSnippetBuilder(outline, request.MergingStrategy);

		foreach (var scope in referencedScopes)
		{
			// Scopes that are invalid or no longer found in the outline are skipped without error.
			if (!scope.Node.IsValid)
				continue;

			var node = outline.LookupNode(scope.Node);
			if (node == null)
				continue;
			AddScope(t, node, scope.Mode);
		}

		return t.Merge(outline, request);
	}
}

public class PatchBuilder : ISemanticPatcher
{
	public void Apply(CoarseTextEdit d)
	{
		// The first edit for a file creates its edit set; later edits append to it in arrival
		// order.
		byFile.GetOrInsert(d.File, path => new FileEditSet(path)).AddEdit(d);
	}

	/// <summary>
	/// Sets are exposed as the base FileEdits type, which offers no public way to add edits.
	/// </summary>
	public FileEdits[] Files => byFile.Values.Select<FileEditSet, FileEdits>(x => x).ToArray();
	public PendingDocumentEdit[] PendingEdits => pendingEdits.ToArray();
	public PersistentScope[] Scopes => scopes.ToArray();

	public void Restore(PersistentScope referencedScope)
	{
		scopes.Add(referencedScope);
	}

	public void Replace(Snippet output, string content)
	{
		pendingEdits.Add(new PendingDocumentEdit { Output = output, Content = content });
	}

	readonly List<PendingDocumentEdit> pendingEdits = new List<PendingDocumentEdit>();
	readonly List<PersistentScope> scopes = new List<PersistentScope>();
	Dictionary<DocumentPath, FileEditSet> byFile = new Dictionary<DocumentPath, FileEditSet>();

	public class FileEdits
	{
		public readonly DocumentPath File;
		public CoarseTextEdit[] Edits => edits.ToArray();
		protected readonly List<CoarseTextEdit> edits = new List<CoarseTextEdit>();

		public FileEdits(DocumentPath file)
		{
			File = file;
		}
	}

	class FileEditSet : FileEdits
	{
		public FileEditSet(DocumentPath file) : base(file)
		{
		}

		internal void AddEdit(CoarseTextEdit edit)
		{
			edits.Add(edit);
		}
	}

	public struct PendingDocumentEdit
	{
		public Snippet Output;
		public string Content;
	}
}
