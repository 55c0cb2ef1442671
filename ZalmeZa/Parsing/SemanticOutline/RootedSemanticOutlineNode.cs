/*
 * Binds an outline node to its outline, its parent and a repeat number, and uses that chain to
 * derive the references and persistent IDs that find the node again. Most members forward to the
 * inner node. MatchesLookup checks whether a reference resolves back to this same node through the
 * outline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Editor.Coordinates;
using MeldeTia.Text;
using MeldeTia.Tools;
using ZalmeZa.SymbolIndexes;
using ZalmeZa.Tools;

/// <summary>
/// Exception that carries the outline node its message refers to.
/// </summary>
public class NodeOrderException : Exception
{
	public readonly ZalmeZa.Parsing.SemanticOutline.RootedSemanticOutlineNode OutlineNode;

	public NodeOrderException(string message, ZalmeZa.Parsing.SemanticOutline.RootedSemanticOutlineNode offendingNode) : base(message)
	{
		OutlineNode = offendingNode;
	}
}

namespace ZalmeZa.Parsing.SemanticOutline
{
	public class RootedSemanticOutlineNode
	{
		public readonly     WrappedSemanticOutline       OptionalOutline;
		public IOutlineLinkedCodeAnnotation              AttachedAnnotation { get; set; }
		public              object                       InnerNode          => _InnerNode;
		private readonly    ISemanticOutlineNode         _InnerNode;
		public readonly     RootedOutlineNodeCollection  ChildNodes;
		private readonly int _RepeatNumber;

		public RootedSemanticOutlineNode(WrappedSemanticOutline optionalOutline, ISemanticOutlineNode innerNode, RootedSemanticOutlineNode parent, int repeatNumber)
		{
			OptionalOutline = optionalOutline;
			_InnerNode      = innerNode;
			Parent          = parent;
			// Children are not wrapped here; the collection wraps them from the inner node the
			// first time it is read.
			ChildNodes      = new RootedOutlineNodeCollection(this, innerNode);
			_RepeatNumber   = repeatNumber;
		}

		/// <summary>
		/// The repeat number tells apart siblings with equal names and types, and it appears in
		/// HighDetailKey.
		/// </summary>
		public VisitableNodeReference.Component LookupComponent => new VisitableNodeReference.Component(Name, _RepeatNumber);

		public override string ToString() => _InnerNode.ToString();
		public object                          Icon                 => _InnerNode.Icon;
		public SemanticOutlineNodeFlags        Flags                => _InnerNode.Flags;
		public LocalVisitableNodeName          Name                 => _InnerNode.Name;
		public SourceRange                     EntireRange          => _InnerNode.EntireRange;
		public SourceCoordinates               PrimaryLocation      => _InnerNode.PrimaryLocation;
		public RootedSemanticOutlineNode       Parent { get; }
		public IQuoteFormatter                 CreateScopeEditor() => _InnerNode.CreateScopeEditor();
		public bool                            SkipLevelForPersistentIDs => (_InnerNode.Flags & SemanticOutlineNodeFlags.PassThroughForPersistentIDs) != 0;
		public                 IndexableNameSubtype FilterableKind => _InnerNode.FilterableKind;
		public ExportSnippet                   BuildQuote(ColorScheme mode) => _InnerNode.BuildQuote(mode);

		/// <summary>
		/// Walks from this node up to the root, skipping pass-through nodes, then reverses the list
		/// so the root comes first. For example, method B inside a pass-through node inside class A
		/// gives components for A and then B.
		/// </summary>
		public VisitableNodeReference ToLookup()
		{
			var components = new List<VisitableNodeReference.Component>();
			for (var node = this; node != null; node = node.Parent)
				if ((node.Flags & SemanticOutlineNodeFlags.PassThroughForPersistentIDs) == 0)
					components.Add(node.LookupComponent);
			components.Reverse();
			return new VisitableNodeReference
			{
				Components         = components.ToArray(),
				DriverSpecificID = DriverSpecificNodeID,
			};
		}

		/// <summary>
		/// Inner nodes without an ID give the default ID, whose null RawName makes it invalid.
		/// </summary>
		public DriverSpecificSymbolID DriverSpecificNodeID => (_InnerNode as IOutlineNodeWithId)?.SymbolID ?? new DriverSpecificSymbolID();
		/// <summary>
		/// Returns false when the node has no outline, since null never equals this.
		/// </summary>
		public bool                   MatchesLookup(VisitableNodeReference lookup) => OptionalOutline?.LookupNode(lookup) == this;

		/// <summary>
		/// Joins the high detail keys with slashes, for example class A/method B`1.
		/// </summary>
		public string GetPersistentIDForNonCriticalTasks()
		{
			var lookup = ToLookup();
			return string.Join("/", lookup.Components.EnsureNotNull().ArraySelect(c => c.HighDetailKey));
		}

		public bool ComputeIndexableName(ref SymbolPath entry)
		{
			return _InnerNode.ComputeIndexableName(ref entry);
		}
	}
}
