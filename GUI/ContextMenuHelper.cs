/*
 * Calls the handler with the element's current ContextMenu each time that menu is about to open.
 */
using System;
using System.Windows;
using System.Windows.Controls;

public class ContextMenuHelper
{
	public static void AttachContextMenuHandler(FrameworkElement fe, Action<ContextMenu> handler)
	{
		fe.ContextMenuOpening += (x, y) => handler(fe.ContextMenu);
	}
}
