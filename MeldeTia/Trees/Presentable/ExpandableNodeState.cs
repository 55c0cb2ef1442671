/*
 * Serializable pair of a node ID and its expanded flag.
 */
using MeldeTia.Tools;
using System;

namespace MeldeTia.Trees.Presentable
{
	[Serializable]
	public struct ExpandableNodeState
	{
		public string ID;
		public bool IsExpanded;
	}
}
