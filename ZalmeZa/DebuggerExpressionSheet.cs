using System.Collections.Generic;

/// <summary>
/// The saved state of the watch expressions: per expression, whether it is expanded, a favorite,
/// live or paused, and the same for its children by name.
/// </summary>
public class DebuggerExpressionSheet
{
	public class ExpressionNode
	{
		public string Name;
		public bool IsExpanded;
		public bool IsFavorite;
		public bool IsLive;
		public bool IsPaused;
		public string LiveFormat;
		public List<ExpressionNode> Children = new List<ExpressionNode>();

		/// <summary>
		/// Finds the child of the given name; with create, a missing child is added.
		/// </summary>
		public ExpressionNode ProvideChild(string name, bool create)
		{
			foreach (var child in Children)
				if (child.Name == name)
					return child;
			if (!create)
				return null;
			var node = new ExpressionNode { Name = name };
			Children.Add(node);
			return node;
		}

		public override string ToString() => Name;
	}

	/// <summary>
	/// An expression of the watch list itself: whether it is shown, and its text after
	/// preprocessing.
	/// </summary>
	public class TopLevelExpressionNode : ExpressionNode
	{
		public bool IsPresent;
		public string PreprocessedValue;
	}
}
