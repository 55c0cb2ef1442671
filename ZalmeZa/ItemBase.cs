/*
 * Extends a base item with a source item and a selection flag.
 */
using System.Windows;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Tools;

public class ItemBase
{
	public class ExtendedItem : ItemBase
	{
		public IActionableItem Source;
		public bool IsSelected;
	}
}
