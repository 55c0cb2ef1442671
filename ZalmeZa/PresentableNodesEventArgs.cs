/*
 * Event arguments carrying an array of presentable outline nodes, kept as the given reference.
 */
using System;
using ZalmeZa.Parsing.SemanticOutline;

public class PresentableNodesEventArgs : EventArgs
{
	public readonly PresentableSemanticOutlineNode[] Nodes;
	public PresentableNodesEventArgs(PresentableSemanticOutlineNode[] nodes)
	{
		Nodes = nodes;
	}
}
