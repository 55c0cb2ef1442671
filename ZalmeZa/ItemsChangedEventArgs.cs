/*
 * Event data that carries a set of source lines and whether a reset is required.
 */
using System;
using System.Collections.Generic;
class ItemsChangedEventArgs : EventArgs
{
	public readonly IEnumerable<PageCache.SourceLine> Items;
	public readonly bool ResetRequired;
	public ItemsChangedEventArgs(IEnumerable<PageCache.SourceLine> lines,bool resetRequired)
	{
		Items=lines;
		ResetRequired=resetRequired;
	}
}
