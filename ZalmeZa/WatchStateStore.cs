using System.Collections.Generic;

/// <summary>
/// The saved states of the watch lists.
/// </summary>
public class WatchStateStore
{
	/// <summary>
	/// The saved state of one watch list: its expressions, shown or not, in order.
	/// </summary>
	public class WatchListState
	{
		public List<DebuggerExpressionSheet.TopLevelExpressionNode> AllExpressions = new List<DebuggerExpressionSheet.TopLevelExpressionNode>();
	}
}
