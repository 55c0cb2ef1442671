/// <summary>
/// How a tree row's own vertical line runs at its level: Root starts a line downwards, Junction
/// passes the line through the row's connector, Closure ends it at the row, Pass is a line of an
/// ancestor level crossing the row, and Unknown draws no line.
/// </summary>
public enum NodeStyle
{
	Unknown,
	Root,
	Pass,
	Closure,
	Junction,
}

public static class NodeSlotExtensions
{
	/// <summary>
	/// The same cases that TreeLineElement.OnRender draws: a first child at the top level only
	/// starts a line, a last child (or a single child below the top) only ends one, and any other
	/// child connects both ways.
	/// </summary>
	public static NodeStyle GetStyle(this NodeSlot slot)
	{
		if (!slot.IsFirst && !slot.IsLast || slot.IsFirst && !slot.IsLast && slot.RecursionDepth != 0)
			return NodeStyle.Junction;
		if (slot.IsFirst && !slot.IsLast)
			return NodeStyle.Root;
		if (!slot.IsFirst || slot.RecursionDepth != 0)
			return NodeStyle.Closure;
		return NodeStyle.Unknown;
	}
}
