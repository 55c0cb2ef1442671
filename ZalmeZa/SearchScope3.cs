/*
 * Describes where a search runs: under a node, inside a text, over a set of names, or globally.
 */
using System.Collections.Generic;

public class SearchScope3
{
	public readonly DiscoveredSymbolNode Node;
	public readonly string Text;
	public readonly HashSet<string> Names;
	SymbolPath _Symbol;

	public SymbolPath Symbol
	{
		get { return _Symbol; }
		set { _Symbol = value; }
	}

	/// <summary>
	/// True for a scope built from a names set, and also for one built from a null node or null
	/// text.
	/// </summary>
	public bool IsGlobal => Node == null && Text == null;

	public int MaxCount = int.MaxValue;

	public SearchScope3(DiscoveredSymbolNode node)
	{
		Node = node;
	}

	public SearchScope3(string text)
	{
		Text = text;
	}

	public SearchScope3(HashSet<string> names)
	{
		// The names are copied, so later changes to the caller's set do not affect the scope.
		Names = new HashSet<string>(names);
	}
}
