/*
 * Wraps a reconstructed outline so its nodes carry parents and can be found again by reference, by
 * parser symbol ID or by source position. Top-level nodes are wrapped at construction, and each
 * deeper level is wrapped when it is first walked. The symbol ID map is built on first use and
 * then kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using MeldeTia.Text;
using MeldeTia.Tools;

namespace ZalmeZa.Parsing.SemanticOutline
{
	public class WrappedSemanticOutline
	{
		private readonly IReconstructedSemanticOutline _Outline;

		public ISemanticOutlineParser Parser => _Outline.Parser;
		public readonly RootedOutlineNodeCollection TopLevelNodes;

		private Dictionary<string, RootedSemanticOutlineNode> _FirstNodeByDriverSpecificID;

		private WrappedSemanticOutline(IReconstructedSemanticOutline outline)
		{
			_Outline       = outline;
			TopLevelNodes = new RootedOutlineNodeCollection(this, outline?.TopLevelNodes);
		}

		public override string ToString() => base.ToString();

		/// <summary>
		/// Returns a scope for the nearest node that suggests an editing scope, starting at the
		/// given node and moving up through its parents, or null when none does.
		/// </summary>
		public static OutlineDocument MakeScope(RootedSemanticOutlineNode node, DocumentPath doc)
		{
			for (; node != null; node = node.Parent)
				if ((node.Flags & SemanticOutlineNodeFlags.SuggestEditingScope) != 0)
					return new OutlineDocument(doc, node);
			return null;
		}

		public string AILanguageHint => _Outline.AILanguageHint;

		/// <summary>
		/// Null unless the outline is a snapshot.
		/// </summary>
		public int? EditGeneration => (_Outline as IOutlineSnapshot)?.NodeCount;

		/// <summary>
		/// Null input yields null, and this is the only way to create a wrapper.
		/// </summary>
		public static WrappedSemanticOutline Wrap(IReconstructedSemanticOutline outline)
		{
			if (outline == null)
				return null;
			return new WrappedSemanticOutline(outline);
		}

		public RootedSemanticOutlineNode LookupNode(VisitableNodeReference lookup)
		{
			// A reference with only a symbol ID goes through the ID map. A reference that also has
			// components is resolved by its components alone, and its ID is ignored.
			if (lookup.DriverSpecificID.RawName != null && lookup.Components == null)
			{
				if (_FirstNodeByDriverSpecificID == null)
					_FirstNodeByDriverSpecificID = ComputeDriverSpecificNodeDict();
				return _FirstNodeByDriverSpecificID?.GetOrDefault(lookup.DriverSpecificID.RawName);
			}

			RootedSemanticOutlineNode curr = null;
			// Each component is resolved among the children of the previous match. Any miss gives
			// null, and null or empty Components also give null.
			for (int i        = 0; i < lookup.Components?.Length; i++)
			{
				var node  = (curr != null ? curr.ChildNodes : TopLevelNodes);
				var child = node?.LookupNode(lookup.Components[i]);
				if (child == null)
					return null;
				curr = child;
			}

			return curr;
		}

		private Dictionary<string, RootedSemanticOutlineNode> ComputeDriverSpecificNodeDict()
		{
			var dict = new Dictionary<string, RootedSemanticOutlineNode>();
			FillDriverSpecificDictRecursively(dict, TopLevelNodes);
			return dict;
		}

		/// <summary>
		/// Walks depth-first, parent before children. The first node with a given ID keeps it, and
		/// DoNotRecurse subtrees are left out.
		/// </summary>
		private void FillDriverSpecificDictRecursively(Dictionary<string, RootedSemanticOutlineNode> dict, RootedOutlineNodeCollection nodes)
		{
			foreach (var node in nodes.AllNodes)
			{
				var id = node.DriverSpecificNodeID.RawName;
				if (id != null && !dict.ContainsKey(id))
					dict[id] = node;
				if ((node.Flags & SemanticOutlineNodeFlags.DoNotRecurse) == 0)
					FillDriverSpecificDictRecursively(dict, node.ChildNodes);
			}
		}

		public Snippet BuildCodeSnippet(MergeRequest mode, params PersistentScope[] appendedScopes) =>
			ReferenceBuilder.Build(mode, this, appendedScopes);

		public RootedSemanticOutlineNode[] LocateNodesByDriverSpecificIDs(IEnumerable<DriverSpecificSymbolID> ids)
		{
			var addrs = ids.ToHashSet2();
			var refs  = new List<RootedSemanticOutlineNode>();

			DoTranslateDriverSpecificIDsToNodeReferences(TopLevelNodes, refs, addrs);
			return refs.ToArray();
		}

		/// <summary>
		/// Unlike the ID map, this walk ignores DoNotRecurse and keeps every match, in depth-first
		/// order.
		/// </summary>
		private void DoTranslateDriverSpecificIDsToNodeReferences(RootedOutlineNodeCollection collection, List<RootedSemanticOutlineNode> nodes, HashSet<DriverSpecificSymbolID> addrs)
		{
			foreach (var node in collection.AllNodes)
			{
				var id = node.DriverSpecificNodeID;
				if (addrs.Contains(id))
					nodes.Add(node);
				DoTranslateDriverSpecificIDsToNodeReferences(node.ChildNodes, nodes, addrs);
			}
		}

		/// <summary>
		/// Descends one level at a time through the covering node. Only nodes flagged
		/// CanAutoSelectFromRange can become the result, so the deepest such node wins. Descent
		/// stops at a DoNotRecurse node or where no node covers the position.
		/// </summary>
		public RootedSemanticOutlineNode LocateInnermostCoveringNode(SourceCoordinates position)
		{
			var            nodes     = TopLevelNodes;
			RootedSemanticOutlineNode bestCandidate = null;
			for (;;)
			{
				var node = DoLocateCoveringNode(nodes, position);
				if (node != null && (node.Flags & SemanticOutlineNodeFlags.CanAutoSelectFromRange) != 0)
					bestCandidate = node;
				if (node == null || (node.Flags & SemanticOutlineNodeFlags.DoNotRecurse) != 0)
					return bestCandidate;
				nodes = node.ChildNodes;
			}
		}

		/// <summary>
		/// The first node whose range contains the position wins. Failing that, the last one-line
		/// node on the position's line is used, even though the position lies outside its range.
		/// </summary>
		private RootedSemanticOutlineNode DoLocateCoveringNode(RootedOutlineNodeCollection collection, SourceCoordinates position)
		{
			RootedSemanticOutlineNode candidate = null;
			foreach (var node in collection.AllNodes)
			{
				if (node.EntireRange.IsSameLine && position.Line == node.EntireRange.InclusiveStart.Line)
					candidate = node;
				if (node.EntireRange.Contains(position))
					return node;
			}

			return candidate;
		}
	}


}
