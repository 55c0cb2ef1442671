using IdentifierTuple = System.Tuple<ZalmeZa.Parsing.SemanticOutline.LocalVisitableNodeName, uint>;
using System;
using System.Linq;
using ZalmeZa.Editor.Coordinates;

namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// Bit flags, one bit each; the next free value is 0x10000000.
	/// </summary>
	[Flags]
	public enum SemanticOutlineNodeFlags
	{
		None = 0,
		DefaultExpanded=0x1,
		/// <summary>The scope can be automatically selected based on its range only.</summary>
		CanAutoSelectFromRange = 0x2,
		/// <summary>
		/// Stops the parser from going into this node's children.
		/// </summary>
		DoNotRecurse = 0x4,
		/// <summary>
		/// Children are shown in place of this node's level.
		/// </summary>
		InlineChildren = 0x8,
		SuggestEditingScope = 0x10,
		IsImportStatement = 0x20,
		/// <summary>
		/// Keeps the node from being picked as a sibling scope automatically.
		/// </summary>
		NoAutoSibling = 0x40,
		/// <summary>Defines it the scope is only available in the "scope up" mode and not shown otherwise, removing some clutter from the scope tree.</summary>
		NonAutoSiblingScope = 0x80,
		/// <summary>Specifies if the node should be ignored when looking for nested scopes in imported items.</summary>
		IgnoreOnImport = 0x100,
		/// <summary>
		/// Specifies if the node is a complete mergable entity and doesn't require the parent node in any way (apart from the obvious).
		/// This allows limited scope merging in a non-deterministic way.
		/// </summary>
		ExportedAtomically = 0x200,
		/// <summary>
		/// Specifies if the node should use children IDs when computing its own to uniquely identify overloads.
		/// </summary>
		MatchUsingChildrenIDs = 0x400,
		/// <summary>This node shouldn't be visible in the scope tree.</summary>
		/// <remarks>
		/// It is not the same as DoNotRecurse because in this case we need still to parse its children. It is not the same as NonAutoSillingScope because we don't
		/// want a visible UI representation even if we're above it in the tree.
		/// </remarks>
		HideFromGUI = 0x800,
		/// <summary>
		/// When the node is a sibling scope, the node is passed through all level on the way, and its children are shown on the base level.
		/// </summary>
		PassThroughSiblingWise = 0x1000,
		/// <summary>
		/// Make sure a node is not silently thrown out in edge cases like when it exports only to auxiliary scopes and doesn't have any local parent.
		/// </summary>
		PassThroughForPersistentIDs = 0x2000,
		/// <summary>Generate scope navigation annotation for this node</summary>
		CreateNavigationAnnotation = 0x4000,
		/// <summary>Generate an annotation to include the scope in auxiliary scopes, if any are visible</summary>
		CreateAuxiliaryScopeAnnotation = 0x8000,
		/// <summary>
		/// Flag indicates that children may have annotations. Setting this flag may resolve some inconsistencies, but cause perfomance issues, because it will recompute descendants coordinates. 
		/// </summary>
		ChildrenMayHaveAnnotations = 0x10000,
		GreyedOutInTooltip = 0x20000,
		NoChildren = 0x40000,
		Visitable = 0x80000,
		IsGetterSetter = 0x100000,
		HasBody = 0x200000,
		Prototype = 0x400000,
		Override = 0x800000,
		IndexOutsideOfVisitableTree = 0x1000000,
		Collapsible = 0x2000000,
		Synthetic = 0x4000000,
		HasKey = 0x8000000,
	}

	/// <summary>
	/// Where to draw the highlight of a tree node: none, below it or above it.
	/// </summary>
	public enum SemanticTreeNodeHighlight { None, Bottom, Top }
}
