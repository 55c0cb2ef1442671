namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// Saved expansion state of one outline node, matched by ID.
	/// </summary>
	public struct OutlineNodeState
	{
		/// <summary>A scope unique identifier for the node.</summary>
		public string ID;

		/// <summary>Whether the node is collapsed or (semi-)expanded by the user choice.</summary>
		public bool IsExpanded;
	}
}
